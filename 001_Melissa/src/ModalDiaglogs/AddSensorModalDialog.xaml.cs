/*
 * Lets the user enter a new Sensor and returns it only when the dialog is confirmed.
 * ShowAddSensorModalDialog creates the sensor with Index -1, binds it as DataContext and shows the
 * window modally over the main window. Confirm_BttnClick walks every group's sensor list and, on a
 * matching MAC address, shows an error dialog and keeps the window open.
 */
using Melissa.Model;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melissa.ModalDiaglogs
{
    /// <summary>
    /// Логика взаимодействия для AddSensorModalDialog.xaml
    /// </summary>
    public partial class AddSensorModalDialog : Window
    {
        public AddSensorModalDialog()
        {
            InitializeComponent();
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Confirm_BttnClick(object sender, RoutedEventArgs e)
        {
            Sensor sensor = DataContext as Sensor;
            foreach (var group in Controls.SensorControl.ListOfGroups.GroupList)
            {
                foreach (var existing in group.SensorsList)
                {
                    if (existing.MacAddress == sensor.MacAddress)
                    {
                        Global.mainWindow_VM.ShowModalDialog("m_ErrorSensorIsAlreadyExist");
                        return;
                    }
                }
            }
            // The serial number is not entered separately; it is the MAC address value cast to
            // uint.
            sensor.SerialNumber = (uint)sensor.MacAddress;
            DialogResult = true;
        }
       
        public static Sensor ShowAddSensorModalDialog()
        {
            Sensor sensor = new Sensor();
            sensor.Index = -1;
            AddSensorModalDialog mainModalDialog = new AddSensorModalDialog
            {
                DataContext = sensor,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            bool? isadd = mainModalDialog.ShowDialog();
            // Closing through the close button sets DialogResult to false, so the caller gets null
            // and the new sensor is discarded.
            if (isadd == false) { return null; }
            return sensor;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void MacSerial_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the first character of each text input is checked, so typed input reaches the
            // field only as digits.
            e.Handled = !char.IsDigit(e.Text, 0);
        }
    }
}
