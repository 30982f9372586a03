/*
 * Reuses one borderless window for several modal views: a text message given by resource key or
 * literal string, a delete-group confirmation with buttons, a download progress bar, and a sensor
 * statistics table. Each Show method first switches the visibility of the message, progress bar
 * and statistics panels and sets the owner to the main window. It then blocks in Window.ShowDialog
 * until the window closes. The progress view keeps a callback that the close and cancel buttons
 * run before closing. The statistics view branches on Global.MelissaConnection and firmware
 * version to choose the device view model, captions and value format, and restarts sensor polling
 * when it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.ComponentModel.Design.Serialization;
using Melissa;
using Melissa.Model;

namespace Melissa
{ 
    /// <summary>
    /// Interaction logic for ModalDialogWindow.xaml
    /// </summary>
    public partial class ModalDialogWindow : Window
    {
        public static int DEFAULT_WIDTH = 450;
        public static int DEFAULT_HEIGHT = 220;
        public static int BORDER_MARGIN = 20;
        /// <summary>
        /// Set only by the Show methods; when true, CloseButtonClick and Cancel_Click run
        /// closeDialogEvent before closing, so the callback fires only for the progress view.
        /// </summary>
        public bool isProgressBar = false;
        /// <summary>
        /// Holds one callback; AddCloseDialogEvent and ShowProgressBarDialog both replace it rather
        /// than chain another.
        /// </summary>
        private CloseDialogEvent closeDialogEvent = null;

        public delegate void CloseDialogEvent();
        public ModalDialogWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// SetResourceReference binds the text as a dynamic resource, so the caption follows later
        /// changes to the resource dictionaries. Owner ties the dialog to the main window, and the
        /// call blocks until the window closes.
        /// </summary>
        public void ShowDialog(string resKey)
        {
            SensorsStatsGreed.Visibility = Visibility.Collapsed;
            ScrollViewerSensDiag.Visibility = Visibility.Collapsed;
            ModalDialogTitleBarMsg.SetResourceReference(TextBlock.TextProperty, "m_Message");
            ModalDialogMessage.SetResourceReference(TextBlock.TextProperty, resKey);
            ModalDialogMessage.Visibility = Visibility.Visible;
            DownloadProgressBar.Visibility = Visibility.Collapsed;
            isProgressBar = false;
            Owner = Application.Current.MainWindow;
            this.ShowDialog();
        }

        /// <summary>
        /// Same layout as ShowDialog(string), but the message is a literal string, so it does not
        /// follow resource changes.
        /// </summary>
        public void ShowDialogTextStr(string text)
        {
            SensorsStatsGreed.Visibility = Visibility.Collapsed;
            ScrollViewerSensDiag.Visibility = Visibility.Collapsed;
            ModalDialogTitleBarMsg.SetResourceReference(TextBlock.TextProperty, "m_Message");
            ModalDialogMessage.Text = text;
            ModalDialogMessage.Visibility = Visibility.Visible;
            DownloadProgressBar.Visibility = Visibility.Collapsed;
            isProgressBar = false;
            Owner = Application.Current.MainWindow;
            this.ShowDialog();
        }

        /// <summary>
        /// Also reveals ButtonsGreed. Confirm_Click records the answer in
        /// Global.mainWindow_VM.isConfirmDeleteGroup, which the caller can read after this blocking
        /// call returns; Cancel closes without setting it.
        /// </summary>
        public void ShowDialog_ConfirmDelGroup(string resKey)
        {
            SensorsStatsGreed.Visibility = Visibility.Collapsed;
            ScrollViewerSensDiag.Visibility = Visibility.Collapsed;
            ModalDialogTitleBarMsg.SetResourceReference(TextBlock.TextProperty, "m_Message");
            ModalDialogMessage.SetResourceReference(TextBlock.TextProperty, resKey);
            ModalDialogMessage.Visibility = Visibility.Visible;
            DownloadProgressBar.Visibility = Visibility.Collapsed;
            isProgressBar = false;
            ButtonsGreed.Visibility = Visibility.Visible;
            Owner = Application.Current.MainWindow;
            this.ShowDialog();
        }

        public void AddCloseDialogEvent(CloseDialogEvent closeDiagEvt)
        {
            closeDialogEvent = closeDiagEvt;
        }

        /// <summary>
        /// Builds a green rounded button spanning two grid columns and appends it to ButtonsGreed.
        /// The button is returned so the caller can attach its own Click handler.
        /// Application.FindResource throws if either style key is absent.
        /// </summary>
        public Button AddOk()
        {
            Button okButton = new Button();
            Style txt = Application.Current.FindResource("GreenRoundedBtnText") as Style;
            Style btn = Application.Current.FindResource("GreenRoundedBtn") as Style;

            okButton.Style = btn;
            okButton.Width = 50;
            okButton.SetValue(Grid.ColumnSpanProperty, 2);

            TextBlock btnText = new TextBlock();
            btnText.Text = "Ok";
            btnText.Style = txt;

            okButton.Content = btnText;

            ButtonsGreed.Children.Add(okButton);
            return okButton;
        }

        /// <summary>
        /// ShowDialog blocks here, so SetProgressBarMax and SetProgressBarValue must be driven by
        /// code running while the window is open. The callback passed in runs when the user closes
        /// or cancels the dialog.
        /// </summary>
        public void ShowProgressBarDialog(string resKey, CloseDialogEvent @event)
        {
            SensorsStatsGreed.Visibility = Visibility.Collapsed;
            ModalDialogTitleBarMsg.SetResourceReference(TextBlock.TextProperty, resKey);
            ModalDialogMessage.Visibility = Visibility.Collapsed;
            DownloadProgressBar.Visibility = Visibility.Visible;
            isProgressBar = true;
            DownloadProgressBar.Value = 0;
            Owner = Application.Current.MainWindow;
            closeDialogEvent = @event;
            this.ShowDialog();
        }

        public Sensor Sensor { get; set; }

        /// <summary>
        /// Attached in ShowSensorStatsDialog; restarts sensor polling on the view model of the
        /// connected device model once the statistics window closes.
        /// </summary>
        private void CloseSensDiag(object sender, EventArgs e)
        {
            if (Global.MelissaConnection == MelissaType.Melissa2_0)
            {
                Global.deviceVM_2.StartSensorsPolling();
            }
            else // Melissa 1.0
            {
                Global.deviceVM.StartSensorsPolling();
            }
        }

        public void ShowSensorStatsDialog(ushort sensIndex)
        {
            ModalDialogTitleBarMsg.SetResourceReference(TextBlock.TextProperty, "m_DiagSensor");
            ModalDialogMessage.Visibility = Visibility.Collapsed;
            DownloadProgressBar.Visibility = Visibility.Collapsed;
            DownloadProgressBar.Value = 0;
            SensorsStatsGreed.Visibility = Visibility.Visible;
            ScrollViewerSensDiag.Visibility = Visibility.Visible;

            // Enlarges the window to 900 by 800, with the border 20 pixels smaller in each
            // dimension.
            this.Width = 900;
            this.Height = 800;
            MainDialogBorder.Width = 880;
            MainDialogBorder.Height = 780;

            Closed += new EventHandler(CloseSensDiag);

            if (Global.MelissaConnection == MelissaType.Melissa2_0)
            {
                // On a Melissa 2.0 device with firmware 2.0.0 or later, children 4 to 9 get new
                // captions for link level, reception time and time since the last message.
                // SetSensorStats applies the same version test when it formats values 6 and 8, so
                // the two checks must stay in step.
                if (Melissa.Helpers.FirmwareVersionChecker.IsVersionGreaterOrEqual(Global.deviceVM_2.VersionPoSubGDevice, 
                    new Melissa.Model.Func0x41.UserTypes.VersionPo() { 
                        Major = 2, 
                        Minor = 0, 
                        Patch = 0 
                    }))
                {
                    ((TextBlock)SensorsStatsGreed.Children[4]).Text = "Уровень связи, %";
                    ((TextBlock)SensorsStatsGreed.Children[5]).Text = "Данные уровня связи валидны";
                    ((TextBlock)SensorsStatsGreed.Children[6]).Text = "Среднее время приёма, с";
                    ((TextBlock)SensorsStatsGreed.Children[7]).Text = "Данные времени приёма валидны";
                    ((TextBlock)SensorsStatsGreed.Children[8]).Text = "Максимальное время между отправками, с";
                    ((TextBlock)SensorsStatsGreed.Children[9]).Text = "Время с последнего полученного сообщения, с";
                }
                Sensor = Global.deviceVM_2.ListOfGroups.FindSensorById(sensIndex);
            }
            else // Melissa 1.0
            {
                Sensor = Global.deviceVM.ListOfGroups.FindSensorById(sensIndex);
            }

            // Sensor is a plain property with no change notification, so it is assigned before
            // DataContext points the XAML bindings at this window.
            DataContext = this;
            Owner = Application.Current.MainWindow;
            this.ShowDialog();
        }

        /// <summary>
        /// Fills value cells from a reading of 26 values; a shorter array throws
        /// IndexOutOfRangeException. The values go into children 26 to 51 of SensorsStatsGreed, and
        /// the lower indices hold captions such as those rewritten in ShowSensorStatsDialog.
        /// </summary>
        public void SetSensorStats(ushort[] data, int sensIndex)
        {
            TextBlock tb;
            // 26 is the row count, so the loop runs from 26 to 51 and dataIndex is the data index 0 to 25.
            int baseIndex = 1 * 26;
            int dataIndex;
            for (int i = baseIndex; i < baseIndex * 2; i++)
            {
                tb = (TextBlock)SensorsStatsGreed.Children[i];
                dataIndex = i - baseIndex;
                switch (dataIndex)
                {
                    // Values 6 and 8 are shown in seconds with one decimal on firmware 2.0.0 or
                    // later, so 1500 becomes "1.5". Otherwise the raw count is printed. The inner
                    // break leaves the switch and skips the fallback below.
                    case 6:
                    case 8:
                        if (Global.MelissaConnection == MelissaType.Melissa2_0)
                        {
                            if (Melissa.Helpers.FirmwareVersionChecker.IsVersionGreaterOrEqual(Global.deviceVM_2.VersionPoSubGDevice,
                                new Melissa.Model.Func0x41.UserTypes.VersionPo()
                                {
                                    Major = 2,
                                    Minor = 0,
                                    Patch = 0
                                }))
                            {
                                tb.Text = (data[dataIndex] / 1000.0).ToString("F1");
                                break;
                            }
                        }
                        tb.Text = data[dataIndex].ToString();
                        break;
                    // Value 24 is reread as a signed 16-bit number, so 65535 shows as -1 and 65526
                    // as -10.
                    case 24:
                        tb.Text = ((short)data[dataIndex]).ToString();
                        break;
                    default:
                        tb.Text = data[i- baseIndex].ToString();
                        break;
                }
            }
            // Looks up the sensor again by index and fills the MAC address field only when one is
            // found.
            Melissa.Model.Sensor sensor;
            if (Global.MelissaConnection == MelissaType.Melissa2_0)
            {
                sensor = Global.deviceVM_2.ListOfGroups.FindSensorById(sensIndex);
            }
            else // Melissa1.0
            {
                sensor = Global.deviceVM.ListOfGroups.FindSensorById(sensIndex);
            }
            Sensor = sensor;
            if (sensor != null)
            {
                MacAddress.Text = Melissa.Helpers.ByteConvert.GetFullMacString(sensor.MacAddress);
            }
        }

        public void SetProgressBarValue(float val)
        {
            DownloadProgressBar.Value = val;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Window mainWindow = Application.Current.MainWindow;
            // Centers the dialog on the main window using that window's Width and Height. For
            // example, Left 100, Width 1000 and ActualWidth 450 give 100 + (1000 − 450) / 2 = 375.
            this.Left = mainWindow.Left + (mainWindow.Width - this.ActualWidth) / 2;
            this.Top = mainWindow.Top + (mainWindow.Height - this.ActualHeight) / 2;
        }

        public void SetProgressBarMax(float val)
        {
            DownloadProgressBar.Maximum = val;
        }

        private void dragWindow(object sender, MouseButtonEventArgs e)
        {
            // Dragging is skipped while a resize is in progress. DragMove works only while the
            // left mouse button is down and throws otherwise, hence the try block.
            if (Global.IsResizingWindow) { return; }

            try
            {
                DragMove();
            }
            catch (Exception ex)
            {
                
            }
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            if (isProgressBar)
            {
                this.closeDialogEvent?.Invoke();
            }
            this.Close();
        }

        private void MinButtonClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before closing, so it is already true when the blocking
            // ShowDialog_ConfirmDelGroup call returns.
            Global.mainWindow_VM.isConfirmDeleteGroup = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (isProgressBar)
            {
                this.closeDialogEvent?.Invoke();
            }
            Close();
        }
    }
}
