/*
 * Progress window outcomes: zero is success, and the negative values mark cancel and failure.
 */
namespace Melissa.ModalDiaglogs
{
    public enum ProgressWindowErrorCode
    {
        Success = 0,
        Canceled = -1,
        Failure = -2
    }
}
