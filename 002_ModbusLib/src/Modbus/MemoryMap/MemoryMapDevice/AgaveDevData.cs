using Modbus.Utility;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// описывает обобщенный объект 
    /// </summary>
    public class AgaveDevData : DevData
    {
        /// <summary>
        /// Adds nothing to DevData; construction is left entirely to the base.
        /// </summary>
        public AgaveDevData() : base()
        {
            
        }
        
    }
}
