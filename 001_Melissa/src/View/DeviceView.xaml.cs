/*
 * Code-behind for a WPF page that shows one connected device. It covers a side navigation bar with
 * slide-out panels, a grid of sensor-group controls that can be dragged and auto-arranged, a panel
 * of unbound sensors, event filters, range-checked settings fields, config file import and export,
 * zooming of the group area, and base or sensor test runs. The constructor builds parallel lists
 * indexed by navigation slot. Init binds the page to the global view models and must run before
 * StartDeviceView, because EnableAllButtons reads imagesSources by slot. StartDeviceView opens a
 * session and routes Modbus task completions through CompleteTaskHandler; StopDeviceView
 * unsubscribes and clears it. Shared state lives in Global, and pressedBtnIndex records which slot
 * is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading;

using System.Windows.Input;
using System.Runtime.CompilerServices;

using Microsoft.Win32;
using System.Windows.Documents;
using Melissa.Model;
using Melissa.Helpers;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Windows.Controls.Primitives;
using Melissa.ViewModel;

using Melissa.Controls;


namespace Melissa.View
{
    public partial class DeviceView : Page
    {
        /// <summary>
        /// Slot of the open navigation panel, or -1 when none is open. It is compared with the
        /// clicked button's Tag in ClickPanelBtn, where 0 means the event journal, 2 sensor
        /// editing, 4 the archive measure panel and 5 the Fkik panel.
        /// </summary>
        public int pressedBtnIndex = -1;

        /// <summary>
        /// Parallel per-slot lists filled in the constructor. Entry i of each list is used together
        /// for slot i by ShowPanel, HideAllPanels, EnableAllButtons and DisableButtons_ExceptOne,
        /// so adding a slot means appending to every list in the same position.
        /// </summary>
        private List<Button> navPanelBtnList, navPanelBtnPressed_List;
        private List<Border> navBordersList;
        /// <summary>
        /// Width in pixels given to side column 1 of DeviceView_tag when a slot opens. Slot 2 has 0
        /// because ClickPanelBtn sets that column to 0 for sensor editing and never reads this
        /// entry.
        /// </summary>
        private List<float> navPanelWidthList;
        /// <summary>
        /// Pairs a larger and a smaller margin for one navigation icon; one pair per entry of
        /// iconsMarginsList.
        /// </summary>
        public struct ThiknessContainer
        {
            public Thickness big;
            public Thickness small;


            public ThiknessContainer(Thickness big_, Thickness small_)
            {
                big = big_;
                small = small_;
            }
        }

        private List<ThiknessContainer> iconsMarginsList;
        private List<string> imagesSources;


        /// <summary>
        /// Info panel text boxes switched by SetIsInfoEdited; the last entry gets a different top
        /// margin from the others.
        /// </summary>
        private List<TextBox> infoTextBoxList;



        private bool wasInited;

        /// <summary>
        /// Height of row 0 of DeviceGroupsGrid while sensor editing is on; ShowEditSensorsMode uses
        /// 20 otherwise.
        /// </summary>
        private const int ADD_GROUPS_PANEL_HEIGHT = 45;

        /// <summary>
        /// Row 2 heights used by AdjustNotBindedPanel: 170 normally, 190 when the unbound-sensor
        /// panel shows a horizontal scroll bar, and 0 outside edit mode. The loupe top margin drops
        /// from 20 to 0 in the scroll-bar case.
        /// </summary>
        private const int NOT_BINDED_SENSORS_PANEL_HEIGHT = 170;
        private const int NOT_BINDED_SENSORS_PANEL_HEIGHT_WITH_SCROLL = 190;
        private const int LOUPE_TO_MARGIN_WITH_SCROLL = 0;
        private const int LOUPE_TO_MARGIN = 20;
        private const int NOT_BINDED_SENSORS_PANEL_HEIGH_DISABLED = 0;


        /// <summary>
        /// True while the info text boxes are editable; InfoButton_Click toggles it, and every
        /// navigation click resets it to false.
        /// </summary>
        private bool isInfoEdited;


        /// <summary>
        /// Spacing used by ViewGroups auto layout: 30 px before each group horizontally and 30 px
        /// between rows.
        /// </summary>
        private const int MARGIN_LEFT_SENS_GROUP = 30;
        private const int MARGIN_TOP_SENS_GROUP = 30;

        /// <summary>
        /// Duration in seconds of the nav button grow and shrink animations.
        /// </summary>
        private const float BTN_ANIM_SPEED = 0.1f;

        /// <summary>
        /// Recreated on each StartDeviceView and used by GroupsGrid_Drop to position a dropped
        /// group.
        /// </summary>
        private GroupsLogicGrid logicGrid;
        /// <summary>
        /// Auto-repeat timers for the Fkik plus and minus buttons. They tick every 100 ms while the
        /// mouse is held and are stopped together in Button_MouseUp.
        /// </summary>
        private DispatcherTimer incrementTimer;
        private DispatcherTimer decrementTimer;

        /// <summary>
        /// Snapshot of the Fkik settings taken when the Fkik panel opens. Closing the panel
        /// compares it with the live settings to detect edits and copies it back on rollback.
        /// </summary>
        public FkikSettings tempFkikSettings;

        private float testOffsetY;
        private float testOffsetX;

        /// <summary>
        /// When true, ViewGroups adds the group controls but leaves their margins untouched instead
        /// of auto-arranging them.
        /// </summary>
        private bool isGroupsSetupFromConfigFile;

        /// <summary>
        /// Sets up the slot lists and the repeat timers. The timer ticks call the same step methods
        /// as the press handlers, so holding a button repeats exactly one press per tick.
        /// </summary>
        public DeviceView()
        {
            InitializeComponent();
            this.DataContext = Global.deviceVM;
            navPanelBtnList = new List<Button>();
            navPanelBtnPressed_List = new List<Button>();
            navBordersList = new List<Border>();
            iconsMarginsList = new List<ThiknessContainer>();
            imagesSources = new List<string>();
            navPanelWidthList = new List<float>();
            infoTextBoxList = new List<TextBox>();

            navPanelBtnList.Add(MessagesBtn);
            navPanelBtnList.Add(SettingsBtn);
            navPanelBtnList.Add(SensorsEditBtn);
            navPanelBtnList.Add(InfoBtn);
            navPanelBtnList.Add(ArchiveMeasureBtn);
            navPanelBtnList.Add(FkikBtn);



            // Column widths per slot in pixels; for example, opening slot 3 sets the side column
            // to 370.
            navPanelWidthList.Add(390);
            navPanelWidthList.Add(420);
            navPanelWidthList.Add(00);
            navPanelWidthList.Add(370);
            navPanelWidthList.Add(1110); //ARCHIVE_MEASURE
            navPanelWidthList.Add(1110);//FKIK


            // Pressed-state twin buttons, shown in place of the normal button for the open slot.
            navPanelBtnPressed_List.Add(MessageBtn_Pressed);
            navPanelBtnPressed_List.Add(SettingsBtn_Pressed);
            navPanelBtnPressed_List.Add(SensorsEditBtn_Pressed);
            navPanelBtnPressed_List.Add(InfoBtn_Pressed);
            navPanelBtnPressed_List.Add(ArchiveMeasureBtn_Pressed);
            navPanelBtnPressed_List.Add(Fkik_Pressed);







            // Panels shown by ShowPanel, indexed by the same slot number as the buttons.
            navBordersList.Add(MessagesPanel);
            navBordersList.Add(SensorsEditPanel);
            navBordersList.Add(SettingsPanel);
            navBordersList.Add(InfoPanel);
            navBordersList.Add(ArchiveMeasurePanel);
            navBordersList.Add(FkikPanel);

            infoTextBoxList.Add(ObjectPlaceText);
            infoTextBoxList.Add(DeviceNameText);
            infoTextBoxList.Add(OrganizationNameText);
            infoTextBoxList.Add(CabinetNameText);
            infoTextBoxList.Add(CommentaryTextBox);

            // 100 ms gives about ten steps per second while a button is held.
            incrementTimer = new System.Windows.Threading.DispatcherTimer();
            incrementTimer.Interval = System.TimeSpan.FromMilliseconds(100);
            incrementTimer.Tick += (s, e) => ApplyFkikSettingsIncrement();


            decrementTimer = new System.Windows.Threading.DispatcherTimer();
            decrementTimer.Interval = System.TimeSpan.FromMilliseconds(100);
            decrementTimer.Tick += (s, e) => ApplyFkikSettingsDecrement();

        }

        /// <summary>
        /// Binds the event lists and filter combo boxes to the eventsVM collections and the info
        /// and connection grids to their models. Each call appends more entries to iconsMarginsList
        /// and imagesSources, and EnableAllButtons reads imagesSources only by slot index 0 to 5.
        /// </summary>
        public void Init()
        {
            this.DataContext = Global.deviceVM;
            EmergencySignList.ItemsSource = Global.eventsVM.emergency_FilteredList;
            WarningsSignList.ItemsSource = Global.eventsVM.warnings_FilteredList;
            FailureSignList.ItemsSource = Global.eventsVM.failure_FilteredList;

            EmergencyFilter.ItemsSource = Global.eventsVM.EmergencyEventsFilter;
            WarningFilter.ItemsSource = Global.eventsVM.WarningEventsFilter;
            FailureFilter.ItemsSource = Global.eventsVM.FailureEventsFilter;


            // Each filter combo box gets a FilterDataContext, which ComboBox_SelectionChanged and
            // ComboboxItemFiltersClick read for its previous selection and its hook flag.
            EmergencyFilter.DataContext = Global.eventsVM.emergencyFilterDataContext;
            WarningFilter.DataContext = Global.eventsVM.warningFilterDataContext;
            FailureFilter.DataContext = Global.eventsVM.failureFilterDataContext;


            InfoPanel.DataContext = Global.deviceVM.InfoModel;

            ConnectionGrid.DataContext = Global.deviceVM.rs485Model;


            // One margin pair per icon, each pair as big then small.
            iconsMarginsList.Add(new ThiknessContainer(new Thickness(10, 15, 10, 11), new Thickness(10, 15, 10, 11)));
            iconsMarginsList.Add(new ThiknessContainer(new Thickness(5, 5, 5, 5), new Thickness(5, 5, 5, 5)));
            iconsMarginsList.Add(new ThiknessContainer(new Thickness(7, 7, 7, 7), new Thickness(7, 7, 7, 7)));
            iconsMarginsList.Add(new ThiknessContainer(new Thickness(10, 15, 10, 5), new Thickness(10, 15, 10, 5)));
            iconsMarginsList.Add(new ThiknessContainer(new Thickness(20, 5, 5, 5), new Thickness(15, 5, 5, 5)));


            // Order follows navPanelBtnList, so entry i is the normal icon of button i.
            imagesSources.Add("/Resources/Images/group323.svg");
            imagesSources.Add("/Resources/Images/group312.svg"); //SETTING
            imagesSources.Add("/Resources/Images/edit_big.svg");
            imagesSources.Add("/Resources/Images/info_big.svg");
            imagesSources.Add("/Resources/Images/archive_measure.svg"); //ARCHIVE_MEASURE
            imagesSources.Add("/Resources/Images/setting.svg"); //SETTING FKIK
        }




        /// <summary>
        /// Starts a device session. It shows the device view and footer, leaves edit mode, resets
        /// the nav bar unless Fkik mode is active, and builds the group and unbound-sensor views
        /// from deviceVM. With a real device it then opens Modbus, subscribes to task completions,
        /// starts the polling thread and shows a progress dialog until the config download
        /// completes in CompleteConfigDownload. In emulation it returns before the Fkik check, so
        /// IsCanLogOut is not set here.
        /// </summary>
        public void StartDeviceView()
        {

            Global.mainWindowView.ShowDeviceView();
            // Footer reads "№ " followed by the serial number, " | " and the device name.
            Global.mainWindowView.SetDeviceFotterText("№ " + Global.MelissaData.SerialNumber.ToString() + " | " + Global.MelissaData.NameStr);
            Global.mainWindowView.ShowDeviceFooterText();

            ShowEditSensorsMode(false);

            // If Fkik mode is already active, the open Fkik panel and its pressed button are left
            // as they are.
            if (!Global.deviceVM.IsFKIKEnabled)
            {
                HideAllPanels();
                EnableAllButtons();
            }


            TestConfigBlock.Visibility = Visibility.Visible;
            // No slot is open at session start; the authorization countdown restarts from 0.
            pressedBtnIndex = -1;
            Global.deviceVM.AuthorizationTimer = 0;

            Global.eventsVM.InitFiltersRes();

            // A fresh layout helper per session, so drop positions from a previous device are not
            // carried over.
            logicGrid = new GroupsLogicGrid();
            // ViewGroups appends controls to GroupsGrid without clearing it; StopDeviceView and
            // ImportConfigButton_Click do the clearing.
            ViewGroups(Global.deviceVM.ListOfGroups);
            ViewNotBindedSensors(Global.deviceVM.AllSensorsList);
            Global.deviceVM.LoadViewConfig_FromFile();

            if (!Global.IsEmulation)
            {
                Global.deviceVM.InitModbus();
                // CompleteTaskEvent is static, so this subscription outlives the page unless
                // StopDeviceView removes it; each start and stop pair keeps the count at one.
                ModbusMelissa.CompleteTaskEvent += CompleteTaskHandler;

                Global.deviceVM.StartMainModbusThread();

                // The dialog is given CloseProgressDialog as its close callback;
                // CompleteConfigDownload also closes the modal dialog when the download finishes.
                Global.mainWindow_VM.ShowProgressBarDialog("m_DownloadingConfig", Global.deviceVM.modbusMelissa.CloseProgressDialog);

            }



            // Static event subscription, removed again in StopDeviceView.
            SensorsGroupControl.DropDownSensorEvent += DropSensor;
            if (Global.IsEmulation) return;

            // If the device reports Fkik mode, the Fkik panel is opened through the normal click
            // path. pressedBtnIndex is -1 here, so ClickPanelBtn takes its opening branch,
            // snapshots the settings and calls RebootWithFKIK.
            if (Global.deviceVM.modbusMelissa.CheckIsFKIKEnabled())
            {
                Global.deviceVM.IsFKIKEnabled = true;
                ClickPanelBtn(FkikBtn, null);
            }

            // Lets CancelTestAndExit finish its wait loop.
            Global.deviceVM.IsCanLogOut = true;
        }






        /// <summary>
        /// Ends a session in roughly the reverse order of StartDeviceView. The static event
        /// handlers are removed first so no Modbus completion reaches the page during teardown;
        /// then events are cleared, event polling stops, the view and footer are hidden, the signal
        /// pin is reset, all group controls are removed, and Modbus is closed before the device
        /// model is cleared. It is called by Logout and by CompleteUploadConfig, which restarts the
        /// session.
        /// </summary>
        public void StopDeviceView()
        {
            // Removing a delegate that is not in the invocation list has no effect on a C# event,
            // so this line never fails.
            ModbusMelissa.CompleteDownloadConfig -= CompleteConfigDownload;

            ModbusMelissa.CompleteTaskEvent -= CompleteTaskHandler;

            SensorsGroupControl.DropDownSensorEvent -= DropSensor;

            Global.eventsVM.ClearEvents();

            Global.eventsVM.isArchiveMeasureDownloaded = false;
            Global.eventsVM.StopThreadPoll();
            Global.mainWindowView.HideDeviceView();
            Global.mainWindowView.HideDeviceFooterText();

            SetNoneSignalization();

            GroupsGrid.Children.Clear();

            Global.deviceVM.CloseModbus();
            Global.deviceVM.Clear();

        }

        /// <summary>
        /// Routes a finished Modbus task to its completion method by ModbusMelissa.CompletedTask;
        /// other task values are ignored. Each completion method rechecks the task itself, so it
        /// can also be called directly.
        /// </summary>
        public void CompleteTaskHandler()
        {
            switch (ModbusMelissa.CompletedTask)
            {
                case ModbusTask.DOWNLOAD_CONFIG: CompleteConfigDownload(); break;
                case ModbusTask.DOWNLOAD_LOG: CompleteLogDownload(); break;
                case ModbusTask.DOWNLOAD_ARCHIVE_MEASURE: CompleteArchiveMeasureDownload(); break;
                case ModbusTask.UPLOAD_CONFIG: CompleteUploadConfig(); break;
            }

        }

        /// <summary>
        /// On a download result code of 0 it loads the model from the version 2 container if that
        /// header says 2, otherwise from the version 1 container if that header says 1. It then
        /// enables every nav button and rebuilds the group view and its saved layout. Any other
        /// code replaces the progress dialog with an error dialog. If neither header matches, the
        /// model is not reloaded but the buttons are still enabled.
        /// </summary>
        public void CompleteConfigDownload()
        {
            if (ModbusMelissa.CompletedTask != ModbusTask.DOWNLOAD_CONFIG)
            {
                return;
            }
            // A code of 0 means success; every other value is handled as a failure.
            if (ModbusMelissa.CompletedTaskCode == 0)
            {
                Global.mainWindow_VM.CloseModalDialog();
                if (ConfigContainer.original.header.version == 2)
                {
                    Global.deviceVM.InitModelFromConfig(ConfigContainer.original);
                }
                else if (ConfigContainerVer1.original.header.version == 1)
                {
                    Global.deviceVM.InitModelFromConfigVer1(ConfigContainerVer1.original);

                }
                for (int i = 0; i < navPanelBtnList.Count; i++)
                {
                    navPanelBtnList[i].IsEnabled = true;
                }


                ViewGroups(Global.deviceVM.ListOfGroups);
                Global.deviceVM.LoadViewConfig_FromFile();

            }
            else
            {
                Global.mainWindow_VM.CloseModalDialog();
                Global.mainWindow_VM.ShowModalDialog("m_DownloadingConfigError");
            }

        }

        /// <summary>
        /// The progress dialog closes whatever the result; the events-downloaded flag is set only
        /// for code 0.
        /// </summary>
        public void CompleteLogDownload()
        {
            if (ModbusMelissa.CompletedTask != ModbusTask.DOWNLOAD_LOG)
            {
                return;
            }
            Global.mainWindow_VM.CloseModalDialog();
            if (ModbusMelissa.CompletedTaskCode == 0)
            {
                Global.eventsVM.isEventsDownloaded = true;
            }



        }

        /// <summary>
        /// Success marks the archive as present, which CheckIsArchiveMeasureDownloaded and
        /// ExportPlotToCsv test, and restarts sensor polling.
        /// </summary>
        public void CompleteArchiveMeasureDownload()
        {
            if (ModbusMelissa.CompletedTask != ModbusTask.DOWNLOAD_ARCHIVE_MEASURE)
            {
                return;
            }
            Global.mainWindow_VM.CloseModalDialog();
            if (ModbusMelissa.CompletedTaskCode == 0)
            {
                Global.eventsVM.isArchiveMeasureDownloaded = true;
                Global.deviceVM.StartSensorsPolling();
            }

        }

        /// <summary>
        /// After a successful upload it saves the config to file, and saves the view layout only
        /// when at least one group exists. It then rebuilds the connection data and restarts the
        /// whole session, so the device config is downloaded again from scratch. A failure closes
        /// the progress dialog and shows the upload error instead.
        /// </summary>
        public void CompleteUploadConfig()
        {
            if (ModbusMelissa.CompletedTask != ModbusTask.UPLOAD_CONFIG)
            {
                return;
            }
            if (ModbusMelissa.CompletedTaskCode == 0)
            {
                Global.deviceVM.SaveConfigToFile();
                if (Global.deviceVM.ListOfGroups.GroupList.Count > 0)
                    Global.deviceVM.SaveViewConfig_ToFile();


                Global.deviceVM.InitMelissaConnData();
                Global.deviceVM.CloseModbus();
                StopDeviceView();
                // The stored device name is refreshed from the info model before StartDeviceView
                // writes it into the footer.
                Global.MelissaData.NameStr = Global.deviceVM.InfoModel.DeviceName;
                // Blocks the calling thread for 400 ms between closing and reopening the session.
                Thread.Sleep(400);
                StartDeviceView();
            }

            else
            {
                Global.mainWindow_VM.CloseModalDialog();
                Global.mainWindow_VM.ShowModalDialog("m_UploadConfig_Error");
            }
        }

        /// <summary>
        /// Seconds per Poll iteration; the same value is passed to CheckAuthTimer, so the
        /// authorization timer advances by the time actually waited.
        /// </summary>
        private int deltaTime = 1;


        /// <summary>
        /// Guards against a second Poll loop starting. Logout sets it to false, and the running
        /// loop then exits after its current delay.
        /// </summary>
        private bool isPollInited = false;

        /// <summary>
        /// Once per second, sets every sensor of every group to a random temperature and advances
        /// the authorization timer. rand.Next(200, 1000) returns 200 to 999, so temperatures range
        /// from 20.0 to 99.9. As async void, exceptions in the loop are not returned to the caller.
        /// </summary>
        public async void Poll()
        {
            if (isPollInited) return;
            isPollInited = true;
            Random rand = new Random();
            while (isPollInited)
            {
                for (int i = 0; i < Global.deviceVM.GroupsCount; i++)
                {
                    for (int j = 0; j < Global.deviceVM.GetGroup(i).SensorsCount; j++)
                    {
                        float temperature = rand.Next(200, 1000) / 10f;
                        Global.deviceVM.ListOfGroups.GetGroup(i).SensorsList[j].Temperature = temperature;
                    }
                }
                await Task.Delay(TimeSpan.FromMilliseconds(deltaTime * 1000));
                Global.deviceVM.CheckAuthTimer(deltaTime);
            }
        }

        /// <summary>
        /// Shows only the panel of the given slot. The others become Hidden rather than Collapsed,
        /// so they keep their layout space.
        /// </summary>
        private void ShowPanel(int clickedBtnIndex)
        {
            for (int i = 0; i < navPanelBtnList.Count; i++)
            {
                bool val = i == clickedBtnIndex;

                navBordersList[i].Visibility = val ? Visibility.Visible : Visibility.Hidden;
            }

        }

        /// <summary>
        /// Collapses side column 1 to zero width and hides every panel and every pressed-state
        /// button, leaving the nav bar with no slot marked.
        /// </summary>
        public void HideAllPanels()
        {
            DeviceView_tag.ColumnDefinitions[1].Width = new GridLength(0);

            for (int i = 0; i < navPanelBtnList.Count; i++)
            {
                navBordersList[i].Visibility = Visibility.Hidden;
                navPanelBtnPressed_List[i].Visibility = Visibility.Hidden;
            }


        }

        /// <summary>
        /// Returns every nav button to its resting state: enabled, visible, with the NavPanelBtn
        /// style and its own icon, its pressed twin hidden, and animated to 53 px in width and
        /// height over BTN_ANIM_SPEED seconds. ClickPanelBtn calls this before marking a new slot,
        /// so no earlier pressed look survives.
        /// </summary>
        public void EnableAllButtons()
        {



            for (int i = 0; i < navPanelBtnList.Count; i++)
            {

                navPanelBtnList[i].IsEnabled = true;
                navPanelBtnList[i].Visibility = Visibility.Visible;

                // Application.FindResource throws when the key is missing, so the NavPanelBtn
                // style must exist in the application resources.
                Style buttonStyle = System.Windows.Application.Current.FindResource("NavPanelBtn") as Style;
                navPanelBtnList[i].Style = buttonStyle;

                navPanelBtnPressed_List[i].Visibility = Visibility.Hidden;

                var btnAnimation_X = new DoubleAnimation();
                // Starting from ActualWidth lets the size change continue from whatever size an
                // earlier animation left.
                btnAnimation_X.From = navPanelBtnList[i].ActualWidth;
                btnAnimation_X.To = 53;
                btnAnimation_X.Duration = TimeSpan.FromSeconds(BTN_ANIM_SPEED);
                navPanelBtnList[i].BeginAnimation(FrameworkElement.WidthProperty, btnAnimation_X);


                var btnAnimation_Y = new DoubleAnimation();
                btnAnimation_Y.From = navPanelBtnList[i].ActualWidth;
                btnAnimation_Y.To = 53;
                btnAnimation_Y.Duration = TimeSpan.FromSeconds(BTN_ANIM_SPEED);
                navPanelBtnList[i].BeginAnimation(FrameworkElement.HeightProperty, btnAnimation_Y);




                (navPanelBtnList[i].Content as SharpVectors.Converters.SvgViewbox).Source = new Uri("pack://application:,,," + imagesSources[i]);
            }
        }

        /// <summary>
        /// Marks one slot as pressed by hiding its button and showing its pressed twin. Every other
        /// button shrinks to 43 px, but its IsEnabled value is not changed here.
        /// </summary>
        private void DisableButtons_ExceptOne(int exceptedBtn)
        {


            for (int i = 0; i < navPanelBtnList.Count; i++)
            {
                if (exceptedBtn == i)
                {
                    navPanelBtnPressed_List[i].Visibility = Visibility.Visible;
                    navPanelBtnList[i].Visibility = Visibility.Hidden;
                }
                else
                {
                    var btnAnimation_X = new DoubleAnimation();
                    btnAnimation_X.From = navPanelBtnList[i].ActualWidth;
                    btnAnimation_X.To = 43;
                    btnAnimation_X.Duration = TimeSpan.FromSeconds(BTN_ANIM_SPEED);
                    navPanelBtnList[i].BeginAnimation(FrameworkElement.WidthProperty, btnAnimation_X);


                    var btnAnimation_Y = new DoubleAnimation();
                    btnAnimation_Y.From = navPanelBtnList[i].ActualWidth;
                    btnAnimation_Y.To = 43;
                    btnAnimation_Y.Duration = TimeSpan.FromSeconds(BTN_ANIM_SPEED);
                    navPanelBtnList[i].BeginAnimation(FrameworkElement.HeightProperty, btnAnimation_Y);
                }
            }
        }



        private void TestChangeTemperature(object sender, RoutedEventArgs e)
        {
        }


        private void DropSensor()
        {
        }

        /// <summary>
        /// The nav bar click handler, also called in code with FkikBtn. The button's Tag is parsed
        /// as the slot number. Clicking the open slot closes it, running the slot's exit logic
        /// first; clicking any other slot opens it, after closing an open Fkik panel. For example,
        /// with slot 2 open a click on slot 2 turns edit mode off and resets the bar, while a click
        /// on slot 3 resets the buttons, shows panel 3 and widens the side column to 370.
        /// </summary>
        private void ClickPanelBtn(object sender, RoutedEventArgs e)
        {
            Button pressedButton = sender as Button;
            int clickedBtnIndex = Convert.ToInt32(pressedButton.Tag);
            // Any navigation click ends editing of the info fields.
            SetIsInfoEdited(false);


            if (pressedBtnIndex == clickedBtnIndex)
            {
                // Leaving slot 2 turns sensor editing off in both the view model and the view.
                if (pressedBtnIndex == 2)
                {
                    Global.deviceVM.SetEditMode(false);
                    ShowEditSensorsMode(false);
                }
                if (pressedBtnIndex == 0)
                {
                    Global.eventsVM.isEventsJournalsShown = false;
                }

                if (pressedBtnIndex == 5)
                {

                    // Closing Fkik with edited settings needs access level 3; at any other level
                    // the service password dialog opens and the panel stays open. At level 3 a
                    // yes/no dialog decides: Close keeps the panel; Confirm writes the config,
                    // adopts the live settings as the new snapshot and reboots without Fkik after
                    // 3 s; NotConfirm copies the snapshot back and reboots at once. Without edits,
                    // the device reboots without Fkik right away.
                    if (tempFkikSettings.CheckIsChanged(Global.deviceVM.FkikSettings))
                    {

                        if (Global.deviceVM.AccessLevel != 3)
                        {
                            Global.mainWindow_VM.ShowModalDialog("m_InputServicePassword");
                            return;
                        }

                        else
                        {
                            var writeRes = Melissa.ModalDiaglogs.YesNoModalDialog.ShowYesNoModalDialog();
                            if (writeRes == Melissa.ModalDiaglogs.WindowDialogResult.Close)
                            {
                                return;
                            }
                            else if (writeRes == Melissa.ModalDiaglogs.WindowDialogResult.Confirm)
                            {
                                WriteConfig_Click(null, null);
                                tempFkikSettings.CopySettingsFkik(Global.deviceVM.FkikSettings);
                                // The 3 s wait runs on a thread-pool thread, so the UI keeps
                                // working while the reboot is delayed.
                                Task.Factory.StartNew(() =>
                                {
                                    Thread.Sleep(3000);
                                    Global.deviceVM.modbusMelissa.RebootWithoutFkik();

                                });
                            }
                            else if (writeRes == Melissa.ModalDiaglogs.WindowDialogResult.NotConfirm)
                            {
                                Global.deviceVM.FkikSettings.CopySettingsFkik(tempFkikSettings);
                                Global.deviceVM.modbusMelissa.RebootWithoutFkik();
                            }




                        }

                    }
                    else
                    {
                        Global.deviceVM.modbusMelissa.RebootWithoutFkik();
                    }
                }


                // Shared close path: every nav button returns to rest, no slot is marked open, and
                // the test config block appears again.
                HideAllPanels();
                EnableAllButtons();
                pressedBtnIndex = -1;
                TestConfigBlock.Visibility = Visibility.Visible;


            }

            else
            {
                // If Fkik is open, it is closed first through the same handler. If that close was
                // refused because a password is needed or the dialog was closed, pressedBtnIndex
                // is still 5 and the switch to the new slot is abandoned.
                if (pressedBtnIndex == 5)
                {
                    ClickPanelBtn(FkikBtn, null);
                    if (pressedBtnIndex == 5) return;
                }
                pressedBtnIndex = clickedBtnIndex;
                // The test config block is hidden while any slot is open.
                TestConfigBlock.Visibility = Visibility.Collapsed;

                // Opening Fkik takes a snapshot of the current settings for later comparison. If
                // RebootWithFKIK reports failure, the slot is marked closed again and no panel is
                // shown.
                if (pressedBtnIndex == 5)
                {
                    tempFkikSettings = new FkikSettings();
                    tempFkikSettings.CopySettingsFkik(Global.deviceVM.FkikSettings);
                    if (!Global.deviceVM.RebootWithFKIK())
                    {
                        pressedBtnIndex = -1;
                        return;
                    }

                }

                // The order matters: EnableAllButtons resets every icon, ShowPanel and
                // DisableButtons_ExceptOne then mark the new slot, and the pressed icon is set
                // last. Running EnableAllButtons after the icon is set would restore the normal
                // icon.
                EnableAllButtons();

                ShowPanel(pressedBtnIndex);
                DisableButtons_ExceptOne(pressedBtnIndex);




                (pressedButton.Content as SharpVectors.Converters.SvgViewbox).Source = new Uri("pack://application:,,,/Resources/Images/contur1010.svg");




                // Slot 2 uses the group area itself for editing, so the side column stays at width
                // 0. Every other slot opens the column at its width from navPanelWidthList, for
                // example 1110 for slot 4.
                if (pressedBtnIndex == 2)
                {
                    DeviceView_tag.ColumnDefinitions[1].Width = new GridLength(0);
                    ShowEditSensorsMode(true);
                    Global.deviceVM.SetEditMode(true);
                }
                else
                {
                    DeviceView_tag.ColumnDefinitions[1].Width = new GridLength(navPanelWidthList[pressedBtnIndex]);
                    ShowEditSensorsMode(false);
                    Global.deviceVM.SetEditMode(false);


                }

                // Opening the journal on a real device requests the event log; CompleteLogDownload
                // handles the result.
                if (pressedBtnIndex == 0 && !Global.IsEmulation)
                {
                    Global.eventsVM.isEventsJournalsShown = true;
                    Global.deviceVM.GetEventsLog();
                }

                // Event polling stops before the archive request; CompleteArchiveMeasureDownload
                // restarts sensor polling when the download succeeds.
                if (pressedBtnIndex == 4 && !Global.IsEmulation)
                {
                    Global.eventsVM.StopThreadPoll();
                    Global.deviceVM.GetArchiveMeasure();
                }

            }



        }

        /// <summary>
        /// Creates the control for group groupIndex bound to its model, initializes it as a
        /// standard or user group, and appends it to GroupsGrid. The control is returned so the
        /// caller can set its position.
        /// </summary>
        private SensorsGroupControl addGroupControlToView(int groupIndex)
        {

            SensorsGroup sensorGroup = Global.deviceVM.GetGroup(groupIndex);

            SensorsGroupControl sensorGroupControl = new SensorsGroupControl();

            sensorGroupControl.DataContext = sensorGroup;

            if (!sensorGroup.IsUserGroup)
                sensorGroupControl.InitStandartGroupView(sensorGroup);

            else
                sensorGroupControl.InitUserGroupView(sensorGroup);
            GroupsGrid.Children.Add(sensorGroupControl);

            return sensorGroupControl;
        }

        /// <summary>
        /// Removes controls whose DataContext is this exact Sensor instance; matching is by
        /// reference, not by MAC address.
        /// </summary>
        public void DeleteSensorFromNotBindedList(Sensor sensor)
        {
            for (int i = 0; i < NotBindedSensorsView.Children.Count; i++)
            {
                Sensor temp = (Sensor)((SensorControl)NotBindedSensorsView.Children[i]).DataContext;
                if (temp == sensor)
                {
                    NotBindedSensorsView.Children.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Codes 0 to 3 add a standard group of (code + 1) * 2 sensors, so 0 gives 2, 1 gives 4, 2
        /// gives 6 and 3 gives 8. Any other code adds a user group of 1 sensor. It returns the
        /// control for the last group in the list, or null when the view model declines to add the
        /// group.
        /// </summary>
        SensorsGroupControl AddNewGroup(int code)
        {

            if (code >= 0 && code < 4)
            {



                if (Global.deviceVM.addSensorEditGroup(false, (code + 1) * 2))
                {
                    return addGroupControlToView(Global.deviceVM.ListOfGroups.Count - 1);

                }

                else return null;

            }
            else
            {
                if (Global.deviceVM.addSensorEditGroup(true, 1))
                {
                    return addGroupControlToView(Global.deviceVM.ListOfGroups.Count - 1);
                }

                else return null;
            }
        }

        /// <summary>
        /// Builds a drag preview control backed by a group that is not added to the view model.
        /// Code 4 gives a user group of one sensor; any other code gives 2 * (code + 1) standard
        /// sensors, for example 6 for code 2. For codes 0 to 4 this matches the group AddNewGroup
        /// creates.
        /// </summary>
        SensorsGroupControl addDragEffectGroup(int code)
        {

            SensorsGroupControl tempControl = new SensorsGroupControl();
            SensorsGroup tempGroup = new SensorsGroup();


            if (code == 4)
            {
                tempGroup.SensorsList.Add(new Sensor());
                tempGroup.IsUserGroup = true;
            }


            else
            {
                for (int i = 0; i < (code + 1); i++)
                {
                    tempGroup.SensorsList.Add(new Sensor());
                    tempGroup.SensorsList.Add(new Sensor());

                    tempGroup.IsUserGroup = false;
                }
            }

            tempControl.DataContext = tempGroup;
            if (!tempGroup.IsUserGroup)
                tempControl.InitStandartGroupView(tempGroup);
            else
                tempControl.InitUserGroupView(tempGroup);

            return tempControl;


        }




        /// <summary>
        /// The button's Tag is the group code. The new control keeps its default margin because
        /// nothing positions it here.
        /// </summary>
        private void AddGroupPanelBtn(object sender, RoutedEventArgs e)
        {
            Button addBtn = sender as Button;
            int code = Convert.ToInt32(addBtn.Tag);
            AddNewGroup(code);

        }

        /// <summary>
        /// Waits for any running test to stop before tearing the session down.
        /// </summary>
        private async void LogoutBtn(object sender, RoutedEventArgs e)
        {
            await CancelTestAndExit();
            Logout();
        }
        /// <summary>
        /// When a test is running, it resets both test button captions, cancels the shared token,
        /// then waits 1 s and afterwards polls IsCanLogOut once per second on a thread-pool thread.
        /// The wait has no timeout, so it completes only once IsCanLogOut becomes true.
        /// </summary>
        public async Task CancelTestAndExit()
        {
            if (Global.deviceVM.IsTestStarted)
            {
                SensorBtnTest.IsEnabled = true;
                SensorBtnTest.Content = "Датчики";
                BaseBtnTest.Content = "База";
                BaseBtnTest.IsEnabled = true;
                await Task.Run(async () =>
                {
                    _cancellationTokenSource?.Cancel();
                    await Task.Delay(1000);
                    while (!Global.deviceVM.IsCanLogOut)
                    {
                        await Task.Delay(1000);
                    }
                    return;
                });
            }
        }


        /// <summary>
        /// Resets the global session state, including emulation off, found devices cleared and both
        /// config header versions set to 0. It then stops the view and the Poll loop, navigates the
        /// main frame back to the device search page, restarts searching, stops the global timer
        /// and marks no connection.
        /// </summary>
        public void Logout()
        {
            Global.IsEmulation = false;
            Global.deviceSearchVM.FoundDevices.Clear();
            if (Global.deviceVM.ListArchiveMeasureSensors != null)
            {
                Global.deviceVM.ListArchiveMeasureSensors.Clear();
            }
            Global.deviceVM.IsBannerProtocolsShownInSession = false;
            ConfigContainer.original.header.version = 0;
            ConfigContainerVer1.original.header.version = 0;

            StopDeviceView();
            isPollInited = false;
            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
            Frame mainFrame = (Frame)mainWindow.FindName("MainViewArea");
            mainFrame.Navigate(Global.deviceSearchView);
            Global.deviceSearchView.Logout_StartSearch();
            Global.timer.Stop();
            Global.MelissaConnection = MelissaType.None;
        }

        /// <summary>
        /// Adds one control per group and, unless the layout comes from a config file, arranges
        /// them in rows of four. x grows by each group's width plus 30, and a new row starts below
        /// the previous ones by the tallest height seen so far plus 30; heightHelper is not reset
        /// per row. For example, with 200-wide and 150-tall groups, the lefts are 30, 260, 490 and
        /// 720, and the fifth group lands at (30, 210).
        /// </summary>
        public void ViewGroups(ListOfSensorsGroups listOfGroups)
        {
            int rowCounter = 0;
            int colCounter = 0;
            int widthCounter = 0;
            int heightCounter = 0;
            int heightHelper = 0;
            for (int i = 0; i < listOfGroups.Count; i++)
            {
                SensorsGroupControl temp = addGroupControlToView(i);


                if (!isGroupsSetupFromConfigFile)
                {

                    if (colCounter >= 4)
                    {
                        colCounter = 0;
                        widthCounter = 0;
                        heightCounter = heightCounter + heightHelper + MARGIN_TOP_SENS_GROUP;

                        rowCounter++;
                    }

                    temp.Margin = new Thickness(widthCounter + MARGIN_LEFT_SENS_GROUP, heightCounter + MARGIN_TOP_SENS_GROUP, 0, 0);

                    widthCounter = widthCounter + (int)temp.Width + MARGIN_LEFT_SENS_GROUP;

                    if ((int)temp.Height > heightHelper)
                        heightHelper = (int)temp.Height;

                    colCounter++;
                }


            }
        }


        /// <summary>
        /// Syncs the unbound-sensor panel with associateList in three passes. First it moves all
        /// pending deleted-from-config sensors into the panel. Then it adds a control for each
        /// unbound sensor it does not yet show, matched by MAC address, or updates the request
        /// count of the one it shows. Finally it removes controls whose MAC is no longer in
        /// associateList, except sensors marked as coming from the config. The label is shown only
        /// when the panel is not empty.
        /// </summary>
        public void ViewNotBindedSensors(List<Sensor> associateList)
        {
            // The "i--, i++" step leaves i at 0, so each iteration takes the first entry and
            // RemoveAt(0) drops it; the loop ends when the list is empty.
            for (int i = 0; i < Global.deviceVM.DeletetFromConfigSensors.Count; i--, i++)
            {
                SensorControl sensorControl = new SensorControl();
                sensorControl.DataContext = Global.deviceVM.DeletetFromConfigSensors[i];
                sensorControl.Index = Global.deviceVM.DeletetFromConfigSensors[i].Index.ToString();
                sensorControl.SetDeletedFromConfigStyle();
                sensorControl.Margin = new Thickness(10, 0, 0, 8);
                NotBindedSensorsView.Children.Add(sensorControl);
                Global.deviceVM.DeletetFromConfigSensors.RemoveAt(i);
            }

            for (int i = 0; i < associateList.Count; i++)
            {
                if (associateList[i].IsBindedToGroup == false)
                {
                    bool isExists = false;
                    for (int j = 0; j < NotBindedSensorsView.Children.Count; j++)
                    {
                        Sensor curSens = (Sensor)((SensorControl)NotBindedSensorsView.Children[j]).DataContext;
                        if (curSens.MacAddress == associateList[i].MacAddress)
                        {
                            // An already shown sensor keeps its control, and only its association
                            // request count is refreshed from the new list.
                            curSens.AssocReqCount = associateList[i].AssocReqCount;
                            isExists = true;

                        }
                    }
                    if (!isExists)
                    {
                        SensorControl sensorControl = new SensorControl();
                        sensorControl.DataContext = associateList[i];
                        sensorControl.Index = associateList[i].Index.ToString();
                        sensorControl.SetNotBindedStyle();
                        sensorControl.Margin = new Thickness(10, 0, 0, 10);

                        // New sensors are placed by their position in FirstReqSensorsList: not
                        // listed goes to the end, index 0 goes to the front, and any other index
                        // is clamped to the current count. For example, index 3 with 2 controls
                        // inserts at 2, the end.
                        int index = -1;
                        for (int k = 0; k < Global.deviceVM.FirstReqSensorsList.Count; k++)
                        {
                            if (Global.deviceVM.FirstReqSensorsList[k].MacAddress == associateList[i].MacAddress)
                            {
                                index = k;
                                break;
                            }
                        }
                        if (index == -1)
                        {
                            NotBindedSensorsView.Children.Add(sensorControl);
                        }
                        else if (index == 0)
                        {
                            NotBindedSensorsView.Children.Insert(0, sensorControl);
                        }
                        else
                        {
                            NotBindedSensorsView.Children.Insert(Math.Min(index, NotBindedSensorsView.Children.Count), sensorControl);
                        }

                    }

                }

            }
            // Indexes to remove are collected first so the panel is not modified while it is being
            // scanned.
            List<int> removingElements = new List<int>();

            //Удаление несовпадающих датчиков с данными из основного списка
            for (int i = 0; i < NotBindedSensorsView.Children.Count; i++)
            {
                bool isExists = false;
                for (int j = 0; j < associateList.Count; j++)
                {
                    if (((Sensor)((SensorControl)NotBindedSensorsView.Children[i]).DataContext).MacAddress == associateList[j].MacAddress)
                        isExists = true;
                }
                Sensor curSens = (Sensor)((SensorControl)NotBindedSensorsView.Children[i]).DataContext;
                if (!isExists && !curSens.isFromConfig)
                {
                    removingElements.Add(i);
                }
            }
            for (int i = 0; i < removingElements.Count; i++)
            {
                // The indexes are in ascending order, and each earlier removal shifts later ones
                // down by one, so i is subtracted: removing [1, 3] removes 1 and then 2.
                NotBindedSensorsView.Children.RemoveAt(removingElements[i] - i);
            }

            if (NotBindedSensorsView.Children.Count != 0)
            {
                AssocSensorsText.Visibility = Visibility.Visible;
            }
            else
            {
                AssocSensorsText.Visibility = Visibility.Hidden;
            }




        }

        /// <summary>
        /// Removes the control bound to this exact sensor and drops the sensor from the list that
        /// AddSensor_BtnClick checks for duplicates in that mode: AssociateReqSensorsList in
        /// emulation and ManualSensorsList otherwise.
        /// </summary>
        public void RemoveSensorControl_FromNotBindedList(Sensor sensor)
        {
            for (int i = 0; i < NotBindedSensorsView.Children.Count; i++)
            {
                Sensor currentSensor = (Sensor)((SensorControl)NotBindedSensorsView.Children[i]).DataContext;
                if (currentSensor == sensor)
                {
                    NotBindedSensorsView.Children.RemoveAt(i);
                    if (Global.IsEmulation)
                    {
                        Global.deviceVM.AssociateReqSensorsList.Remove(currentSensor);
                    }
                    else
                    {
                        Global.deviceVM.ManualSensorsList.Remove(currentSensor);
                    }
                }
            }
        }

        private void ChangeIconsMargin(bool isEditSensorsMode)
        {

        }




        /// <summary>
        /// Shows or hides the group-add panel, the unbound-sensor panel, the loupes and the import
        /// and export buttons. The global flag is set first because AdjustNotBindedPanel branches
        /// on it.
        /// </summary>
        private void ShowEditSensorsMode(bool isEditSensorsMode)
        {
            Global.isEditSensorsMode = isEditSensorsMode;
            if (isEditSensorsMode)
            {
                DeviceGroupsGrid.RowDefinitions[0].Height = new GridLength(ADD_GROUPS_PANEL_HEIGHT);
                AddGroupsPanel.Visibility = Visibility.Visible;
                NotBindedSensorsPanel.Visibility = Visibility.Visible;
                Loupe.Visibility = Visibility.Visible;
                DownloadLoupe.Visibility = Visibility.Visible;
                ExportImportButtons.Visibility = Visibility.Visible;
                AdjustNotBindedPanel();
            }
            else
            {
                AddGroupsPanel.Visibility = Visibility.Hidden;
                NotBindedSensorsPanel.Visibility = Visibility.Hidden;
                DeviceGroupsGrid.RowDefinitions[0].Height = new GridLength(20);
                Loupe.Visibility = Visibility.Hidden;
                DownloadLoupe.Visibility = Visibility.Hidden;
                ExportImportButtons.Visibility = Visibility.Collapsed;
                AdjustNotBindedPanel();

            }
        }

        /// <summary>
        /// Sizes row 2 for the unbound-sensor panel. In edit mode the height is 190 when the
        /// panel's horizontal scroll bar is visible and 170 otherwise, with the loupe top margin
        /// moved to match; outside edit mode the row is 0 and the label is collapsed. It is also
        /// run on every scroll change, so the height follows the scroll bar appearing or
        /// disappearing.
        /// </summary>
        private void AdjustNotBindedPanel()
        {
            var temp = NotBindedSensorsPanel.ComputedHorizontalScrollBarVisibility;
            if (Global.isEditSensorsMode)
            {
                if (NotBindedSensorsView.Children.Count != 0)
                {
                    AssocSensorsText.Visibility = Visibility.Visible;
                }
                if (temp == Visibility.Visible)
                {
                    DeviceGroupsGrid.RowDefinitions[2].Height = new GridLength(NOT_BINDED_SENSORS_PANEL_HEIGHT_WITH_SCROLL);
                    LoupeGrid.Margin = new Thickness(0, LOUPE_TO_MARGIN_WITH_SCROLL, 0, 0);
                }
                else
                {
                    DeviceGroupsGrid.RowDefinitions[2].Height = new GridLength(NOT_BINDED_SENSORS_PANEL_HEIGHT);
                    LoupeGrid.Margin = new Thickness(0, LOUPE_TO_MARGIN, 0, 0);
                }
            }
            else
            {
                AssocSensorsText.Visibility = Visibility.Collapsed;
                DeviceGroupsGrid.RowDefinitions[2].Height = new GridLength(NOT_BINDED_SENSORS_PANEL_HEIGH_DISABLED);
            }
        }




        private void CalendarSetVisible(Calendar calendarFrom, Calendar calendarTo, bool isVisible)
        {
            if (isVisible)
            {
                calendarFrom.Visibility = Visibility.Visible;
                calendarTo.Visibility = Visibility.Visible;
            }
            else
            {
                calendarFrom.Visibility = Visibility.Hidden;
                calendarTo.Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// On the first selection in a filter combo box it records the index, applies it in
        /// eventsVM, and hooks PreviewMouseLeftButtonDown on each item container so later clicks go
        /// through ComboboxItemFiltersClick, which can also clear the filter. wasEventsAdded limits
        /// this to once per FilterDataContext; items whose containers are not generated yet return
        /// null and are skipped.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            var combo = (System.Windows.Controls.ComboBox)sender;
            FilterDataContext filterDataContext = (FilterDataContext)combo.DataContext;

            if (!filterDataContext.wasEventsAdded)
            {

                int selectedIndex = combo.SelectedIndex;
                int id = Convert.ToInt32(combo.Tag);
                filterDataContext.prevSelectedIndex = selectedIndex;
                Global.eventsVM.SetSelected(id, selectedIndex);
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    System.Windows.Controls.ComboBoxItem comboBoxItem = (System.Windows.Controls.ComboBoxItem)combo.ItemContainerGenerator.ContainerFromIndex(i);

                    if (comboBoxItem != null)
                    {
                        // Removing before adding keeps at most one subscription per item from this
                        // handler.
                        comboBoxItem.PreviewMouseLeftButtonDown -= ComboboxItemFiltersClick;
                        comboBoxItem.PreviewMouseLeftButtonDown += ComboboxItemFiltersClick;
                    }
                }

                filterDataContext.wasEventsAdded = true;
            }



        }




        private void ClickPanelBtn_Test(object sender, RoutedEventArgs e)
        {

        }

        private void ShowUserGuide(object sender, RoutedEventArgs e)
        {
            Global.deviceVM.ShowUserGuide();
        }
        /// <summary>
        /// In emulation it exports the config to a file and logs out if the file was saved. With a
        /// device it fills the work copy for config version 1 or 2 from the model and starts the
        /// upload; CompleteUploadConfig then restarts the session on success. With any other
        /// version the upload still starts from the existing work copy.
        /// </summary>
        private void WriteConfig_Click(object sender, RoutedEventArgs e)
        {


            if (Global.IsEmulation)
            {
                Global.deviceVM.CheckIsConfigChanged();
                if (ExportConfig())
                {
                    Logout();

                }
                return;
            }
            if (Global.deviceVM.InfoModel.VersionConfig == 1)
            {
                Global.deviceVM.InitConfigFromModelVer1(ref ConfigContainerVer1.workCopy);


            }

            else if (Global.deviceVM.InfoModel.VersionConfig == 2)
            {
                Global.deviceVM.InitConfigFromModel(ref ConfigContainer.workCopy);
            }



            Global.deviceVM.StartUploadConfig(null);


        }











        #region PreviewInput_FilterRules


        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Input filtering for these fields is delegated to
            // InputValidation.PreviewTextInputHandler.
            InputValidation.PreviewTextInputHandler(sender, e);
        }

        private void OverheatEmergency_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }

        private void OverheatWarinig_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            InputValidation.PreviewTextInputHandler(sender, e);
        }

        private void OverheatRelative_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            InputValidation.PreviewTextInputHandler(sender, e);
        }

        private void OverheatEmergencyTimeDelay_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            InputValidation.PreviewTextInputHandler(sender, e);
        }

        private void OverheatWarningTimeDelay_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            InputValidation.PreviewTextInputHandler(sender, e);
        }

        private void OverheatRelativeTimeDelay_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            InputValidation.PreviewTextInputHandler(sender, e);
        }


        #endregion



        /// <summary>
        /// Enables or disables every info text box and adjusts the spacing. All boxes but the last
        /// get a bottom margin of 5 while editing and 0 otherwise; the last one gets a top margin
        /// of 10 while editing and 15 otherwise, with -2 on the left. c counts the position inside
        /// the ForEach lambda.
        /// </summary>
        private void SetIsInfoEdited(bool isEdited)
        {
            isInfoEdited = isEdited;
            int c = 0;
            infoTextBoxList.ForEach((item) =>
            {
                item.IsEnabled = isInfoEdited;
                if (c != (infoTextBoxList.Count - 1))
                {
                    if (isInfoEdited)
                        item.Margin = new Thickness(0, 0, 0, 5);

                    else
                        item.Margin = new Thickness(0);
                }
                else
                {
                    if (isInfoEdited)
                        item.Margin = new Thickness(-2, 10, 0, 0);
                    else
                        item.Margin = new Thickness(-2, 15, 0, 0);
                }



                c++;
            });
        }

        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips editing on or off.
            isInfoEdited = !isInfoEdited;
            SetIsInfoEdited(isInfoEdited);
        }

        public void TimeSync_Button_Click()
        {
            Global.deviceVM.StartTimeSync();


        }


        /// <summary>
        /// The view model's ResetSignalization is attached to PasswordIsInputed before the password
        /// dialog opens, so a confirmed password triggers the reset. The subscription is added on
        /// each click.
        /// </summary>
        private void ResetSignalization_Button_Click(object sender, RoutedEventArgs e)
        {
            Global.mainWindow_VM.PasswordIsInputed += Global.deviceVM.ResetSignalization;
            Global.mainWindow_VM.OpenPassInputDialog();

        }




        /// <summary>
        /// Fills the version 2 work copy, the same one WriteConfig_Click fills for version 2, and
        /// starts the upload.
        /// </summary>
        private void ApplySettingsButton_Click(object sender, RoutedEventArgs e)
        {
            Global.deviceVM.InitConfigFromModel(ref ConfigContainer.workCopy);
            Global.deviceVM.StartUploadConfig(null);

        }




        private void ModbussAddr_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only digits pass the first filter; RangeInputValidation_Max then limits the value to
            // 1 to 253.
            InputValidation.PreviewTextInputHandler(sender, e);
            InputValidation.RangeInputValidation_Max(sender, e, 1, 253);
        }




        private void TextBox_LostFocus(object sender, TextChangedEventArgs e)
        {

            Console.WriteLine("TextChanged");

        }

        /// <summary>
        /// Validates a field when it loses focus. Empty text becomes min without a message.
        /// Otherwise only the text before the first space is parsed, so a value with a suffix such
        /// as "45 min" parses as 45. Values below min or above max are replaced by that bound and a
        /// range error is shown, and unparsable text becomes min with the same error. For example,
        /// with a range of 15 to 90, "100" becomes "90". In-range text is left as it is, suffix
        /// included.
        /// </summary>
        private void CheckTextRangeInput_LostFocus(object textBox, int min, int max)
        {
            TextBox box = (TextBox)textBox;
            if (box.Text.Length == 0)
            {

                box.Text = min.ToString();
                return;
            }
            int res = 0;

            if (int.TryParse((box.Text.Split(' '))[0], out res))
            {
                if (res < min)
                {
                    box.Text = min.ToString();
                    Global.mainWindow_VM.ShowModalDialog("m_RangeError");
                }
                if (res > max)
                {
                    box.Text = max.ToString();
                    Global.mainWindow_VM.ShowModalDialog("m_RangeError");
                }
            }
            else
            {
                box.Text = min.ToString();
                Global.mainWindow_VM.ShowModalDialog("m_RangeError");
            }
        }


        /// <summary>
        /// Empty text becomes "0"; no range check is done here.
        /// </summary>
        private void SetZeroIfLostFocusWhileEmpty(object sender, RoutedEventArgs e)
        {
            TextBox box = (TextBox)sender;
            if (box.Text.Length == 0)
            {

                box.Text = "0";

            }
        }

        /// <summary>
        /// The bounds come from the common settings, with the Celsius or Fahrenheit pair chosen by
        /// the current scale.
        /// </summary>
        private void OverheatEmrgency_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM.SensorsCommonSettings.IsCelsiumScale)
                CheckTextRangeInput_LostFocus(sender,
            Global.deviceVM.SensorsCommonSettings.MinEmergencyOverheat,
            Global.deviceVM.SensorsCommonSettings.MaxEmergencyOverheat);
            else
                CheckTextRangeInput_LostFocus(sender,
            Global.deviceVM.SensorsCommonSettings.MinEmergencyOverheat_Farh,
            Global.deviceVM.SensorsCommonSettings.MaxEmergencyOverheat_Farh);
        }

        private void OverheatWarning_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM.SensorsCommonSettings.IsCelsiumScale)
                CheckTextRangeInput_LostFocus(sender,
            Global.deviceVM.SensorsCommonSettings.MinWarningOverheat,
            Global.deviceVM.SensorsCommonSettings.MaxWarningOverheat);
            else
                CheckTextRangeInput_LostFocus(sender,
          Global.deviceVM.SensorsCommonSettings.MinWarningOverheat_Farh,
          Global.deviceVM.SensorsCommonSettings.MaxWarningOverheat_Farh);

        }

        private void OverheatRelative_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM.SensorsCommonSettings.IsCelsiumScale)
                CheckTextRangeInput_LostFocus(sender,
      Global.deviceVM.SensorsCommonSettings.MinRelativeOverheat,
      Global.deviceVM.SensorsCommonSettings.MaxRelativeOverheat);
            else
                CheckTextRangeInput_LostFocus(sender,
    Global.deviceVM.SensorsCommonSettings.MinRelativeOverheat_Farh,
    Global.deviceVM.SensorsCommonSettings.MaxRelativeOverheat_Farh);
        }

        /// <summary>
        /// The delay bounds come from the common settings and are in minutes; the scale setting
        /// does not apply to them.
        /// </summary>
        private void OverheatEmrgencyTimeDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender,
            Global.deviceVM.SensorsCommonSettings.MinEmergencyOverheatDelay_Minutes,
            Global.deviceVM.SensorsCommonSettings.MaxEmergencyOverheatDelay_Minutes);
        }

        private void OverheatWarningTimeDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender,
            Global.deviceVM.SensorsCommonSettings.MinWarningOverheatDelay_Minutes,
            Global.deviceVM.SensorsCommonSettings.MaxWarningOverheatDelay_Minutes);
        }

        private void OverheatRelativeTimeDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender,
            Global.deviceVM.SensorsCommonSettings.MinRelativeOverheatDelay_Minutes,
            Global.deviceVM.SensorsCommonSettings.MaxRelativeOverheatDelay_Minutes);
        }


        /// <summary>
        /// Reporting interval bounds in seconds, taken from the common settings.
        /// </summary>
        private void ReportInterval_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender,
            Global.deviceVM.SensorsCommonSettings.MinReportingInteval_Seconds,
            Global.deviceVM.SensorsCommonSettings.MaxReportingInteval_Seconds);
        }


        private void ComboBox_PreviewMouseBtn(object sender, MouseButtonEventArgs e)
        {
        }






        public void ChangeDeegreesScale()
        {
        }


        /// <summary>
        /// The signal pin colors come from application resources, and a failure uses the same brush
        /// key as the non-signal state. A missing key makes FindResource throw.
        /// </summary>
        public void SetFailureSign()
        {

            SignalizationPin.Fill = System.Windows.Application.Current.FindResource("NonSignalizationBrush") as Brush;

        }

        public void SetOverheatSign()
        {
            SignalizationPin.Fill = System.Windows.Application.Current.FindResource("MainViewRed") as Brush;
        }

        public void SetWarningSign()
        {
            SignalizationPin.Fill = System.Windows.Application.Current.FindResource("MainViewYellow2") as Brush;
        }

        public void SetNoneSignalization()
        {
            SignalizationPin.Fill = System.Windows.Application.Current.FindResource("TransparentBrush") as Brush;
        }





        /// <summary>
        /// Runs on PreviewMouseLeftButtonDown, before the ComboBox changes its selection. Clicking
        /// the item that is already selected clears the filter by sending -1; clicking any other
        /// item selects it. For example, with prevSelectedIndex 2, clicking the item whose index is
        /// 2 calls SetSelected(id, -1).
        /// </summary>
        private void ComboboxItemFiltersClick(object sender,
        MouseButtonEventArgs args)
        {

            var item = sender as ComboBoxItem;

            var combobox = ItemsControl.ItemsControlFromItemContainer(item) as ComboBox;
            var currentEvent = item.DataContext as EventsFilterItem;
            FilterDataContext filterDataContext = (FilterDataContext)combobox.DataContext;


            int id = Convert.ToInt32(combobox.Tag);
            if (filterDataContext.prevSelectedIndex == currentEvent.index)
            {

                Global.eventsVM.SetSelected(id, -1);
                filterDataContext.prevSelectedIndex = -1;
            }

            else
            {
                filterDataContext.prevSelectedIndex = currentEvent.index;
                Global.eventsVM.SetSelected(id, currentEvent.index);

            }

        }

        private void EmergencyFilter_DropDownOpened(object sender, EventArgs e)
        {

        }

        private void EmergencyFilter_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void ComboBoxItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void GroupsGrid_Drop(object sender, DragEventArgs e)
        {

            // Only drags of existing groups are handled here; the logic grid receives the drop
            // point relative to the grid.
            if (Global.draggedItem != DRAGGED_ITEM.DRAG_GROUP)
                return;

            Grid temp = (Grid)sender;
            Point p = e.GetPosition(temp);
            logicGrid.SetPostitionOfGroup(SensorsGroupControl.dragStartedGroupControl, p);



        }

        /// <summary>
        /// Returns the overlap of the two controls' MainBorder rectangles placed at their margins;
        /// Rect.Empty means they do not touch.
        /// </summary>
        private Rect isIntersect(SensorsGroupControl target, SensorsGroupControl current)
        {
            Rect rectTarget = new Rect(target.Margin.Left, target.Margin.Top, target.MainBorder.Width, target.MainBorder.Height);
            Rect rectCurrent = new Rect(current.Margin.Left, current.Margin.Top, current.MainBorder.Width, current.MainBorder.Height);

            return Rect.Intersect(rectTarget, rectCurrent);
        }


        /// <summary>
        /// Control that was just dropped. MoveGroups never pushes it, so the other groups move
        /// around it.
        /// </summary>
        public SensorsGroupControl droppedSensGroupControl;


        /// <summary>
        /// Recursion budget for one drop. It is reset to 0 before each top-level MoveGroups call,
        /// and after 64 calls further calls return immediately, which ends long chains of pushes.
        /// </summary>
        private int moveGroupsCalls = 0;
        /// <summary>
        /// Pushes every group that overlaps targetGroup, other than the target and the dropped
        /// control, either below the target or to its right with a 30 px gap, then repeats for the
        /// pushed group so the displacement cascades. The control moves below when its right edge
        /// sticks out less than its top sits below the target's top. For example, with the target
        /// at (100,100) and size 200x150, a group at (250,120) that is 200 wide has a right
        /// distance of 150 and a top distance of 20, so it moves right to (330,120).
        /// </summary>
        public void MoveGroups(SensorsGroupControl targetGroup)
        {
            moveGroupsCalls++;
            if (moveGroupsCalls >= 64)
                return;
            Rect rectTarget = new Rect(targetGroup.Margin.Left, targetGroup.Margin.Top, targetGroup.MainBorder.Width,
                targetGroup.MainBorder.Height);

            for (int i = 0; i < GroupsGrid.Children.Count; i++)
            {
                // Only children whose exact type is SensorsGroupControl take part; subclasses and
                // other elements are skipped.
                if (GroupsGrid.Children[i].GetType() == typeof(SensorsGroupControl))
                {
                    SensorsGroupControl current = (SensorsGroupControl)GroupsGrid.Children[i];


                    if (current != targetGroup && current != droppedSensGroupControl)
                    {
                        Rect rectCurrent = new Rect(current.Margin.Left, current.Margin.Top, current.MainBorder.Width
                            , current.MainBorder.Height);


                        if (Rect.Intersect(rectTarget, rectCurrent).IsEmpty == false)
                        {
                            int curTop = (int)rectCurrent.Y;
                            int targetTop = (int)rectTarget.Y;
                            int curRight = (int)(rectCurrent.X + rectCurrent.Width);
                            int targetRight = (int)(rectTarget.X + rectTarget.Width);

                            int topDistance = curTop - targetTop;
                            int rightDistance = curRight - targetRight;

                            if (rightDistance < topDistance)
                            {
                                current.Margin = new Thickness(rectCurrent.X, rectTarget.Y + rectTarget.Height + 30, 0, 0);

                            }

                            else
                            {
                                current.Margin = new Thickness(rectTarget.X + (int)rectTarget.Width + 30, rectCurrent.Y, 0, 0);

                            }

                            MoveGroups(current);

                        }
                    }
                }

            }
        }


        /// <summary>
        /// Handles a drop on the group grid. The point is clamped to at least (30,30) and truncated
        /// to whole pixels. A palette drag creates the group with AddNewGroup and places it at the
        /// point; an existing group is moved to the point. In both cases the overlapped groups are
        /// then pushed aside. A dragged sensor dropped here is deleted through DeleteSensor_Drop.
        /// </summary>
        private void GroupsGrid_Drop2(object sender, DragEventArgs e)
        {

            Grid temp = (Grid)sender;
            Point p = e.GetPosition(temp);
            // The drag data is a DraggedContext, read only for its tag in the palette case.
            DraggedContext draggedContext = (DraggedContext)e.Data.GetData(typeof(DraggedContext));
            if (p.X < 30) p.X = 30;
            if (p.Y < 30) p.Y = 30;
            p.X = (int)p.X;
            p.Y = (int)p.Y;

            if (Global.draggedItem == DRAGGED_ITEM.DRAG_ADD_GROUP)
            {
                int code = draggedContext.tag;

                SensorsGroupControl newControl = AddNewGroup(code);

                if (newControl != null)
                {
                    newControl.Margin = new Thickness((int)p.X, (int)p.Y, 0, 0);

                    droppedSensGroupControl = newControl;
                    moveGroupsCalls = 0;
                    MoveGroups(newControl);
                }
            }
            if (Global.draggedItem == DRAGGED_ITEM.DRAG_GROUP)
            {
                SensorsGroupControl.dragStartedGroupControl.Margin = new Thickness((int)p.X, (int)p.Y, 0, 0);

                droppedSensGroupControl = SensorsGroupControl.dragStartedGroupControl;
                moveGroupsCalls = 0;
                MoveGroups(SensorsGroupControl.dragStartedGroupControl);
            }

            if (Global.draggedItem == DRAGGED_ITEM.DRAG_SENSOR)
            {
                Global.draggedSensor.DeleteSensor_Drop();
            }
        }

        /// <summary>
        /// Starts a palette drag. The grid's Tag is the group code, the global drag state is set,
        /// and a hidden preview control is added to GroupsGrid for DragOver to move. DoDragDrop
        /// blocks until the drop or cancel finishes, and the real group is created inside that call
        /// by GroupsGrid_Drop2; the preview is removed afterwards either way.
        /// </summary>
        private void AddSensorsGroup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            Grid activeGrid = (Grid)sender;
            int code = Convert.ToInt32(activeGrid.Tag);



            Global.draggedItem = DRAGGED_ITEM.DRAG_ADD_GROUP;
            Global.isDraggedSmth = true;





            DraggedContext draggedContext = new DraggedContext();
            draggedContext.tag = code;

            SensorsGroupControl tempGroup = addDragEffectGroup(code);
            Global.draggedGroup = tempGroup;

            Global.draggedGroup.Visibility = Visibility.Hidden;
            GroupsGrid.Children.Add(tempGroup);
            Console.WriteLine("Added groupControl");



            DragDrop.DoDragDrop(activeGrid, draggedContext, DragDropEffects.Move);

            GroupsGrid.Children.Remove(tempGroup);
        }



        private void DeviceGroupsGrid_MouseMove(object sender, MouseEventArgs e)
        {
        }






        /// <summary>
        /// Moves the drag preview to the cursor while something is being dragged. The palette
        /// preview becomes visible on the first move over the grid, and a dragged group or sensor
        /// follows the pointer through its margin.
        /// </summary>
        private void GroupsGrid_DragOver(object sender, DragEventArgs e)
        {
            if (Global.isDraggedSmth)
            {



                if (Global.draggedItem == DRAGGED_ITEM.DRAG_ADD_GROUP || Global.draggedItem == DRAGGED_ITEM.DRAG_GROUP)
                {

                    var draggingPos = e.GetPosition(sender as Grid);


                    if (Global.draggedItem == DRAGGED_ITEM.DRAG_ADD_GROUP)
                        Global.draggedGroup.Visibility = Visibility.Visible;
                    Global.draggedGroup.Margin = new Thickness(draggingPos.X, draggingPos.Y, 0, 0);
                }
                else if (Global.draggedItem == DRAGGED_ITEM.DRAG_SENSOR)
                {

                    var draggingPos = e.GetPosition(sender as Grid);
                    Global.draggedSensor.Margin = new Thickness(draggingPos.X, draggingPos.Y, 0, 0);
                }

            }
        }






        /// <summary>
        /// Swaps to the active write-config button; HideConfigChangeAnim swaps back.
        /// </summary>
        public void ShowConfigChangeAnim()
        {
            WriteConfigBtn_Enabled.Visibility = Visibility.Visible;
            WriteConfigBtn_Disabled.Visibility = Visibility.Hidden;
        }


        private void TempText_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts input only when its first character is a digit or the input is exactly "-".
            if (!Char.IsDigit(e.Text, 0) && e.Text != "-")
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The bounds are the same range in each scale: -30 °C equals -22 °F, and 130 °C equals 130
        /// × 9/5 + 32 = 266 °F.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM.IsCelsiumScale)
                CheckTextRangeInput_LostFocus(sender, -30, 130);
            else
                CheckTextRangeInput_LostFocus(sender, -22, 266);
        }

        private void CapArray_LostFocus(object sender, RoutedEventArgs e)
        {
            // The same limits that ApplyFkikSettingsIncrement and ApplyFkikSettingsDecrement keep
            // CapArrayDelta within.
            CheckTextRangeInput_LostFocus(sender, -40, 23);
        }

        private void Notv_LostFocus(object sender, RoutedEventArgs e)
        {
            // Fixed bounds for this field; the handlers below also use fixed ranges and share the
            // same clamp-and-warn logic.
            CheckTextRangeInput_LostFocus(sender, 15, 90);

        }

        private void ReportingIntervals_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 1, 60);
        }

        private void T_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 30, 80);
        }

        private void TLink_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 1, 5);
        }

        private void TLinkSign_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 1, 60);
        }

        


        public void HideConfigChangeAnim()
        {
            WriteConfigBtn_Enabled.Visibility = Visibility.Hidden;
            WriteConfigBtn_Disabled.Visibility = Visibility.Visible;
        }


        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void CheckBoxChanged(object sender, RoutedEventArgs e)
        {
        }



        /// <summary>
        /// Recomputes the panel height whenever the scroll state changes, so the extra 20 px is
        /// present only while a horizontal scroll bar is shown.
        /// </summary>
        private void NotBindedSensorsPanel_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {

            AdjustNotBindedPanel();
        }



        /// <summary>
        /// Strips everything after the first space, such as a unit suffix, so the user edits the
        /// bare number; empty or null text is left alone.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {

            if ((sender as TextBox).Text == null || (sender as TextBox).Text == "")
            {

                return;
            }
            TextBox tempTxt = sender as TextBox;
            tempTxt.Text = (sender as TextBox).Text.Split(' ')[0];
        }

        /// <summary>
        /// Copies one common setting into every group's individual settings, chosen by the button's
        /// Tag "0" to "6". The Tag must be a string, because a non-string Tag gives null through
        /// "as string" and nothing is copied; unknown values also do nothing.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            string tag = (sender as Button).Tag as string;
            if (tag != null)
            {
                switch (tag)
                {
                    case "0":
                        foreach (SensorsGroup group in Global.deviceVM.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.OverheatEmergency = Global.deviceVM.SensorsCommonSettings.OverheatEmergency;
                        }
                        break;
                    case "1":
                        foreach (SensorsGroup group in Global.deviceVM.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.EmergencyTimeDelay = Global.deviceVM.SensorsCommonSettings.EmergencyTimeDelay;
                        }
                        break;
                    case "2":
                        foreach (SensorsGroup group in Global.deviceVM.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.OverheatWarning = Global.deviceVM.SensorsCommonSettings.OverheatWarning;
                        }
                        break;
                    case "3":
                        foreach (SensorsGroup group in Global.deviceVM.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.WarningTimeDelay = Global.deviceVM.SensorsCommonSettings.WarningTimeDelay;
                        }
                        break;
                    case "4":
                        foreach (SensorsGroup group in Global.deviceVM.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.RelativeOverheat = Global.deviceVM.SensorsCommonSettings.RelativeOverheat;
                        }
                        break;
                    case "5":
                        foreach (SensorsGroup group in Global.deviceVM.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.RelativeTimeDelay = Global.deviceVM.SensorsCommonSettings.RelativeTimeDelay;
                        }
                        break;
                    case "6":
                        foreach (SensorsGroup group in Global.deviceVM.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.IsB40mEnabled = Global.deviceVM.SensorsCommonSettings.IsB40mEnabled;
                        }
                        break;
                }

            }



        }

        private void CopyClassButton_Click(object sender, RoutedEventArgs e)
        {

            int num;
            // If the Tag does not parse, num stays 0 and the first group is used.
            Int32.TryParse((sender as Button).Tag.ToString(), out num);
            // Stores the group's settings as the clipboard read by PasteClassButton_Click.
            Global.deviceVM.groupCopy = Global.deviceVM.ListOfGroups.GroupList[num].SensorIndividSettings;

        }

        private void PasteClassButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is pasted until a group has been copied.
            if (Global.deviceVM.groupCopy == null) return;
            int num;
            Int32.TryParse((sender as Button).Tag.ToString(), out num);
            Global.deviceVM.ListOfGroups.GroupList[num].SensorIndividSettings.SetSettings(Global.deviceVM.groupCopy);



        }

        /// <summary>
        /// Resets every group's individual settings to the common settings.
        /// </summary>
        private void PasteStandartBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (SensorsGroup group in Global.deviceVM.ListOfGroups.GroupList)
            {
                group.SensorIndividSettings.SetSettings(Global.deviceVM.SensorsCommonSettings);
            }
        }

        /// <summary>
        /// The checkbox Tag is a 1-based sensor number, so sensor 1 maps to lines[0]. The sensor's
        /// line and its gray connector are shown or hidden together before the plot redraws; with
        /// no lines loaded the click does nothing.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM.lines.Count == 0)
                return;
            CheckBox checkBox = sender as CheckBox;
            int sensorIndex;
            Int32.TryParse(checkBox.Tag.ToString(), out sensorIndex);
            Global.deviceVM.lines[sensorIndex - 1].IsVisible = checkBox.IsChecked.Value;
            Global.deviceVM.lines[sensorIndex - 1].lineConnGray.IsVisible = checkBox.IsChecked.Value;
            Global.deviceVM.ArchiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// The Tag is a group index, and each sensor's 1-based IndexInc selects its line, so all of
        /// the group's lines toggle together.
        /// </summary>
        private void CheckGroup_Click(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM.lines.Count == 0)
                return;
            CheckBox checkBox = sender as CheckBox;
            int groupIndex;
            Int32.TryParse(checkBox.Tag.ToString(), out groupIndex);
            foreach (Sensor se in Global.deviceVM.ListOfGroups.GroupList[groupIndex].SensorsList)
            {
                Global.deviceVM.lines[se.IndexInc - 1].IsVisible = checkBox.IsChecked.Value;
                Global.deviceVM.lines[se.IndexInc - 1].lineConnGray.IsVisible = checkBox.IsChecked.Value;
            }
            Global.deviceVM.ArchiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Without downloaded archive data it shows a notice, requests the archive with event
        /// polling paused around the request, and returns. The export runs only on a later click,
        /// after CompleteArchiveMeasureDownload has set the flag.
        /// </summary>
        private void ExportPlotToCsv(object sender, RoutedEventArgs e)
        {
            if (!Global.eventsVM.isArchiveMeasureDownloaded)
            {
                Global.mainWindow_VM.ShowModalDialog("m_NeedArchiveMeasure");
                Global.eventsVM.StopThreadPoll();
                Global.deviceVM.GetArchiveMeasure();
                Global.eventsVM.StartThreadPoll();
                return;
            }
            Global.deviceVM.ExportPlotToCsv();
        }

        private void ExportConfigButton_Click(object sender, RoutedEventArgs e)
        {
            ExportConfig();
        }

        /// <summary>
        /// Saves the config through a file dialog and returns true only when a file was written.
        /// The bytes come from the version 2 serializer or otherwise the version 1 one, and the
        /// last two bytes are overwritten with a CRC16 of all the bytes before them. For example,
        /// for 100 bytes the CRC covers bytes 0 to 97 and is stored in bytes 98 and 99.
        /// ImportConfigButton_Click checks the same layout.
        /// </summary>
        public bool ExportConfig()
        {
            SaveFileDialog saveFile = new SaveFileDialog();
            saveFile.Filter = "CFG (*.cfg)|*.cfg|All files (*.*)|*.*";
            saveFile.FileName = "MelissaConfig.cfg";
            if (saveFile.ShowDialog() == true)
            {
                string path = saveFile.FileName;
                byte[] arrayToWrite;
                if (Global.deviceVM.InfoModel.VersionConfig == 2)
                {
                    arrayToWrite = Global.deviceVM.ConfigToByte();
                }
                else
                {
                    arrayToWrite = Global.deviceVM.ConfigToByteVer1();
                }
                Crc crc = new Crc();
                // Only the first two bytes from BitConverter.GetBytes are stored; on a
                // little-endian machine that is the low byte first.
                byte[] bytesCRC = BitConverter.GetBytes(crc.crc16(arrayToWrite, (uint)arrayToWrite.Length - 2));
                arrayToWrite[arrayToWrite.Length - 2] = bytesCRC[0];
                arrayToWrite[arrayToWrite.Length - 1] = bytesCRC[1];
                File.WriteAllBytes(path, arrayToWrite);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads a config file. Files shorter than 2 bytes, or with a trailing CRC16 that does not
        /// match the preceding bytes, are rejected with an error dialog. Byte 0 is the config
        /// version: a file of the device's own version is imported directly, a version 2 file for a
        /// version 1 device is refused, and any other mismatch goes through ByteToConfigConverter.
        /// The group controls are then rebuilt from the new model.
        /// </summary>
        private void ImportConfigButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Filter = "CFG (*.cfg)|*.cfg|All files (*.*)|*.*";
            if (openFile.ShowDialog() == true)
            {
                byte[] inputConfigBytes = File.ReadAllBytes(openFile.FileName);
                uint n = (uint)inputConfigBytes.Length;

                if (n < 2)
                {
                    Global.mainWindow_VM.ShowModalDialog("m_ImportFileError");
                    return;
                }

                Crc crc = new Crc();
                byte[] bytesCRC = BitConverter.GetBytes(crc.crc16(inputConfigBytes, n - 2));

                if (inputConfigBytes[n - 2] != bytesCRC[0] || inputConfigBytes[n - 1] != bytesCRC[1])
                {
                    Application.Current?.Dispatcher.Invoke(new Action(() =>
                    {

                        Global.mainWindow_VM.CloseModalDialog();

                        Global.mainWindow_VM.ShowModalDialog("m_ImportFileError");
                    }));
                    return;
                }
                // Byte 0 of the file is compared with the model's config version.
                if (inputConfigBytes[0] == Global.deviceVM.InfoModel.VersionConfig)
                {
                    if (inputConfigBytes[0] == 2)
                    {
                        Global.deviceVM.ImportByteToConfig(inputConfigBytes);
                    }
                    else if (inputConfigBytes[0] == 1)
                    {
                        Global.deviceVM.ImportByteToConfigVer1(inputConfigBytes);
                    }
                }
                else
                {
                    if (Global.deviceVM.InfoModel.VersionConfig == 1 && inputConfigBytes[0] == 2)
                    {
                        Global.mainWindow_VM.ShowModalDialog("m_IncorrectConfigFileVersion");
                        return;
                    }
                    Global.deviceVM.ByteToConfigConverter(inputConfigBytes);
                }
                // The grid is cleared first because ViewGroups only appends controls.
                GroupsGrid.Children.Clear();
                ViewGroups(Global.deviceVM.ListOfGroups);

            }
        }

        private void ScalingTempEdit_BttnClick(object sender, RoutedEventArgs e)
        {
            // Resets the temperature axis to a fixed range of 0 to 130.
            Global.deviceVM.MaxTemp = 130;
            Global.deviceVM.MinTemp = 0;
        }

        private void ScalingDateTime_BttnClick(object sender, RoutedEventArgs e)
        {
            // CheckIsArchiveMeasureDownloaded does not stop the flow, so the scale dialog opens
            // even while the archive is still being requested.
            CheckIsArchiveMeasureDownloaded();
            Global.mainWindow_VM.ShowModalEditScaleDateTime();
        }

        private void ReturnToDefaultDataScaleClick(object sender, RoutedEventArgs e)
        {
            CheckIsArchiveMeasureDownloaded();
            Global.deviceVM.ReturnToDefaultData();
        }

        private void ScalePerDayClick(object sender, RoutedEventArgs e)
        {
            CheckIsArchiveMeasureDownloaded();
            Global.deviceVM.ReturnPerDay();
        }

        private void ScalePerTenDaysClick(object sender, RoutedEventArgs e)
        {
            CheckIsArchiveMeasureDownloaded();
            Global.deviceVM.ReturnPerTenDays();
        }

        /// <summary>
        /// Unlike ExportPlotToCsv, it does not return early, so the caller continues with the data
        /// it has while the archive request runs.
        /// </summary>
        public void CheckIsArchiveMeasureDownloaded()
        {
            if (!Global.eventsVM.isArchiveMeasureDownloaded)
            {
                Global.mainWindow_VM.ShowModalDialog("m_NeedArchiveMeasure");
                Global.eventsVM.StopThreadPoll();
                Global.deviceVM.GetArchiveMeasure();
                Global.eventsVM.StartThreadPoll();
            }
        }

        /// <summary>
        /// Zooms the group area with Ctrl and the mouse wheel. The modifier must be exactly
        /// Control, so Ctrl+Shift scrolls normally. Handling the event stops the ScrollViewer from
        /// scrolling too. Each notch multiplies or divides the scale by 1.1, clamped to 0.2 to 2.0,
        /// around the point under the cursor; for example 1.0 becomes 1.1 and then 1.21.
        /// </summary>
        private void GroupsScrollView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Работаем только при зажатом Ctrl
            if (Keyboard.Modifiers != ModifierKeys.Control) return;

            e.Handled = true;

            double currentScale = scaleTransform.ScaleX;
            double newScale = e.Delta > 0 ? currentScale * ZoomStepFactor : currentScale / ZoomStepFactor;

            newScale = Math.Max(MinScale, Math.Min(MaxScale, newScale));

            // точка под курсором относительно контента
            Point mouse = e.GetPosition(ZoomHost);

            ZoomTo(newScale, mouse);
        }

        /// <summary>
        /// The plus and minus buttons zoom one step around the viewport center, with the same
        /// clamping as the wheel.
        /// </summary>
        private void PlusScale_BtnClick(object sender, RoutedEventArgs e)
        {
            double currentScale = scaleTransform.ScaleX;
            double newScale = Math.Min(MaxScale, currentScale * ZoomStepFactor);

            Point center = GetViewportCenterInContent();
            ZoomTo(newScale, center);
        }

        private void MinusScale_BtnClick(object sender, RoutedEventArgs e)
        {
            double currentScale = scaleTransform.ScaleX;
            double newScale = Math.Max(MinScale, currentScale / ZoomStepFactor);

            Point center = GetViewportCenterInContent();
            ZoomTo(newScale, center);
        }
        //приближение и удаление групп датчиков с заданным коэффициентом, тем самым изменяя размер групп

        private const double ZoomStepFactor = 1.1;   // шаг зума
        /// <summary>
        /// With a step of 1.1, zooming in from 1.0 reaches the 2.0 cap on the eighth step: 1.1^7 ≈
        /// 1.95, and 1.1^8 ≈ 2.14 is clamped to 2.0.
        /// </summary>
        private const double MinScale = 0.2;         // ограничения
        private const double MaxScale = 2.0;

        /// <summary>
        /// Установить новый масштаб, притягивая к заданной точке (координаты в контенте: той ZoomHost).
        /// </summary>
        private void ZoomTo(double newScale, Point contentFocus)
        {
            double currentScale = scaleTransform.ScaleX;
            // Changes smaller than 0.0001, such as a zoom that is already at its limit, do
            // nothing.
            if (Math.Abs(newScale - currentScale) < 0.0001) return;


            var viewer = GroupsScrollView;

            // 1) Мировые координаты точки фокуса (в масштабе 1)
            double worldX = (viewer.HorizontalOffset + contentFocus.X) / currentScale;
            double worldY = (viewer.VerticalOffset + contentFocus.Y) / currentScale;

            // 2) Применяем масштаб

            scaleTransform.ScaleX = newScale;
            scaleTransform.ScaleY = newScale;


            // The layout is updated before scrolling so the ScrollViewer's extent already reflects
            // the new scale; otherwise the new offsets would be clamped to the old extent.
            viewer.UpdateLayout();

            // 3) Новое положение точки в экранных → оффсеты
            double newOffsetX = (worldX * newScale) - contentFocus.X;
            // This keeps the focus point at the same position on screen. For example, with an
            // offset of 100, a focus x of 200 and a scale going from 1.0 to 1.1, world x is 300
            // and the new offset is 330 − 200 = 130.
            double newOffsetY = (worldY * newScale) - contentFocus.Y;
            viewer.ScrollToHorizontalOffset(newOffsetX);
            viewer.ScrollToVerticalOffset(newOffsetY);
        }

        /// <summary>
        /// Returns the scroll offset plus half the viewport size in each direction.
        /// </summary>
        private Point GetViewportCenterInContent()
        {
            var viewer = GroupsScrollView;
            double vx = viewer.ViewportWidth / 2;
            double vy = viewer.ViewportHeight / 2;
            return new Point(viewer.HorizontalOffset + vx, viewer.VerticalOffset + vy);
        }



        /// <summary>
        /// The service password must parse as a ushort, 0 to 65535; anything else is ignored
        /// without a message. In emulation nothing is sent.
        /// </summary>
        private void InputPassService(object sender, RoutedEventArgs e)
        {
            if (Global.IsEmulation) return;
            ushort pass;
            if (ushort.TryParse(SevicePass.Password, out pass))
            {
                Global.deviceVM.modbusMelissa.CheckPassword(pass, "m_PasswordCheck");
            }

        }

        /// <summary>
        /// One step is applied at once on press, and the timer then repeats it every 100 ms until
        /// Button_MouseUp stops it.
        /// </summary>
        private void ApplyFkikSettingsDecrement_BtnClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ApplyFkikSettingsDecrement();
            decrementTimer.Start();

        }

        private void ApplyFkikSettingsIncerment_BtnClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ApplyFkikSettingsIncrement();
            incrementTimer.Start();
        }

        /// <summary>
        /// CapArrayDelta is raised up to 23 and lowered down to -40, the same bounds
        /// CapArray_LostFocus enforces. The settings are sent to the device on every step, even
        /// when the value is already at its limit; for example 22 becomes 23 and then stays 23.
        /// </summary>
        private void ApplyFkikSettingsIncrement()
        {
            if (Global.IsEmulation) return;
            if (Global.deviceVM.FkikSettings.CapArrayDelta != 23)
                Global.deviceVM.FkikSettings.CapArrayDelta += 1;

            Global.deviceVM.modbusMelissa.ApplyFkikSettingsInDevice();
        }

        private void ApplyFkikSettingsDecrement()
        {
            if (Global.IsEmulation) return;
            if (Global.deviceVM.FkikSettings.CapArrayDelta != -40)
                Global.deviceVM.FkikSettings.CapArrayDelta -= 1;
            Global.deviceVM.modbusMelissa.ApplyFkikSettingsInDevice();
        }

        private void Button_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            incrementTimer.Stop();
            decrementTimer.Stop();
        }

        /// <summary>
        /// Leaves Fkik mode immediately and resets the nav bar, without the change check that
        /// closing slot 5 through ClickPanelBtn performs.
        /// </summary>
        private void ExitFromFKIK_BtnClick(object sender, RoutedEventArgs e)
        {
            Global.deviceVM.modbusMelissa.RebootWithoutFkik();
            HideAllPanels();
            EnableAllButtons();
            pressedBtnIndex = -1;
        }

        /// <summary>
        /// Adds a sensor entered in a dialog; the dialog returns null when cancelled. With a
        /// device, the sensor is added only when its MAC address is in neither
        /// AssociateReqSensorsList nor ManualSensorsList, and it then goes into both. In emulation
        /// only AssociateReqSensorsList is checked and updated. The unbound panel is then refreshed
        /// from AssociateReqSensorsList.
        /// </summary>
        private void AddSensor_BtnClick(object sender, RoutedEventArgs e)
        {
            var sensor = Melissa.ModalDiaglogs.AddSensorModalDialog.ShowAddSensorModalDialog();
            if (sensor != null)
            {
                if (!Global.IsEmulation)
                {
                    if (Global.deviceVM.AssociateReqSensorsList.FirstOrDefault(r => r.MacAddress == sensor.MacAddress) == null)
                    {
                        if (Global.deviceVM.ManualSensorsList.FirstOrDefault(r => r.MacAddress == sensor.MacAddress) == null)
                        {
                            Global.deviceVM.ManualSensorsList.Add(sensor);
                            Global.deviceVM.AssociateReqSensorsList.Add(sensor);
                            ViewNotBindedSensors(Global.deviceVM.AssociateReqSensorsList);
                        }

                    }


                }
                else
                {
                    if (Global.deviceVM.AssociateReqSensorsList.FirstOrDefault(r => r.MacAddress == sensor.MacAddress) == null)
                    {

                        Global.deviceVM.AssociateReqSensorsList.Add(sensor);
                        ViewNotBindedSensors(Global.deviceVM.AssociateReqSensorsList);
                    }
                }

            }


        }

        private void ReturnToDefault_BttnClick(object sender, RoutedEventArgs e)
        {
            // The flag is set and the B301 control reinitialized before the view model restores
            // the remaining defaults.
            Global.deviceVM.SensorsCommonSettings.IsB301Enabled = true;
            B301.Init();
            Global.deviceVM.ReturnSettingToDefault();
        }

        /// <summary>
        /// Starts a base test or, if a test is running, cancels it. While it runs, the sensors test
        /// button is disabled and this button turns into an abort button backed by a new shared
        /// token source. A cancel exception is swallowed, and the finally block restores both
        /// buttons and disposes and clears the token source after the awaited test ends.
        /// </summary>
        private async void BaseTestBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!Global.deviceVM.IsTestStarted)
            {
                SensorBtnTest.IsEnabled = false;
                
            BaseBtnTest.Content = ("Прервать");
            _cancellationTokenSource = new CancellationTokenSource();
            
                try
                {
                    await Global.deviceVM.StartTest(TestMode.Base, _cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    // Обработка отмены, если нужно
                }
                finally
                {
                    SensorBtnTest.IsEnabled = true;
                    _cancellationTokenSource.Dispose();
                    BaseBtnTest.Content = "База";
                    _cancellationTokenSource = null;
                }
            }
            else
            {
                // Cancelling only signals the token; the cleanup of the token source happens in
                // the finally block of the click that started the test.
                _cancellationTokenSource?.Cancel();
                SensorBtnTest.IsEnabled = true;
                BaseBtnTest.Content = "База";
                BaseBtnTest.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shared by both test buttons and CancelTestAndExit; it is null while no test started from
        /// this page is running.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Mirror of BaseTestBtn_Click for the sensors test, with the roles of the two buttons
        /// swapped.
        /// </summary>
        private async void SensorsTestBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!Global.deviceVM.IsTestStarted)
            {
                BaseBtnTest.IsEnabled = false;
                SensorBtnTest.Content = ("Прервать");
                _cancellationTokenSource = new CancellationTokenSource();
     
                try
                {
                    await Global.deviceVM.StartTest(TestMode.Sensors, _cancellationTokenSource.Token);

                }
                catch (OperationCanceledException)
                {
                    // Обработка отмены, если нужно
                }
                finally
                {
                    BaseBtnTest.IsEnabled = true;
                    _cancellationTokenSource.Dispose();

                    _cancellationTokenSource = null;

                    SensorBtnTest.Content = "Датчики";
                }
            }
            else
            {
                _cancellationTokenSource?.Cancel();
                BaseBtnTest.IsEnabled = true;
                SensorBtnTest.IsEnabled = true;
                SensorBtnTest.Content = "Датчики";
            }
        }

        private void PickTestConfig_Click(object sender, RoutedEventArgs e)
        {
            // Choosing the test configuration is handled entirely by the view model.
            Global.deviceVM.ChooseTestConfig();

        }

        
    }
}
