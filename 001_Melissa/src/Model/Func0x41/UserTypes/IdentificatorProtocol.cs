namespace Melissa.Model.Func0x41.UserTypes
{
    /// <summary>
    /// Протокол на интерфейсе и его параметры (IPParameters, IEC104ProtocolParameters, SNTPParameters...)
    /// </summary>
    public class IdentificatorProtocol
    {
        public IdentificatorInteface IdentificatorInteface { get; set; }
        public CodeCommunicationProtocols Protocol { get; set; }
        public IParam Parameters { get; set; }
    }
}
