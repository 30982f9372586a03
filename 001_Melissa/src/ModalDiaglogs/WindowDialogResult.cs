/*
 * Three-way dialog outcome: closed, not confirmed, or confirmed, numbered zero to two.
 */
namespace Melissa.ModalDiaglogs
{
    public enum WindowDialogResult
    {
        Close,
        NotConfirm,
        Confirm
    }
}
