/*
 * Partial class carrying one client address as a 32-bit unsigned integer.
 */
using System;

namespace Melissa.Model.Func0x41.UserTypes
{
    public partial class ClientConnectionModbusTCP: IParam
    {
        public UInt32 ClientIPAddress { get; set; }
    }
}
