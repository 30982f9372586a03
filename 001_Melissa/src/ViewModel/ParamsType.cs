/*
 * Kinds of parameter handling, with implicit values 0, 1 and 2.
 */
namespace Melissa.ViewModel
{
    public enum ParamsType
    {
        INCREMENT_RAW_PARAM,
        MAC_PARAM,
        MESSAGE_CODE_PARAM
    }

}
