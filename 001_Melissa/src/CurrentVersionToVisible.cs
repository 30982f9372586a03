/*
 * WPF value converters turn device data into UI values. Two of them compare a dotted "major.minor"
 * firmware version against a minimum passed as the binding parameter and yield Visible or
 * Collapsed. One maps a packed IPv4 uint to dotted text and back. One labels temperatures with °C
 * or °F. The version and temperature converters read shared state from Global.deviceVM and
 * Global.MelissaConnection at conversion time, so a binding reflects changes there only when it is
 * re-evaluated.
 */
using System;
using System.Windows.Data;
using System.Windows;
using ModbusLib;


namespace Melissa
{
    /// <summary>
    /// Shows an element only when the bound bool is true and the firmware of Global.deviceVM, not
    /// the bound value, is at least the version given as the parameter; any non-bool value or
    /// missing parameter gives Collapsed.
    /// </summary>
    public class DebugConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
            {
                bool isShown = (bool)value;
                var minVersion = parameter as string;

                if (minVersion != null)
                {

                    var fVersion = Global.deviceVM.InfoModel.FirmwareString;
                    if (fVersion == null)
                        return Visibility.Collapsed;

                    // Parts that fail to parse are left at 0 by int.TryParse, so "2.x" compares as
                    // 2.0.
                    int fMajor, fMinor;
                    int.TryParse(fVersion.Split(new char[] { '.' })[0], out fMajor);
                    int.TryParse(fVersion.Split(new char[] { '.' })[1], out fMinor);

                    int pMajor, pMinor;
                    int.TryParse(minVersion.Split(new char[] { '.' })[0], out pMajor);
                    int.TryParse(minVersion.Split(new char[] { '.' })[1], out pMinor);

                    // A higher major wins regardless of minor: firmware "3.0" with parameter "2.9"
                    // is Visible.
                    if (fMajor > pMajor & isShown == true)
                    {
                        return Visibility.Visible;
                    }
                    if (fMajor == pMajor & fMinor >= pMinor & isShown == true)
                    {
                        return Visibility.Visible;
                    }



                    return Visibility.Collapsed;
                }

            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;

        }
    }
    /// <summary>
    /// Same comparison as DebugConverter, but the firmware version is the bound string itself and
    /// there is no visibility flag.
    /// </summary>
    public class CurrentVersionToVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string)
            {
                var firmwareVersion = value as string;
                var minVersion = parameter as string;

                if (minVersion != null)
                {

                    int fMajor, fMinor;
                    int.TryParse(firmwareVersion.Split(new char[] { '.' })[0], out fMajor);
                    int.TryParse(firmwareVersion.Split(new char[] { '.' })[1], out fMinor);

                    int pMajor, pMinor;
                    int.TryParse(minVersion.Split(new char[] { '.' })[0], out pMajor);
                    int.TryParse(minVersion.Split(new char[] { '.' })[1], out pMinor);

                    // The comparison is numeric, not textual: "1.10" against "1.9" has equal
                    // majors and 10 >= 9, so the result is Visible.
                    if (fMajor > pMajor)
                    {
                        return Visibility.Visible;
                    }
                    if (fMajor == pMajor && fMinor >= pMinor)
                    {
                        return Visibility.Visible;
                    }



                    return Visibility.Collapsed;
                }

            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;

        }
    }


    /// <summary>
    /// IP-адрес из uint (первый октет в старшем байте) в текст "192.168.1.5" и обратно;
    /// неверный текст не меняет значение.
    /// </summary>
    public class UintToIpStr : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value must be a boxed uint; the cast throws otherwise.
            uint ip = (uint)value;
            return string.Join(".", ip >> 24, (ip >> 16) & 0xFF, (ip >> 8) & 0xFF, ip & 0xFF);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var octets = ((string)value).Split('.');
            uint ip = 0;
            if (octets.Length != 4)
                return Binding.DoNothing;
            foreach (var octet in octets)
            {
                if (!byte.TryParse(octet, out byte b))
                    return Binding.DoNothing;
                ip = ip << 8 | b;
            }
            return ip;
        }
    }

    /// <summary>
    /// Appends a °C or °F label chosen by the device's scale setting; the number itself is only
    /// labelled, never converted between scales.
    /// </summary>
    public class NumberToCelsium : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int)
            {
                Int32 paramInt = (int)value;
                if (!Global.deviceVM.SensorsCommonSettings.IsCelsiumScale)
                {
                    return string.Format("{0:0}  °F", paramInt);
                }
                return string.Format("{0:0} °C", paramInt);
            }
            else if (value is float)
            {
                Single paramFloat = (float)value;
                // For the Melissa connection type fractions are floored before formatting, while
                // "{0:0}" alone rounds, so 21.6 shows as 21 with flooring and 22 without; the
                // double branch below does the same.
                if (Global.MelissaConnection == MelissaType.Melissa)
                {
                    paramFloat = (float)Math.Floor(paramFloat);
                }
                if (!Global.deviceVM.SensorsCommonSettings.IsCelsiumScale)
                {
                    return string.Format("{0:0}  °F", paramFloat);
                }
                return string.Format("{0:0} °C", paramFloat);
            }
            else if (value is double)
            {
                double paramDouble = (double)value;
                if (Global.MelissaConnection == MelissaType.Melissa)
                {
                    paramDouble = Math.Floor(paramDouble);
                }
                if (!Global.deviceVM.SensorsCommonSettings.IsCelsiumScale)
                {
                    return string.Format("{0:0}  °F", paramDouble);
                }
                return string.Format("{0:0} °C", paramDouble);
            }
            else if (value is String)
            {
                // Text is passed through unformatted and only gets the unit suffix.
                string paramString = (string)value;

                if (!Global.deviceVM.SensorsCommonSettings.IsCelsiumScale)
                {
                    return paramString + " °F";
                }
                return paramString + " °C";
            }
            // Any other type, including null, yields "0 °C" whatever the scale.
            return "0 °C";

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // int.TryParse leaves 0 on failure, so text such as "21.5" or "21 °C" converts back to
            // 0.
            int paramInt;
            int.TryParse(value.ToString(), out paramInt);
            return paramInt;

        }
    }
}
