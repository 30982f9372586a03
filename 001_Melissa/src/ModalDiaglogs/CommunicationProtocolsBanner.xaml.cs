/*
 * Shows a modal banner centred over the main window and reports whether its "don't show" checkbox
 * ended up ticked. The checkbox reaches IsDontShowActive through data binding, and callers may
 * hide it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Melissa.ModalDiaglogs
{
    /// <summary>
    /// Логика взаимодействия для CommunicationProtocolsBanner.xaml
    /// </summary>
    public partial class CommunicationProtocolsBanner : Window
    {
        public bool IsDontShowActive { get; set; }
        public CommunicationProtocolsBanner()
        {
            InitializeComponent();
            DataContext = this;
        }

        public static bool ShowCommunicationProtocolBanner(bool needCheckBox = true)
        {
            CommunicationProtocolsBanner modal = new CommunicationProtocolsBanner();
            modal.Owner = Application.Current.MainWindow;
            modal.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (needCheckBox == false)
                modal.CheckDontShow.Visibility = Visibility.Collapsed;
            modal.ShowDialog();
            // The result is the checkbox state, not the dialog result, so it is returned however
            // the window was closed.
            return modal.IsDontShowActive;
        }

        private void Close_Click(Object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void StartEducation_Click(object sender, RoutedEventArgs e)
        {
            // Opens the page through the shell so the default browser handles the link; the banner
            // itself stays open.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/comprotocols/") { UseShellExecute = true });
        }
    }
}
