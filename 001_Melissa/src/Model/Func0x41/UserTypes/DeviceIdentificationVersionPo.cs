/*
 * Codes naming device software versions; all values are even, from 10 through 26.
 */
namespace Melissa.Model.Func0x41.UserTypes
{
    public enum DeviceIdentificationVersionPo
    {
        BfpoVersion = 10,
        SoftwareKernelVersion = 12,
        KmSoftwareVersion = 14,
        PultVersion = 18,
        MainCpuSoftwareVersion = 20,
        VersionPO_KM = 22,
        /// <summary>
        /// Hex 0x18 is 24, distinct from the decimal 18 of PultVersion.
        /// </summary>
        VersionPO_AUX = 0x18,
        VersionPO_EXTModule = 0x1A
    }
}
