using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Melissa.Model
{
    /// <summary>
    /// Packed layout: function words, 32 sensor entries, then the channel byte and per-stage
    /// limits.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct TempSensorSettingsList
    {
        /* 0 функции for all sensor step 1 */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] ioFunctionsStep1;

        /* 1 функции for all sensor step 2 */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] ioFunctionsStep2;

        /// <summary>
        /// Always 32 entries regardless of how many sensors are in use.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public TempSensorSettings[] tempSensorSettingsList;    // 32 sensors - максимальное число датчиков 

        /* 2 out channels 3 configurable / out channels B001, B301  */
        public byte B001;

        /* 3-4 L - Tmax s1, s2 - S_stage = 1, S_stage = 2 */
        public byte tMax_st1;
        /// <summary>
        /// Stage limits are single bytes, each in the range 0 to 255.
        /// </summary>
        public byte tMax_st2;

        /* 5-6 L - tmax s1, s2 */
        public byte timeToSign_st1;
        public byte timeToSign_st2;
    }
}
