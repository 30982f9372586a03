/*
 * Converts a numeric address value to a decimal string padded to at least six digits, and parses
 * such a string back into a ulong.
 */
namespace Melissa
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    internal class ShortMacAddresToStr : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ulong mac_addr = System.Convert.ToUInt64(value);
            // For example, 42 becomes "000042"; longer numbers keep all their digits.
            return string.Format("{0:d6}", mac_addr);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any conversion failure, such as text, a negative number or a non-string value,
            // yields 0.
            ulong macAddr = 0;
            try
            {
                macAddr = System.Convert.ToUInt64((string)value);
            }
            catch (Exception e)
            {
                macAddr = 0;
            }
            return macAddr;
        }
    }
}
