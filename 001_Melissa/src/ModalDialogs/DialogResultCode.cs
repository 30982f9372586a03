/*
 * Dialog choice codes: Cancel is -1, so ChooseFromPC follows as 0 and NewFile as 1.
 */
namespace Melissa.ModalDialogs
{
    public enum DialogResultCode { Cancel = -1, ChooseFromPC, NewFile }
}
