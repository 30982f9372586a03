/*
 * Sign kinds with NONE as zero; the last value combines warning and overheat.
 */
namespace Melissa.Model
{
    public enum SignType
    {
        NONE,
        OVERHEAT,
        WARNING,
        WARNING_AND_OVERHEAT
    }
}
