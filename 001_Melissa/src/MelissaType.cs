/*
 * Device model kinds, with None as zero for an unset value.
 */
namespace Melissa
{
    public enum MelissaType
    {
        None = 0,
        Melissa,
        Melissa2_0
    }
}
