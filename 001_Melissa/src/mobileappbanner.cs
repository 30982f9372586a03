using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace Melissa
{
    /// <summary>
    /// Interaction logic for MobileAppBanner.xaml
    /// </summary>
    /// 
    public partial class MobileAppBanner : Window
    {
        private const string NeverShowKey = "MobileAppBannerNeverShow";
        private const string LastDateKey = "MobileAppBannerLastDate";

        public MobileAppBanner()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Determines if the banner should be shown at app startup.
        /// - If 'never show' is false, always show
        /// - If 'never show' is true but 6+ months passed, set it to false and show
        /// - If 'never show' is true but &lt;6 months, don't show
        /// </summary>
        public static bool ShouldShow()
        {
            // If no deviceVM, default to show
            if (Global.deviceVM == null)
            {
                return true;
            }

            // The snooze state lives in two device debug keys: a flag and the date it was set,
            // stored as "yyyy-MM-dd" in the invariant culture so parsing does not depend on the
            // user's locale.
            bool neverShow = Global.deviceVM.GetDebugKey(NeverShowKey);
            // A missing or unparsable date stays MinValue, so a set flag with no valid date is
            // treated as expired and the banner shows again.
            DateTime lastDate = DateTime.MinValue;

            string lastDateStr = Global.deviceVM.GetDebugKeyString(LastDateKey);
            if (!string.IsNullOrEmpty(lastDateStr) &&
                DateTime.TryParseExact(
                    lastDateStr,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime temp))
            {
                // Only the day is kept; e.g. snoozed on 2024-01-15, the banner returns from local
                // midnight of 2024-07-15.
                lastDate = temp.Date;

            }

            // If it's "never show" but 6 months have passed, reset and show
            if (neverShow && lastDate.AddMonths(6) <= DateTime.Now)
            {
                // Clearing both keys here means the six-month window restarts only when the user
                // snoozes again.
                Global.deviceVM.SetDebugKey(false, NeverShowKey);
                Global.deviceVM.SetDebugKeyString("", LastDateKey);
                return true;
            }

            // Otherwise, show only if not "never show"
            return !neverShow;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // If user checked "Не показывати повідомлення"
            if (CheckShow.IsChecked == true && Global.deviceVM != null)
            {
                // The date is written before the flag, and both only when a device model exists;
                // without one nothing is saved and the banner shows next start.
                Global.deviceVM.SetDebugKeyString(
                    DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    LastDateKey
                );
                Global.deviceVM.SetDebugKey(true, NeverShowKey);
            }

            // This runs for every close path, the button, Escape or the window frame, so the
            // checkbox is honoured however the window is dismissed.
            base.OnClosing(e);
        }
    }
}
