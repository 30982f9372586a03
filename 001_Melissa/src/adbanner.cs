using System.Windows;
using System.Windows.Input;

namespace Melissa
{
    /// <summary>
    /// Interaction logic for AdBanner.xaml
    /// </summary>
    public partial class AdBanner : Window
    {
        /// <summary>
        /// MainWindow.ShowStartupBanner reads this device debug key to decide whether the banner
        /// is shown at startup.
        /// </summary>
        private const string NeverShowKey = "AdBannerNeverShow";

        public AdBanner()
        {
            InitializeComponent();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // If user checked "Не показывать сообщение"; every close path honours the checkbox
            if (CheckShow.IsChecked == true && Global.deviceVM != null)
            {
                Global.deviceVM.SetDebugKey(true, NeverShowKey);
            }

            base.OnClosing(e);
        }
    }
}
