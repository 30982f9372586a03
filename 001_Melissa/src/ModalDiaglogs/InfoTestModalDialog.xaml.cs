/*
 * Shows the outcome of a test run, either as a table of per-sensor rows or as a base result line,
 * chosen by TestMode. ShowInfoTestModalDialog fills the private result and pathFile fields after
 * construction and then rebinds the window to itself so the computed properties are read again.
 * The serial number shown comes from whichever device view model SensorControl.Is2_0 selects.
 * ShowInfo_BttnClick opens the report file with its associated program.
 */
using Melissa.Model;
using Melissa.ViewModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace Melissa.ModalDiaglogs
{
    /// <summary>
    /// Логика взаимодействия для InfoTestModalDialog.xaml
    /// </summary>
    public partial class InfoTestModalDialog : Window
    {
        private bool result;
        private string pathFile;
        public ObservableCollection<DataSensorsForTest> DataSensorsForTests { get; set; } = new ObservableCollection<DataSensorsForTest>();

        public InfoTestModalDialog()
        {
            InitializeComponent();
            // The window binds to its own properties, including the computed text and colour
            // below.
            DataContext = this;
        }

        /// <summary>
        /// Evaluated on each read, with no change notification; the Is2_0 flag decides which of the
        /// two global device view models supplies the number.
        /// </summary>
        public int SerialNumBase => Controls.SensorControl.Is2_0 ? Global.deviceVM_2.InfoModel.SerialNumber : Global.deviceVM.InfoModel.SerialNumber;

        /// <summary>
        /// Neither property raises change notification, so the rebinding in ShowInfoTestModalDialog
        /// is what makes them reflect the result field.
        /// </summary>
        public string TextResult => result ? "всё в порядке" : "есть проблемы";
        public Brush TextResultColor => result ? Brushes.LightGreen : Brushes.Red;

        public static void ShowInfoTestModalDialog(bool result, string pathFile, List<DataSensorsForTest> dataSensorsForTests, TestMode testMode)
        {
            InfoTestModalDialog dialog = new InfoTestModalDialog();
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.result = result;
            // Clearing and resetting DataContext forces every binding to re-read its source, after
            // result has been set.
            dialog.DataContext = null;
            dialog.DataContext = dialog;
            dialog.pathFile = pathFile;
            // Only the sensors mode copies the supplied rows; in any other mode the list is
            // ignored and stays empty.
            if (testMode == TestMode.Sensors)
            {
                foreach (var item in dataSensorsForTests)
                {
                    dialog.DataSensorsForTests.Add(item);
                }
                dialog.ResultSensorsTest.Visibility = Visibility.Visible;
                dialog.ResultBaseTest.Visibility = Visibility.Collapsed;
                // Width follows the table content in sensors mode, while the base mode uses a
                // fixed 450-unit width.
                dialog.SizeToContent = SizeToContent.Width;
            }
            else
            {
                dialog.SizeToContent = System.Windows.SizeToContent.Manual;
                dialog.Width = 450;
                dialog.ResultSensorsTest.Visibility = Visibility.Collapsed;
                dialog.ResultBaseTest.Visibility = Visibility.Visible;
            }

            dialog.ShowDialog();
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e) => DialogResult = false;

        private void ShowInfo_BttnClick(object sender, RoutedEventArgs e)
        {
            // Nothing happens for a null or empty path.
            if (!string.IsNullOrEmpty(pathFile))
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = pathFile,
                    UseShellExecute = true // Важно для открытия файла с помощью ассоциированной программы
                };
                // UseShellExecute lets the shell pick the program associated with the file's
                // extension.
                Process.Start(processStartInfo);
            }
        }
    }
}
