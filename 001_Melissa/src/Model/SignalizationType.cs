/*
 * Alarm signalling levels: none at 0, warning at 1, emergency at 2.
 */
namespace Melissa.Model
{
    public enum SignalizationType
    {
        NONE = 0,
        WARNING,
        EMERGENCY
    }
}
