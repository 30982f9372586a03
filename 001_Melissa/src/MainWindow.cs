/*
 * Main application window: it starts the app's shared singletons, shows the device search page in
 * its frame, and keeps the header controls in step with the connected device (discrete
 * input/output lamps and their tooltips, device text, time sync). It also checks a version file on
 * a background thread and, when a newer version is found, shows a button that leads to downloading
 * and launching an installer through the shared client. Lamp and tooltip setters are public so the
 * device views can push state here. Closing waits for the device view to cancel its test, and the
 * window's closing handler stops the event polling threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Melissa.Controls;
using Melissa.Helpers;
using Melissa.Model;
using Microsoft.Win32;
using NLog;

namespace Melissa
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Kept only so the ad banner shown at startup stays reachable after its modal dialog
        /// returns.
        /// </summary>
        public AdBanner adBanner;
        /// <summary>
        /// Shared by the version check and the installer download; created in InitStartupSequence
        /// with 2000, so nothing here may run before that.
        /// </summary>
        WebClientWithTimeout client;
        /// <summary>
        /// At most one element is held; AddDraggedElementEffect ignores later elements while this
        /// is set.
        /// </summary>
        private UIElement draggedEffectElement;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// These flags mirror the lit state of each lamp, written only by the lamp setters below,
        /// so other code can read the outputs without inspecting brushes.
        /// </summary>
        public bool DO1Val = false;
        public bool DO2Val = false;
        public bool DO3Val = false;
        public bool DIVal = false;

        /// <summary>
        /// Set while OnClosing awaits the device view, so a second close request in that time is
        /// simply refused.
        /// </summary>
        private bool _isClosingInProgress;

        public MainWindow()
        {
            InitializeComponent();

            Logger.Debug("Запуск программы");

            //Start app
            InitStartupSequence();
        }

        /// <summary>
        /// Order matters: the Global singletons must exist before anything below reads them, and
        /// mainFrame must be assigned before the first navigation so the view model drives the same
        /// frame. Device-only header items start hidden until a device view calls ShowDeviceView.
        /// The version check runs on a thread-pool thread and reports back through the dispatcher.
        /// </summary>
        private void InitStartupSequence()
        {
            Global.CreateSingletons(this);
            Global.deviceFooterInfo = DeviceHeaderText;

            client = new WebClientWithTimeout(2000);
            Global.eventsVM.FormMessagesLog_Strings();
            Global.eventsVM.FormEventsLog_Strings();

            Global.eventsVM_2.FormMessagesLog_Strings();
            Global.eventsVM_2.FormEventsLog_Strings();
            Global.deviceSearchView.Init();
            Global.mainWindow_VM.mainFrame = MainViewArea;
            HideDeviceView();
            MainViewArea.Navigate(Global.deviceSearchView);

            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Version_Text.Text = version;
            this.DataContext = Global.mainWindow_VM;
            Task.Run(() => CheckVersionFromSite());
        }


        /// <summary>
        /// Compares the configured version (or Global.testVerString when set) field by field with
        /// the text of a version file fetched through the shared client. Example: current 1.2.3
        /// against fetched 1.3.0 matches at index 0, and at index 1 3 &gt; 2 gives shouldUpdate =
        /// true; against 1.2.3 every field ties and the button is hidden. Different field counts, a
        /// non-numeric fetched field or any exception leave successGet false, so the button is left
        /// as it is.
        /// </summary>
        public void CheckVersionFromSite()
        {
            string programmFilename = System.Configuration.ConfigurationManager.AppSettings.Get("programm_name");
            string versionMarker = programmFilename + "." + System.Configuration.ConfigurationManager.AppSettings.Get("version");

            string currentVersionString = System.Configuration.ConfigurationManager.AppSettings.Get("version");
            if (Global.testVerString != "")
            {
                currentVersionString = Global.testVerString;
            }

            string[] currentVersionSplit = currentVersionString.Split('.');
            int[] currentVersion = new int[currentVersionSplit.Length];

            // A current field that fails to parse is left at 0, so the comparison still runs with
            // that field counted as zero.
            for (int i = 0; i < currentVersion.Length; i++)
            {
                try
                {
                    currentVersion[i] = Convert.ToInt32(currentVersionSplit[i]);
                }
                catch
                {
                }
            }

            string uri;
            bool successGet = false;
            uri = @"http://vendor.example/resourses/soft/melissa/MelissaVerSetup.txt";

            bool shouldUpdate = false;

            try
            {
                StreamReader sr = new StreamReader(client.OpenRead(uri));
                string newVersion = sr.ReadToEnd().Trim();
                var newVersionSplit = newVersion.Split('.');

                int[] newVersionInt = new int[newVersionSplit.Length];

                // Only versions with the same number of dot-separated fields are compared;
                // otherwise the fetched value is ignored.
                if (newVersionInt.Length == currentVersion.Length)
                {
                    successGet = true;

                    for (int i = 0; i < newVersionInt.Length; i++)
                    {
                        if (!Int32.TryParse(newVersionSplit[i], out newVersionInt[i]))
                        {
                            successGet = false;
                            break;
                        }

                        // The first differing field decides the result, so later fields never
                        // outweigh an earlier one.
                        if (newVersionInt[i] > currentVersion[i])
                        {
                            shouldUpdate = true;
                            break;
                        }
                        else if (newVersionInt[i] < currentVersion[i])
                        {
                            shouldUpdate = false;
                            break;
                        }
                    }
                }
            }
            catch
            {
                successGet = false;
            }

            // It's fine if it fails, user simply does not have internet... or site is down?
            if (successGet)
            {
                // Runs on a worker thread, so the button change is posted to the UI dispatcher;
                // the null check covers an application already shutting down.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    NewVersionBtn.Visibility =
                        shouldUpdate ? Visibility.Visible : Visibility.Hidden;
                }));
            }
        }

        private bool CheckNewVersion(string uri)
        {
            return false;
        }

        /// <summary>
        /// Picks the installer link by whether a test version string is set, then starts an
        /// asynchronous download into the user's Downloads folder. The completion handler reopens
        /// the file at the same fixed path, so both places must use the same name.
        /// </summary>
        private void DownloadNewVersion_Async()
        {
            string downloadLink = "";
            if (Global.testVerString == "")
            {
                downloadLink = "https://vendor.example/resourses/soft/melissa/MelissaSetup.exe";
            }
            else
            {
                downloadLink = "https://vendor.example/resourses/soft/KIWISetup.exe";
            }

            client.DownloadFileCompleted += new AsyncCompletedEventHandler(CompletedDownloadNewVersion);
            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);

            // KnownFolders resolves the Downloads folder; the file name is fixed whichever link
            // was chosen.
            string newFileLocation = KnownFolders.GetPath(KnownFolder.Downloads) + "\\MelissaSetup.exe";
            client.DownloadFileAsync(new Uri(downloadLink), newFileLocation);
        }

        /// <summary>
        /// True from the download button until the completion handler runs; both buttons return
        /// early while it is set so a second download cannot start.
        /// </summary>
        private bool isFirmwareDownloading;
        /// <summary>
        /// Progress is marshalled to the dispatcher before the bar is updated.
        /// </summary>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                FirmwareDownloadProgressBar.Value = e.ProgressPercentage;
            }));
        }

        /// <summary>
        /// A cancelled download (from the Later button) only brings back the "new version
        /// available" text. An error is shown as a message and the app keeps running. On success
        /// the installer is started through the shell and the application shuts down even if that
        /// start throws, since the exception is swallowed.
        /// </summary>
        private void CompletedDownloadNewVersion(object sender, AsyncCompletedEventArgs e)
        {
            isFirmwareDownloading = false;

            FirmwareDownloadProgressBar.Visibility = Visibility.Hidden;

            if (e.Cancelled)
            {
                NewFirmAvailableText.Visibility = Visibility.Visible;
                return;
            }

            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
            }
            else
            {
                MessageBox.Show((string)App.Current.Resources["m_ProgrammUpdateSuccess"]);
                string newFileLocation = KnownFolders.GetPath(KnownFolder.Downloads) + "\\MelissaSetup.exe";
                try
                {
                    Process.Start(new ProcessStartInfo(newFileLocation) { UseShellExecute = true });
                }
                catch
                {
                }
                Application.Current?.Shutdown();
            }
        }
        private void StartDeviceSearch()
        {
        }

        /// <summary>
        /// Any nonzero input value lights the input lamp green; zero makes it transparent.
        /// </summary>
        public void SetDiscreteInputsDiodFill(UInt16 val)
        {
            if (val == 0)
            {
                DI_Diod.Fill = Application.Current.FindResource("TransparentBrush") as Brush;
                DIVal = false;
                return;
            }
            DI_Diod.Fill = Application.Current.FindResource("MainViewGreen") as Brush;
            DIVal = true;
        }

        /// <summary>
        /// Splits the value into bits 0, 1 and 2. For Melissa, lamp DO1 follows bit 1 and lamp DO2
        /// follows bit 0, and DO3 is not touched; for Melissa 2.0, DO1 follows bit 0, DO2 bit 1 and
        /// DO3 bit 2. Example val = 5 (0b101): on Melissa 2.0 DO1 is yellow, DO2 off and DO3 on; on
        /// Melissa DO1 is off and DO2 is red. Other connection types change nothing.
        /// </summary>
        public void SetDiscreteOutputsDiodFill(UInt16 val)
        {
            int DO1_val = val & 0b01;
            int DO2_val = val & 0b010;
            int DO3_val = val & 0b0100;

            if (Global.MelissaConnection == MelissaType.Melissa)
            {
                if (DO2_val == 0)
                {
                    DO1_Diod.Fill = Application.Current.FindResource("TransparentBrush") as Brush;
                    DO1Val = false;
                }
                else
                {
                    DO1_Diod.Fill = Application.Current.FindResource("MainViewYellow3") as Brush;
                    DO1Val = true;
                }

                if (DO1_val == 0)
                {
                    DO2_Diod.Fill = Application.Current.FindResource("TransparentBrush") as Brush;
                    DO2Val = false;
                }
                else
                {
                    DO2_Diod.Fill = Application.Current.FindResource("MainViewRed") as Brush;
                    DO2Val = true;
                }
            }
            if (Global.MelissaConnection == MelissaType.Melissa2_0)
            {
                if (DO1_val == 0)
                {
                    DO1_Diod.Fill = Application.Current.FindResource("TransparentBrush") as Brush;
                    DO1Val = false;
                }
                else
                {
                    DO1_Diod.Fill = Application.Current.FindResource("MainViewYellow3") as Brush;
                    DO1Val = true;
                }

                if (DO2_val == 0)
                {
                    DO2_Diod.Fill = Application.Current.FindResource("TransparentBrush") as Brush;
                    DO2Val = false;
                }
                else
                {
                    DO2_Diod.Fill = Application.Current.FindResource("MainViewRed") as Brush;
                    DO2Val = true;
                }

                SetDO3Diod(DO3_val != 0);
            }
        }

        /// <summary>
        /// Also shows or hides the DO3 block itself, so the third output is visible only while it
        /// is active.
        /// </summary>
        public void SetDO3Diod(bool val = true)
        {
            if (val)
            {
                DO3_Diod.Fill = Application.Current.FindResource("MainViewRed") as Brush;
                DO3Val = true;
                DO3.Visibility = Visibility.Visible;

            }
            else
            {
                DO3_Diod.Fill = Application.Current.FindResource("TransparentBrush") as Brush;
                DO3Val = false;
                DO3.Visibility = Visibility.Hidden;
            }
        }

        private void MainViewArea_Navigated(object sender, NavigationEventArgs e)
        {

        }

        /// <summary>
        /// Ignored while a resize is in progress so the two gestures do not fight. DragMove throws
        /// when the left mouse button is not down; that exception is swallowed.
        /// </summary>
        private void dragWindow(object sender, MouseButtonEventArgs e)
        {
            if (Global.IsResizingWindow)
            {
                return;
            }
            try
            {
                DragMove();
            }
            catch (Exception DragMoveExc)
            {
            }
        }

        /// <summary>
        /// Cancels the close at once because the await below returns control to WPF before the
        /// device view finishes; the app is then closed through Application.Shutdown once the wait
        /// completes. The flag is cleared in finally so a later close attempt can run again.
        /// </summary>
        protected override async void OnClosing(CancelEventArgs e)
        {
            if (_isClosingInProgress)
            {
                e.Cancel = true;
                return;
            }

            _isClosingInProgress = true;
            e.Cancel = true;

            try
            {
                bool shouldClose = await ConfirmAndWaitForExitAsync();
                if (shouldClose)
                {
                    e.Cancel = false;
                    Application.Current.Shutdown();
                }
            }
            finally
            {
                _isClosingInProgress = false;
            }
        }

        /// <summary>
        /// Waits for the device view, when it exists, to cancel a running test; it currently always
        /// allows the exit.
        /// </summary>
        private async Task<bool> ConfirmAndWaitForExitAsync()
        {
            if (Global.deviceView != null)
            {
                await Global.deviceView.CancelTestAndExit();
            }

            return true;
        }

        /// <summary>
        /// Shuts the application down directly rather than closing this window.
        /// </summary>
        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void MinButtonClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaxButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Normal)
            {
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.WindowState = WindowState.Normal;
            }
        }

        #region Firmware Update functions

        /// <summary>
        /// While a download is running the click does nothing, so the progress bar stays visible.
        /// </summary>
        private void NewVersionBtn_Click(object sender, RoutedEventArgs e)
        {
            if (isFirmwareDownloading)
            {
                return;
            }
            NewFirmwareMessageGrid.Visibility = Visibility.Visible;
            FirmwareDownloadProgressBar.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Cancelling the shared client also stops a running download, which makes the completion
        /// handler take its cancelled branch.
        /// </summary>
        private void LaterBtn_Click(object sender, RoutedEventArgs e)
        {
            NewFirmwareMessageGrid.Visibility = Visibility.Hidden;
            client.CancelAsync();
        }

        /// <summary>
        /// The flag is set before starting so a quick second click returns early.
        /// </summary>
        private void Download_NewFirmwareBtn_Click(object sender, RoutedEventArgs e)
        {
            if (isFirmwareDownloading)
            {
                return;
            }
            FirmwareDownloadProgressBar.Visibility = Visibility.Visible;
            isFirmwareDownloading = true;

            DownloadNewVersion_Async();
        }
        #endregion

        /// <summary>
        /// While a password or modal dialog is open, Tab is swallowed so focus cannot leave the
        /// dialog into the page behind it.
        /// </summary>
        private void MainViewArea_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Global.mainWindow_VM.IsInputPassDialog || Global.mainWindow_VM.IsChangePassDialog || Global.mainWindow_VM.IsModalDialog)
            {
                if (e.Key == Key.Tab)
                {
                    e.Handled = true;
                }
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// The element is added to the window grid once; it stays there, and later calls are
        /// ignored while this field is set.
        /// </summary>
        public void AddDraggedElementEffect(UIElement uIElement)
        {

            if (draggedEffectElement == null)
            {
                draggedEffectElement = uIElement;

                MainWindowGrid.Children.Add(draggedEffectElement);
            }
        }

        /// <summary>
        /// Moves the held element only while Global.isDraggedSmth is set; the mouse-up handler
        /// clears that flag.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            Point currentPos = e.GetPosition((IInputElement)sender);



            if (Global.isDraggedSmth && draggedEffectElement != null)
            {
                Console.WriteLine("X: {0}, Y: {1}", currentPos.X, currentPos.Y);
                draggedEffectElement.RenderTransform = new TranslateTransform(200, 100);
            }


        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Global.isDraggedSmth = false;
        }

        #region Время, серийник
        public void ShowDeviceFooterText()
        {
            DeviceHeaderText.Visibility = Visibility.Visible;
        }

        public void HideDeviceFooterText()
        {
            DeviceHeaderText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The same text goes to the header and to its tooltip so a clipped header can still be
        /// read in full.
        /// </summary>
        public void SetDeviceFotterText(string text)
        {
            DeviceHeaderText.Text = text;
            DeviceHeaderTooltipText.Text = text;
        }
        #endregion

        #region работа с меня файлов
        /// <summary>
        /// Uploading a configuration is enabled only while a device window is shown.
        /// </summary>
        private void cm_Opened(object sender, RoutedEventArgs e)
        {
            if (Global.IsDeviceWindow)
            {
                UploadConfigOption.IsEnabled = true;
            }
            else
            {
                UploadConfigOption.IsEnabled = false;
            }
        }

        /// <summary>
        /// Runs from the dialog's FileOk event, before the dialog closes. Reads as many bytes as
        /// the marshalled size of ConfigContainer.workCopy; a shorter file leaves the rest of the
        /// buffer zero. The buffer is then handed to the device view model to upload.
        /// </summary>
        void SelectFile(object sender, CancelEventArgs e)
        {
            FileStream fileStream = File.OpenRead(((OpenFileDialog)sender).FileName);
            int Size = Marshal.SizeOf(ConfigContainer.workCopy);
            byte[] Buff = new byte[Size];
            fileStream.Read(Buff, 0, Size);
            Global.deviceVM.StartUploadConfig(Buff);

        }

        /// <summary>
        /// Opens in the Configs folder next to the executable; the upload itself is done in
        /// SelectFile.
        /// </summary>
        private void UploadConfigOption_Click(object sender, RoutedEventArgs e)
        {
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configs");
            OpenFileDialog fileDialog = new OpenFileDialog
            {
                InitialDirectory = path
            };
            fileDialog.FileOk += new CancelEventHandler(SelectFile);
            fileDialog.ShowDialog();
        }
        #endregion


        /// <summary>
        /// DO3 is shown only for Melissa 2.0, the only type whose outputs include a third lamp;
        /// HideDeviceView hides everything, DO3 included.
        /// </summary>
        public void ShowDeviceView()
        {
            SyncButton.Visibility = Visibility.Visible;

            TimeStr.Visibility = Visibility.Visible;
            DeviceHeaderText.Visibility = Visibility.Visible;
            Discrete_InOut.Visibility = Visibility.Visible;
            if (Global.MelissaConnection == MelissaType.Melissa2_0)
            {
                DO3.Visibility = Visibility.Visible;
            }

        }

        public void HideDeviceView()
        {
            SyncButton.Visibility = Visibility.Hidden;
            TimeStr.Visibility = Visibility.Hidden;
            DeviceHeaderText.Visibility = Visibility.Hidden;
            Discrete_InOut.Visibility = Visibility.Hidden;
            DO3.Visibility = Visibility.Hidden;
        }

        #region User Guide

        private void ShowUserGuide(object sender, RoutedEventArgs e)
        {
            Global.deviceVM.ShowUserGuide();
        }
        #endregion

        /// <summary>
        /// The view for the connected type is created on demand before its time sync is called;
        /// other connection types do nothing.
        /// </summary>
        private void SyncBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Global.MelissaConnection == MelissaType.Melissa)
            {
                Global.EnsureDeviceViewCreated();

                Global.deviceView.TimeSync_Button_Click();
            }
            else if (Global.MelissaConnection == MelissaType.Melissa2_0)
            {
                Global.EnsureDeviceView2Created();

                Global.deviceView2_0.TimeSync_Button_Click();
            }
        }

        #region Работа с тултипами на светодиодах.
        /// <summary>
        /// An open tooltip is left alone so its text does not change under the user. Otherwise it
        /// is made visible again and its StackPanel content is emptied, ready for AddTooltipText.
        /// </summary>
        private void ClearTooltip(ToolTip toolTip)
        {
            if (toolTip.IsOpen)
            {
                return;
            }

            toolTip.Visibility = Visibility.Visible;
            (toolTip.Content as StackPanel).Children.Clear();

        }
        /// <summary>
        /// Only the DI, DO1 and DO2 tooltips are cleared; the setters below append lines, so this
        /// must be called first or old lines remain.
        /// </summary>
        public void ClearTooltips()
        {
            ClearTooltip((ToolTip)DI_Diod.ToolTip);
            ClearTooltip((ToolTip)DO1_Diod.ToolTip);
            ClearTooltip((ToolTip)DO2_Diod.ToolTip);
        }

        public void SetToolTipDo()
        {

        }

        /// <summary>
        /// Like ClearTooltip, an open tooltip is skipped; the line is added as a new TextBlock in
        /// the tooltip's StackPanel.
        /// </summary>
        private void AddTooltipText(ToolTip toolTip, string str)
        {
            if (toolTip.IsOpen)
            {
                return;
            }

            StackPanel content = (StackPanel)toolTip.Content;
            TextBlock text = new TextBlock();
            text.Text = str;
            content.Children.Add(text);
        }

        /// <summary>
        /// A zero value hides the tooltip; any other value appends the reset line in the current
        /// language.
        /// </summary>
        public void SetToolTipDi(int isAcive)
        {
            ToolTip toolTip = (ToolTip)DI_Diod.ToolTip;
            if (isAcive == 0)
            {
                toolTip.Visibility = Visibility.Hidden;
            }
            else
            {
                string tooltipStr = App.Language == "RU" ?
                    "Съем сигнализации" :
                    "Reset signalization";
                AddTooltipText(toolTip, tooltipStr);
                toolTip.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds up to three lines: warning sensors, lost-connection sensors and group names.
        /// Sensor ids are shown one-based, and the trailing ", " is cut off, so ids [0, 2] give
        /// "...: 1, 3". An empty list adds no line; if all three are empty the tooltip is hidden.
        /// </summary>
        public void SetTooltipDO1(List<int> warningSensorsIds, List<int> lostConnIds, List<int> relativeOverheatIds)
        {
            ToolTip toolTip = (ToolTip)DO1_Diod.ToolTip;
            string relativeOverheatGroupsStr = App.Language == "RU" ?
                "Диф. тепловая защита групп: " : "Relative overheat groups: ";
            string warningOverheatConnectedIdsStr = App.Language == "RU" ?
                "Перегрев предупреждение датчиков: " : "Warning overheat sensors: ";
            string lostConnStr = App.Language == "RU" ?
                "Потеря связи с датчиками: " : "Lost connection sensors: ";

            bool hasData = false;

            if (warningSensorsIds.Count != 0)
            {
                for (int i = 0; i < warningSensorsIds.Count; i++)
                {
                    warningOverheatConnectedIdsStr += (warningSensorsIds[i] + 1).ToString() + ", ";
                }
                warningOverheatConnectedIdsStr = warningOverheatConnectedIdsStr.Remove(warningOverheatConnectedIdsStr.Length - 2, 2);
                hasData = true;

                AddTooltipText(toolTip, warningOverheatConnectedIdsStr);
            }
            if (lostConnIds.Count != 0)
            {
                for (int i = 0; i < lostConnIds.Count; i++)
                {
                    lostConnStr += (lostConnIds[i] + 1).ToString() + ", ";
                }
                lostConnStr = lostConnStr.Remove(lostConnStr.Length - 2, 2);
                hasData = true;
                AddTooltipText(toolTip, lostConnStr);

            }
            if (relativeOverheatIds.Count != 0)
            {
                for (int i = 0; i < relativeOverheatIds.Count; i++)
                {
                    // Each entry is a group mask looked up in the device view model; an unknown
                    // mask adds an empty name, leaving an empty entry between the commas.
                    int mask = relativeOverheatIds[i];
                    SensorsGroup group = Global.deviceVM.GetGroup(mask);

                    string str = "";
                    if (group != null)
                    {
                        str = group.GroupName;
                    }

                    relativeOverheatGroupsStr += str + ", ";
                }
                relativeOverheatGroupsStr = relativeOverheatGroupsStr.Remove(relativeOverheatGroupsStr.Length - 2, 2);
                hasData = true;

                AddTooltipText(toolTip, relativeOverheatGroupsStr);
                hasData = true;

            }

            if (!hasData)
            {
                toolTip.Visibility = Visibility.Hidden;
            }
            else
            {
                toolTip.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Same pattern as SetTooltipDO1 for emergency overheat sensors: one-based ids joined by
        /// commas, tooltip hidden when the list is empty.
        /// </summary>
        public void SetTooltipDO2(List<int> emrgencySensorsIds)
        {
            ToolTip toolTip = (ToolTip)DO2_Diod.ToolTip;
            string emrgencySensorsStr = App.Language == "RU" ?
                "Перегрев авария датчиков: " : "Emergency overheat sensors: ";

            bool hasData = false;

            if (emrgencySensorsIds.Count != 0)
            {
                for (int i = 0; i < emrgencySensorsIds.Count; i++)
                {
                    emrgencySensorsStr += (emrgencySensorsIds[i] + 1).ToString() + ", ";
                }
                emrgencySensorsStr = emrgencySensorsStr.Remove(emrgencySensorsStr.Length - 2, 2);
                hasData = true;

                AddTooltipText(toolTip, emrgencySensorsStr);
            }
            if (!hasData)
            {
                toolTip.Visibility = Visibility.Hidden;
            }
            else
            {
                toolTip.Visibility = Visibility.Visible;
            }
        }
        #endregion

        private void GoToWeb_MT(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("http://vendor.example/") { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Search starts here rather than in the constructor so the window is already loaded;
        /// emulation mode uses its own search. MaxHeight is capped at the primary screen's
        /// maximized height so a maximized window fits that screen. The banner comes last, and its
        /// modal dialog blocks until closed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!Global.IsEmulation)
            {
                Global.deviceSearchView.StartDeviceSearch();
            }
            else
            {
                Global.deviceSearchView.StartDeviceSearch_Emul();
            }
            this.MaxHeight = System.Windows.SystemParameters.MaximizedPrimaryScreenHeight;

            ShowStartupBanner();
        }

        /// <summary>
        /// Chooses at most one banner. When both are allowed they alternate through the stored
        /// BannerLastShown key: after "mobile" the ad is shown, otherwise the mobile one. When only
        /// one is allowed that one is shown; when neither is, nothing is shown. The key is written
        /// after the dialog closes.
        /// </summary>
        private void ShowStartupBanner()
        {
            bool adShouldShow = !Global.deviceVM.GetDebugKey("AdBannerNeverShow");

            bool mobileShouldShow = MobileAppBanner.ShouldShow();
            string bannerLastShown = Global.deviceVM.GetDebugKeyString("BannerLastShown");

            bool actualShouldShow;

            // Both banners are active
            if (mobileShouldShow && adShouldShow)
            {
                actualShouldShow = bannerLastShown != "mobile";
            }
            // Only mobile banner is active
            else if (mobileShouldShow)
            {
                actualShouldShow = true;
            }
            // Only ad banner is active
            else if (adShouldShow)
            {
                actualShouldShow = false;
            }
            else
            {
                return;
            }

            if (actualShouldShow)
            {
                new MobileAppBanner { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
                Global.deviceVM.SetDebugKeyString("mobile", "BannerLastShown");
            }
            else
            {
                adBanner = new AdBanner();
                adBanner.Owner = this;
                adBanner.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                adBanner.ShowDialog();

                Global.deviceVM.SetDebugKeyString("ad", "BannerLastShown");
            }
        }

        /// <summary>
        /// Stops the polling threads of both event view models so they do not keep running after
        /// the window goes.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Global.eventsVM_2.StopThreadPoll();
            Global.eventsVM.StopThreadPoll();
        }

        /// <summary>
        /// Only Melissa 2.0 has a signalization window; for other types the click does nothing.
        /// </summary>
        private void OpenSignalization_Click(object sender, MouseButtonEventArgs e)
        {
            if (Global.MelissaConnection == MelissaType.Melissa2_0)
            {
                Global.deviceVM_2.ShowSignalizationWindow();
            }
        }

        private void OpenReestSite_Click(object sender, MouseButtonEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://reestr.digital.gov.ru/reestr/2840252/") { UseShellExecute = true });
        }

        /// <summary>
        /// The hand cursor tells the user the output lamps can be clicked, which only has an effect
        /// on Melissa 2.0.
        /// </summary>
        private void DO1Stack_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Global.MelissaConnection == MelissaType.Melissa2_0)
            {
                DO1Stack.Cursor = Cursors.Hand;
                DO2Stack.Cursor = Cursors.Hand;
            }
            else
            {
                DO1Stack.Cursor = Cursors.Arrow;
                DO2Stack.Cursor = Cursors.Arrow;
            }
        }
    }
}
