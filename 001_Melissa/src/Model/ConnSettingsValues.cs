/*
 * Holds a fixed, ascending list of baud rates from 2400 to 115200, visible internally.
 */
using System.Windows.Controls;

namespace Melissa.Model
{
    class ConnSettingsValues
    {
        internal static readonly int[] baudRates = {
            2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200
        };

        public ConnSettingsValues()
        {

        }
    }
}
