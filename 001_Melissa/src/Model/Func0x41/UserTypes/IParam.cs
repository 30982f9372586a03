/*
 * Parameters that decode from bytes at an offset and encode back to bytes.
 */
namespace Melissa.Model.Func0x41.UserTypes
{
    public interface IParam
    {
        void FromByteArray(byte[] bytes, int offset);
        byte[] ToByteArray();
    }
}
