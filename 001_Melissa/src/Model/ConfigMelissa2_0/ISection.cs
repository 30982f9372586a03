/*
 * Config sections parse themselves from a byte slice and serialize for a given format version.
 */
namespace Melissa.Model.ConfigMelissa2_0 {
    interface ISection {
        CfgResultCode FromByteArray(byte[] data, int offset, int length);
        byte[] ToByteArray(uint version);
    }
}
