/*
 * Lists the relay exchange protocols; each member carries display text through Description and
 * takes implicit values 0 to 4 in declaration order.
 */
using System.ComponentModel;

namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Тип протокола обмена с ретрансляцией.
    /// </summary>
    public enum ProtocolType
    {
        [Description("Modbus-RTU")] ModbusRtu,
        [Description("Modbus-TCP")] ModbusTcp,
        [Description("IEC-101")] IEC101,
        [Description("IEC-104")] IEC104,
        [Description("MMS")] MMS
    }
}
