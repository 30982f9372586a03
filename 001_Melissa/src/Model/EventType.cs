/*
 * Event severity kinds, numbered from zero: emergency, warning, failure.
 */
namespace Melissa.Model
{
    public enum EventType
    {
        EMERGENCY = 0,
        WARNING,
        FAILURE
    };
}
