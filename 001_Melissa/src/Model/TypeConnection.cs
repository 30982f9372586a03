namespace Melissa.Model
{
    /// <summary>
    /// Тип подключения
    /// </summary>
    public enum TypeConnection
    {
        /// <summary>
        /// Numeric values are part of the stored setting; do not renumber.
        /// </summary>
        none = 0, //Отсутствует
        RS485 = 1,//RS485
        Eth = 2,//Ethernet
        BT = 3,//Bluetooth
        BLE = 4,//Bluetooth Low Energy
    }
}
