namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Идентификатор коммуникационного интерфейса и его параметры (RS485Parameters, EthernetParameters)
    /// </summary>
    public class IdentificatorInteface
    {
        public InterfaceType InterfaceType { get; set; }
        public byte NumInterface { get; set; }
        public IParam Parameters { get; set; }
    }
}
