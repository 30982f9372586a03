/*
 * Holds a server address, a TCP port defaulting to 502, and a four-slot PriorityClients array
 * whose elements start as null.
 */
using System;

namespace Melissa.Model.Func0x41.UserTypes
{
    public partial class ModbusTCPParameters: IParam
    {
        public UInt32 ServerIPAddress {  get; set; }
        public UInt16 TCPPort { get; set; } = 502;

        public ClientConnectionModbusTCP[] PriorityClients { get; set; } = new ClientConnectionModbusTCP[4];
    }
}
