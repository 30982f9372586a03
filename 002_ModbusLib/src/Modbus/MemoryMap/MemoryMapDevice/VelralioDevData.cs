using System;

#region LOGGER
///////////////////////LOGGER
using NLog;
#endregion END - LOGGER

namespace Modbus.MemoryMap.MemoryMapDevice
{
	/// <summary>
	/// Memory Map Device of Velralio Measurement Device
	/// </summary>
	public class VelralioDevData : DevData
	{
		/// <summary>
		/// Rated voltages and currents add to the general device data inherited from DevData.
		/// </summary>
		public uint U1n { get; set; }
		public uint U2n { get; set; }

		public uint I1n { get; set; }
		public uint I2n { get; set; }
        /// <summary>
        /// Parameterless constructor leaves all four ratings at zero until set.
        /// </summary>
        public VelralioDevData() { }
	}
}
