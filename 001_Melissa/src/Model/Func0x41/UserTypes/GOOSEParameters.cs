/*
 * Partial parameter class with settable MACByte5, MACByte6, AppID, VLANID and VLANPriority values,
 * stored without any range checks.
 */
using System;

namespace Melissa.Model.Func0x41.UserTypes
{
    public partial class GOOSEParameters : IParam
    {
        public byte MACByte5
        {
            get;set;
        }

        public byte MACByte6
        {
            get;set;
        }

        public UInt16 AppID
        {
            get;set;
        }

        public UInt16 VLANID
        {
            get;set;
        }

        public byte VLANPriority
        {
            get;set;
        }
    }
}
