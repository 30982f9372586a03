/*
 * Runs the device page: a side navigation of seven toggled panels, a canvas of sensor groups that
 * can be placed by drag and drop and zoomed, a strip of sensors not yet bound to a group, and the
 * input checks, filters and buttons of the settings, journal, archive, FKIK and firmware panels.
 * StartDeviceView builds the view from Global.deviceVM_2 and, with a real device, opens the Modbus
 * session, whose finished tasks come back through CompleteTaskHandler. StopDeviceView removes the
 * subscriptions StartDeviceView adds and clears the shared state, and Logout returns to the search
 * page. Navigation uses parallel lists indexed by each nav button's Tag, filled in the constructor
 * and Init, so Init must run before EnableAllButtons. Data lives in the shared view models: this
 * page reads and writes them and leaves device traffic to deviceVM_2 and its modbusMelissa object.
 */
using Melissa.Controls;
using Melissa.Helpers;
using Melissa.Model;
using Melissa.ModalDiaglogs;
using Melissa.ViewModel;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using SharpVectors.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Melissa.View
{
    /// <summary>
    /// Логика взаимодействия для DeviceView.xaml
    /// </summary>
    public partial class DeviceView2_0 : Page
    {
        /// <summary>
        /// Snapshot of the FKIK settings taken when the FKIK panel opens. When the panel is left it
        /// is compared with the live settings to decide whether to ask about saving, and it is the
        /// source the live settings are restored from when the user declines.
        /// </summary>
        public Melissa.Model.FkikSettings tempFkikSettings;
        // Основной лист с кнопками, листом панелей, листом позиций
        List<Button> navPanelBtnList; //кнопки навигации
        /// <summary>
        /// Pressed-state twin of each navigation button, at the same index; while a panel is open
        /// its twin is shown in place of the normal button.
        /// </summary>
        List<Button> navPanelBtnPressed_List; //кнопки навигации при нажатии
        /// <summary>
        /// Panels that ShowPanel and HideAllPanels switch, matched to the buttons by list position
        /// only.
        /// </summary>
        List<Border> navBordersList;
        /// <summary>
        /// Width of the grid's side column for each panel index. ClickPanelBtn reads it for every
        /// panel except the edit panel, which gets a zero-width column.
        /// </summary>
        List<float> navPanelWidthList;
        /// <summary>
        /// -1 means no panel is open. ClickPanelBtn compares it with the clicked button's Tag to
        /// decide between closing the open panel and opening a new one.
        /// </summary>
        public int pressedBtnIndex = -1; // Индекс нажатой панели

        // Структура для хранения отступов(пар) для отросовки 
        // иконок которые стоят рядом с кнопкой
        public struct ThiknessContainer
        {
            public Thickness big; // отступ кнопки обычный
            public Thickness small; // отсутуп кнопки для анимации маленькой

            public ThiknessContainer(Thickness big_, Thickness small_)
            {
                big = big_;
                small = small_;
            }
        }

        // Возможно лист с отступами больше не понадобится с новой анимацией
        List<ThiknessContainer> iconsMarginsList; // лист с цветными значками рядом с кнопками
        /// <summary>
        /// Pack-relative SVG paths, one per nav button in list order. EnableAllButtons restores
        /// each button's icon from here after ClickPanelBtn has swapped in the pressed icon.
        /// </summary>
        List<string> imagesSources; // лист с иконками в виде svg разметки для каждой из иконок

        /// <summary>
        /// Text boxes of the info panel that SetIsInfoEdited switches between disabled and
        /// editable; the last entry gets its own margins.
        /// </summary>
        List<TextBox> infoTextBoxList;

        bool wasInited = false;
        
        /// <summary>
        /// Height of the top row of DeviceGroupsGrid in edit mode, where the add-groups panel sits;
        /// outside edit mode ShowEditSensorsMode sets the row to 20.
        /// </summary>
        private const int ADD_GROUPS_PANEL_HEIGHT = 45;
        /// <summary>
        /// Height of the unbound-sensors row when that panel shows no horizontal scroll bar.
        /// </summary>
        private const int NOT_BINDED_SENSORS_PANEL_HEIGHT = 170;
        /// <summary>
        /// Taller row height used when the unbound-sensors panel shows a horizontal scroll bar, so
        /// the bar does not cover the sensor controls.
        /// </summary>
        private const int NOT_BINDED_SENSORS_PANEL_HEIGHT_WITH_SCROLL = 190;
        /// <summary>
        /// Top margin of the loupe grid while the scroll bar is shown; it drops to zero so the
        /// loupe stays inside the taller row.
        /// </summary>
        private const int LOUPE_TO_MARGIN_WITH_SCROLL = 0;
        private const int LOUPE_TO_MARGIN = 20;
        /// <summary>
        /// Row height outside edit mode, so the unbound-sensors panel takes no space.
        /// </summary>
        private const int NOT_BINDED_SENSORS_PANEL_HEIGH_DISABLED = 0;

        /// <summary>
        /// Gap between groups and from the canvas edge, used by ViewGroups; GroupsGrid_Drop2 clamps
        /// drop points to the same 30.
        /// </summary>
        private const int MARGIN_LEFT_SENS_GROUP = 30;
        private const int MARGIN_TOP_SENS_GROUP = 30;

        /// <summary>
        /// Current edit state of the info panel; InfoButton_Click flips it and SetIsInfoEdited
        /// applies it to the text boxes.
        /// </summary>
        bool isInfoEdited = false;

        private const float BTN_ANIM_SPEED = 0.1f;

        /// <summary>
        /// Keeps Poll from starting a second loop. Logout clears it, and the running loop then ends
        /// after its current delay.
        /// </summary>
        bool isPollInited = false;
        /// <summary>
        /// Set while a page of the system journal is loading, so scroll events raised meanwhile do
        /// not start another request.
        /// </summary>
        bool _isLoadingMoreLogs = false;
        /// <summary>
        /// Number of journal records asked for each time a journal list is scrolled near its
        /// bottom.
        /// </summary>
        private const uint recordsForDownload = 10;
        /// <summary>
        /// Loading guard for the telecontrol journal, kept apart from the system journal guard so
        /// both journals can page at once.
        /// </summary>
        bool _isLoadingMoreTeleControlLogs = false;

        float testOffsetY;
        float testOffsetX;

        /// <summary>
        /// When true, ViewGroups adds the group controls but leaves their margins alone instead of
        /// computing the grid layout.
        /// </summary>
        bool isGroupsSetupFromConfigFile = false;

        /// <summary>
        /// Lets the safe-settings banner check run only on the first successful config download
        /// after a device search; CompleteConfigDownload clears it once that check has run.
        /// </summary>
        public bool IsAfterSearch = true;
        /// <summary>
        /// Seconds per Poll cycle; the same number is passed to CheckAuthTimer each cycle.
        /// </summary>
        int deltaTime = 1;

        /// <summary>
        /// Builds the fixed navigation lists and the FKIK auto-repeat timers. InitializeComponent
        /// runs first because the lists hold the controls it creates. The button, pressed-button
        /// and panel lists must keep the same length, since the loops index all of them up to
        /// navPanelBtnList.Count.
        /// </summary>
        public DeviceView2_0()
        {

            InitializeComponent();

            this.DataContext = Global.deviceVM_2;


            navPanelBtnList = new List<Button>();
            navPanelBtnPressed_List = new List<Button>();
            navBordersList = new List<Border>();
            iconsMarginsList = new List<ThiknessContainer>();
            imagesSources = new List<string>();
            navPanelWidthList = new List<float>();
            infoTextBoxList = new List<TextBox>();

            // ClickPanelBtn uses a button's Tag as an index into these lists, so each button's
            // position here must equal its Tag, and the order must match navPanelBtnPressed_List,
            // navPanelWidthList and imagesSources.
            navPanelBtnList.Add(MessagesBtn);
            navPanelBtnList.Add(SettingsBtn);
            navPanelBtnList.Add(SensorsEditBtn);
            navPanelBtnList.Add(InfoBtn);
            navPanelBtnList.Add(ArchiveMeasureBtn);
            //навигация по кнопкам фкик
            navPanelBtnList.Add(FkikBtn);

            navPanelBtnList.Add(FrimwareUpdtBtn);

            // Widths in the same index order as the buttons; for example, opening the info panel
            // (index 3) sets the side column to 775.
            navPanelWidthList.Add(390); //сообщения
            navPanelWidthList.Add(420); //настройки
            navPanelWidthList.Add(0);   // won't be used
            navPanelWidthList.Add(775); //информация

            navPanelWidthList.Add(1110); //журнал температур
            //ширина панели для кнопок яерхних фкик
            navPanelWidthList.Add(1110);

            navPanelWidthList.Add(650); //обновление прошивки

            navPanelBtnPressed_List.Add(MessageBtn_Pressed);
            navPanelBtnPressed_List.Add(SettingsBtn_Pressed);
            navPanelBtnPressed_List.Add(SensorsEditBtn_Pressed);
            navPanelBtnPressed_List.Add(InfoBtn_Pressed);
            navPanelBtnPressed_List.Add(ArchiveMeasureBtn_Pressed);
            //при нажатии
            navPanelBtnPressed_List.Add(Fkik_Pressed);

            navPanelBtnPressed_List.Add(FrimwareUpdtBtn_Pressed);

            navBordersList.Add(MessagesPanel);
            navBordersList.Add(SensorsEditPanel);
            navBordersList.Add(SettingsPanel);
            navBordersList.Add(InfoPanel);
            navBordersList.Add(ArchiveMeasurePanel);

            navBordersList.Add(FkikPanel);

            navBordersList.Add(FrimwareUpdtPanel);

            // The commentary box is added last on purpose: SetIsInfoEdited gives the last entry
            // different margins.
            infoTextBoxList.Add(ObjectPlaceText);
            infoTextBoxList.Add(DeviceNameText);
            infoTextBoxList.Add(OrganizationNameText);
            infoTextBoxList.Add(CabinetNameText);
            infoTextBoxList.Add(CommentaryTextBox);


            // Repeats the FKIK increment every 100 ms while the plus button is held. The click
            // handler applies one step and starts the timer; Button_MouseUp stops it.
            incrementTimer = new System.Windows.Threading.DispatcherTimer();
            incrementTimer.Interval = TimeSpan.FromMilliseconds(100);
            incrementTimer.Tick += (s, e) => { ApplyFkikSettingsIncrement(); };

            // Same auto-repeat for the minus button, stopped by the same mouse-up handler.
            decrementTimer = new System.Windows.Threading.DispatcherTimer();
            decrementTimer.Interval = TimeSpan.FromMilliseconds(100);
            decrementTimer.Tick += (s, e) => { ApplyFkikSettingsDecrement(); };
        }

        /// <summary>
        /// Binds the event journal list and its filter combo box to the events view model, then
        /// fills the icon margin pairs and the icon paths. The lists are appended to, so
        /// EnableAllButtons finds the right icon only at positions 0 to 6 filled by the first call.
        /// </summary>
        public void Init()
        {
            this.DataContext = Global.deviceVM_2;

            // Главный журнал событий, из GlobalViewModel
            EmergencySignList.ItemsSource = Global.eventsVM_2.AllLogsFiltered;

            EmergencyFilter.ItemsSource = Global.eventsVM_2.EmergencyEventsFilter;
            EmergencyFilter.DataContext = Global.eventsVM_2.emergencyFilterDataContext;

            //Margin кнопок навигаци по умолч.(зум)
            Thickness maxThickness = new Thickness();
            Thickness minThickness = new Thickness();
            maxThickness = new Thickness(10, 15, 10, 11);
            minThickness = new Thickness(10, 15, 10, 11);

            // Each pair holds the normal and the small margin of one icon; the first four pairs
            // use the same value for both.
            iconsMarginsList.Add(new ThiknessContainer(maxThickness, minThickness));

            maxThickness = new Thickness(5, 5, 5, 5);
            minThickness = new Thickness(5, 5, 5, 5);
            iconsMarginsList.Add(new ThiknessContainer(maxThickness, minThickness));

            maxThickness = new Thickness(7, 7, 7, 7);
            minThickness = new Thickness(7, 7, 7, 7);
            iconsMarginsList.Add(new ThiknessContainer(maxThickness, minThickness));

            maxThickness = new Thickness(10, 15, 10, 5);
            minThickness = new Thickness(10, 15, 10, 5);
            iconsMarginsList.Add(new ThiknessContainer(maxThickness, minThickness));

            maxThickness = new Thickness(20, 5, 5, 5);
            minThickness = new Thickness(15, 5, 5, 5);
            iconsMarginsList.Add(new ThiknessContainer(maxThickness, minThickness));


            // One icon per nav button, in the same order as navPanelBtnList, because
            // EnableAllButtons indexes this list by button position.
            imagesSources.Add("/Resources/Images/group323.svg");
            imagesSources.Add("/Resources/Images/group312.svg");
            imagesSources.Add("/Resources/Images/edit_big.svg");
            imagesSources.Add("/Resources/Images/info_big.svg");
            //Кнопка перехода в архив измерений
            imagesSources.Add("/Resources/Images/archive_measure.svg");

            //Кнопка настроек фкик  
            imagesSources.Add("/Resources/Images/setting.svg");

            //Кнопка входа в режим обновления прошивки
            imagesSources.Add("/Resources/Images/cloud.svg");
        }

        /// <summary>
        /// Opens a session on the device page: shows the footer and status controls, resets
        /// navigation, lays out groups and unbound sensors from the view model and loads the saved
        /// view configuration. With a real device it then sets the firmware base version, connects
        /// Modbus, subscribes CompleteTaskHandler and starts the config download and the main poll
        /// thread; if the device reports FKIK mode, the FKIK panel is opened through the normal
        /// click path. StopDeviceView removes the handlers added here, so the two must be called in
        /// pairs.
        /// </summary>
        public void StartDeviceView()
        {
            Global.mainWindowView.ShowDeviceView();
            Global.mainWindowView.OnlineOfflineBtn.Visibility = Visibility.Visible;
            // Footer text is the device name, a line break, then "№" and the serial number, e.g. a
            // serial of 1234 gives "Name\n№1234 ".
            string str = Global.MelissaData.NameStr + "\n№" + Global.MelissaData.SerialNumber.ToString() + " ";
            Global.mainWindowView.SetDeviceFotterText(str);
            Global.mainWindowView.TempSensorValue.Visibility = Visibility.Visible;
            // In emulation there is no device clock or serial to show, so that footer block is
            // hidden.
            if (Global.IsEmulation)
            {
                Global.mainWindowView.TimeAndSerialMelissa.Visibility = Visibility.Hidden;
            }
            else
            {
                Global.mainWindowView.TimeAndSerialMelissa.Visibility = Visibility.Visible;
            }
            Global.mainWindowView.ShowDeviceFooterText();
            ShowEditSensorsMode(false);

            //скрыть панели, показать все кнопки
            if (!Global.deviceVM_2.IsFKIKEnabled)
            {
                HideAllPanels();
                EnableAllButtons();
            }
            TestConfigBlock.Visibility = Visibility.Visible;

            // -1 matches the closed state set above, so the next nav click opens a panel instead
            // of closing one.
            pressedBtnIndex = -1;
            Global.deviceVM_2.AuthorizationTimer = 0;

            Global.eventsVM_2.InitFiltersRes();

            // A new layout grid per session; GroupsGrid_Drop hands moved groups to it.
            logicGrid = new GroupsLogicGrid();

            ViewGroups(Global.deviceVM_2.ListOfGroups);
            ViewNotBindedSensors(Global.deviceVM_2.AllSensorsList);
            // Runs after ViewGroups has created the group controls, so the saved view
            // configuration is applied to controls that already exist.
            Global.deviceVM_2.LoadViewConfig_FromFile();

            Global.deviceVM_2.GetActualFirmWareVersions();
            // Everything in this block talks to the device, so emulation skips the connection and
            // the downloads entirely.
            if (!Global.IsEmulation)
            {
                // 1) Сначала — базовая версия из моделя (если есть)
                Global.deviceVM_2.ApplyDeviceBaseFirmwareVersion(Global.MelissaData?.FirmwareVersionStr);

                // 2) Затем манифест — объединит базу со списком манифеста
                Global.deviceVM_2.InitModbus();
                // Added on each start and removed in StopDeviceView; CompleteUploadConfig calls
                // Stop then Start, which leaves exactly one subscription.
                ModbusMelissa2_0.CompleteTaskEvent += CompleteTaskHandler;
                // The download result arrives later through CompleteTaskHandler and
                // CompleteConfigDownload, which enables the nav buttons and rebuilds the groups.
                Global.deviceVM_2.StartDownloadConfig();
                Global.deviceVM_2.StartMainModbusThread();
            }

            // StopDeviceView removes a new delegate for the same method; delegates compare by
            // target and method, so that removal matches this one.
            SensorsGroupControl.DropDownSensorEvent += new SensorsGroupControl.DropDownEventHandler(DropSensor);

            if (Global.IsEmulation == false)
            {
                // Opening the panel through ClickPanelBtn goes through the same steps as a user
                // click, including the settings snapshot and RebootWithFKIK.
                if (Global.deviceVM_2.modbusMelissa.CheckIsFKIKEnabled())
                {
                    Global.deviceVM_2.IsFKIKEnabled = true;
                    ClickPanelBtn(FkikBtn, null);
                }

                // Lets CancelTestAndExit finish waiting; the test code is expected to clear this
                // flag while a test runs.
                Global.deviceVM_2.IsCanLogOut = true;
            }

        }

        /// <summary>
        /// Loads the next page of the system journal when the list is scrolled within 15 pixels of
        /// its end. Nothing happens when nothing is scrollable, the full log is already in, in
        /// emulation, or while a page is loading. The continuation runs on the UI thread captured
        /// here, clears the guard and, if the view is still near the bottom, re-enters to fetch
        /// another page. Example: ScrollableHeight 500 and VerticalOffset 490 leave 10, which is
        /// below 15, so a page of 10 records is requested.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            // ScrollableHeight 0 means the list fits without scrolling, which would otherwise
            // count as being at the bottom and start loading.
            if (scrollViewer != null && scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset < 15 && scrollViewer.ScrollableHeight != 0 && !Global.deviceVM_2.FullLogDownloaded && !Global.IsEmulation && !_isLoadingMoreLogs)
            {
                _isLoadingMoreLogs = true;
                // FromCurrentSynchronizationContext runs the continuation on the dispatcher, so
                // the flag and the scroll viewer are touched only from the UI thread.
                Global.deviceVM_2.GetAnotherLogsAsync(recordsForDownload).ContinueWith(_ =>
                {
                    _isLoadingMoreLogs = false;
                    if (scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset < 15)
                    {
                        // Если всё еще близко к низу, рискуем вызвать снова
                        ScrollViewer_ScrollChanged(sender, e);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Same paging as the system journal for the telecontrol journal, with its own guard and
        /// completion flag.
        /// </summary>
        private void ScrollViewerTeleControl_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer != null && scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset < 15 && scrollViewer.ScrollableHeight != 0 && !Global.deviceVM_2.FullTeleControlLogDownloaded && !Global.IsEmulation && !_isLoadingMoreTeleControlLogs)
            {
                _isLoadingMoreTeleControlLogs = true;
                Global.deviceVM_2.GetAnotherTeleControlLogsAsync(recordsForDownload).ContinueWith(_ =>
                {
                    _isLoadingMoreTeleControlLogs = false;
                    if (scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset < 15)
                    {
                        // Если всё еще близко к низу, рискуем вызвать снова
                        ScrollViewerTeleControl_ScrollChanged(sender, e);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
        /// <summary>
        /// Ends the session: hides the device status controls, detaches the task and drop handlers,
        /// clears the events and stops their poll thread, empties the groups canvas, resets the
        /// signal pin and closes Modbus before clearing the device view model.
        /// </summary>
        public void StopDeviceView()
        {
            Global.mainWindowView.OnlineOfflineBtn.Visibility = Visibility.Hidden;
            Global.mainWindowView.TempSensorValue.Visibility = Visibility.Hidden;
            // Removing a handler that was never added leaves the event unchanged, so this line has
            // no effect when only CompleteTaskEvent was subscribed.
            ModbusMelissa2_0.CompleteDownloadConfig -= new ModbusMelissa2_0.SuccesDownloadConfig(CompleteConfigDownload);
            ModbusMelissa2_0.CompleteTaskEvent -= CompleteTaskHandler;
            SensorsGroupControl.DropDownSensorEvent -= new SensorsGroupControl.DropDownEventHandler(DropSensor);

            Global.eventsVM_2.ClearEvents();
            // Clearing this flag makes the archive panel and the scaling buttons request the
            // archive again in the next session.
            Global.eventsVM_2.isArchiveMeasureDownloaded = false;
            Global.eventsVM_2.StopThreadPoll();
            Global.mainWindowView.HideDeviceView();
            Global.mainWindowView.HideDeviceFooterText();
            SetNoneSignalization();

            // The group controls are rebuilt by ViewGroups on the next StartDeviceView.
            GroupsGrid.Children.Clear();

            Global.deviceVM_2.CloseModbus();
            Global.deviceVM_2.Clear();

        }


        /// <summary>
        /// Routes the finished Modbus task to its completion method; tasks not listed here are
        /// ignored. Each completion method checks CompletedTask again and returns early for any
        /// other task.
        /// </summary>
        public void CompleteTaskHandler()
        {
            switch (ModbusMelissa2_0.CompletedTask)
            {
                case ModbusTask.DOWNLOAD_CONFIG:
                    // Завершить загрузку конфига
                    CompleteConfigDownload();
                    break;
                case ModbusTask.DOWNLOAD_LOG:
                    // Загрузка логов
                    CompleteLogDownload();
                    break;
                case ModbusTask.DOWNLOAD_ARCHIVE_MEASURE:
                    // Загрузка архива измерений
                    CompleteArchiveMeasureDownload();
                    break;
                case ModbusTask.UPLOAD_CONFIG:
                    // Загрузка конфига в прибор
                    CompleteUploadConfig();
                    break;
            }
        }

        /// <summary>
        /// On success, closes the progress dialog, builds the model from the raw config bytes,
        /// enables every nav button, lays out the groups, loads the saved view configuration and
        /// requests the journals, interface parameters and device firmware versions. On failure it
        /// replaces the progress dialog with an error dialog. The banner check runs only on the
        /// first download after a search.
        /// </summary>
        public void CompleteConfigDownload()
        {
            if (ModbusMelissa2_0.CompletedTask != ModbusTask.DOWNLOAD_CONFIG) return;
            if (ModbusMelissa2_0.CompletedTaskCode == TaskCompleteCode.SUCCESS)
            {
                //Закрыть модальное окно
                Global.mainWindow_VM.CloseModalDialog();
                //Переводим конфиг из массива байт в класс
                Global.deviceVM_2.InitModelFromConfig(Global.deviceVM_2.DeviceConfig);
                //Делаем кнопки активными
                for (int i = 0; i < navPanelBtnList.Count; i++)
                {
                    navPanelBtnList[i].IsEnabled = true;
                }
                ViewGroups(Global.deviceVM_2.ListOfGroups);
                Global.deviceVM_2.LoadViewConfig_FromFile();
                // Журналы сообщений и телеуправления, параметры связи и версии ПО прибора
                Global.deviceVM_2.LoadLog();
                Global.deviceVM_2.GetParamsInterfacesAndProtocols();
                Global.deviceVM_2.GetFirmWareVersionsFromDevice();

                if (IsAfterSearch)
                {
                    // The banner is due when it was never shown after a download or was last shown
                    // at least six months ago, relative temperature monitoring is off (in the
                    // common settings when groups have no individual settings, otherwise in every
                    // group), and FKIK is off. Example: last shown seven months ago, relative
                    // monitoring off everywhere, FKIK off, gives true.
                    bool isBannerNeeded = (!Global.deviceVM_2.IsDiifSafeBannerShowAfterDwnld || Global.deviceVM_2.LastDiffSafeBannerDateAfterDwnld.AddMonths(6) <= DateTime.Now)
                        && ((!Global.deviceVM_2.SensorsCommonSettings.IsRelativeTempOn && !Global.deviceVM_2.IsIndividSettingsGroup)
                            || (Global.deviceVM_2.IsIndividSettingsGroup && !Global.deviceVM_2.ListOfGroups.GroupList.Any(r => r.SensorIndividSettings.IsRelativeTempOn)))
                        && !Global.deviceVM_2.IsFKIKEnabled;

                    // ShowDiffSafeBanner returning true sends the user to the settings that the
                    // banner is about.
                    if (isBannerNeeded && DiffSafeBanner.ShowDiffSafeBanner(false))
                    {
                        // Settings is panel 1; clicking its button while that panel is already
                        // open would close it, hence the check.
                        if (pressedBtnIndex != 1) ClickPanelBtn(SettingsBtn, null);

                        // Скроллим в начало
                        ScrollSettingsView.ScrollToTop();

                        StartBothRectanglesFlashing();
                    }
                    // Later config downloads in the same session skip the banner check.
                    IsAfterSearch = false;
                }

            }
            else
            {
                Global.mainWindow_VM.CloseModalDialog();
                Global.mainWindow_VM.ShowModalDialog("m_DownloadingConfigError");
            }
        }

        private void ClickPanelBtn_Test(object sender, RoutedEventArgs e)
        {
        }



        /// <summary>
        /// Closes the progress dialog in every case and marks the events as downloaded only on
        /// success.
        /// </summary>
        public void CompleteLogDownload()
        {
            if (ModbusMelissa2_0.CompletedTask != ModbusTask.DOWNLOAD_LOG) return;
            Global.mainWindow_VM.CloseModalDialog();
            if (ModbusMelissa2_0.CompletedTaskCode == TaskCompleteCode.SUCCESS)
            {
                Global.eventsVM_2.isEventsDownloaded = true;
            }
        }

        /// <summary>
        /// On success, marks the archive as downloaded and resumes sensor polling; on failure only
        /// the dialog is closed.
        /// </summary>
        public void CompleteArchiveMeasureDownload()
        {
            if (ModbusMelissa2_0.CompletedTask != ModbusTask.DOWNLOAD_ARCHIVE_MEASURE) return;
            Global.mainWindow_VM.CloseModalDialog();
            if (ModbusMelissa2_0.CompletedTaskCode == TaskCompleteCode.SUCCESS)
            {
                Global.eventsVM_2.isArchiveMeasureDownloaded = true;
                Global.deviceVM_2.StartSensorsPolling();
            }
        }

        /// <summary>
        /// On success, saves the config to a local file, saves the view layout only when at least
        /// one group exists, then restarts the session with StopDeviceView and StartDeviceView, so
        /// the config is downloaded again from the device. The device name is copied from the info
        /// model before the restart so the new footer shows it. On failure an error dialog replaces
        /// the progress dialog.
        /// </summary>
        public void CompleteUploadConfig()
        {
            if (ModbusMelissa2_0.CompletedTask != ModbusTask.UPLOAD_CONFIG) return;
            if (ModbusMelissa2_0.CompletedTaskCode == TaskCompleteCode.SUCCESS)
            {
                Global.deviceVM_2.SaveConfigToFile();
                if (Global.deviceVM_2.ListOfGroups.GroupList.Count > 0)
                {
                    Global.deviceVM_2.SaveViewConfig_ToFile();
                }
                Global.deviceVM_2.InitMelissaConnData();
                // Modbus is closed here before StopDeviceView, which also calls CloseModbus.
                Global.deviceVM_2.CloseModbus();
                StopDeviceView();
                Global.MelissaData.NameStr = Global.deviceVM_2.InfoModel.DeviceName;
                StartDeviceView();
            }
            else
            {
                Global.mainWindow_VM.CloseModalDialog();
                Global.mainWindow_VM.ShowModalDialog("m_UploadConfig_Error");
            }
        }

        /// <summary>
        /// Loop that, every deltaTime seconds, writes a random temperature to each sensor of each
        /// group and advances the authorization timer. rand.Next(200, 1000) yields 200 to 999,
        /// divided by 10 that is 20.0 to 99.9. The method is async void, so it runs on the caller's
        /// context and returns at the first await; Logout ends it by clearing isPollInited.
        /// </summary>
        public async void Poll()
        {
            if (isPollInited == true) return;
            isPollInited = true;
            Random rand = new Random();
            while (isPollInited)
            {

                //Использовать для обновления модели опроса измерений


                for (int i = 0; i < Global.deviceVM_2.GroupsCount; i++)
                {
                    for (int y = 0; y < Global.deviceVM_2.GetGroup(i).SensorsCount; y++)
                    {
                        float newTempValue = rand.Next(200, 1000) / 10f;
                        Global.deviceVM_2.ListOfGroups.GetGroup(i).SensorsList[y].Temperature = newTempValue;
                    }
                }
                await Task.Delay(TimeSpan.FromMilliseconds(deltaTime * 1000));

                Global.deviceVM_2.CheckAuthTimer(deltaTime);
            }
        }
        /// <summary>
        /// Shows the panel at the clicked index and hides every other one; Hidden keeps each
        /// panel's layout space.
        /// </summary>
        private void ShowPanel(int clickedBtnIndex)
        {
            for (int i = 0; i < navPanelBtnList.Count; i++)
            {
                bool isHidden = i == clickedBtnIndex ? false : true;
                if (isHidden == false)
                {
                    navBordersList[i].Visibility = Visibility.Visible;
                }
                else
                {
                    navBordersList[i].Visibility = Visibility.Hidden;
                }
            }
        }
        /// <summary>
        /// Collapses the side column to zero width and hides every panel and every pressed twin.
        /// The normal buttons are not touched, so callers follow this with EnableAllButtons.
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
        /// Puts every nav button back to enabled, visible, the NavPanelBtn style and its original
        /// icon, and hides each pressed twin. FindResource throws when the style is missing from
        /// application resources.
        /// </summary>
        public void EnableAllButtons()
        {
            for (int i = 0; i < navPanelBtnList.Count; i++)
            {
                navPanelBtnList[i].IsEnabled = true;

                navPanelBtnList[i].Visibility = Visibility.Visible;

                Style style = System.Windows.Application.Current.FindResource("NavPanelBtn") as Style;

                navPanelBtnList[i].Style = style;
                navPanelBtnPressed_List[i].Visibility = Visibility.Hidden;
                (navPanelBtnList[i].Content as SvgViewbox).Source = new Uri("pack://application:,,," + imagesSources[i]);

            }
        }
        /// <summary>
        /// Swaps only the button at exceptedBtn for its pressed twin; the other buttons keep the
        /// state EnableAllButtons left them in.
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
            }
        }
        private void TestChangeTemperature(object sender, RoutedEventArgs e)
        {
        }

        private void DropSensor()
        {
        }

        public SensorsGroupControl droppedSensGroupControl;


        /// <summary>
        /// Toggles the panel of the clicked nav button. Clicking the open panel's button closes it,
        /// with extra steps when leaving the edit, messages or FKIK panels; clicking another button
        /// closes FKIK first if it is open, then opens the new panel, sizes the side column and
        /// starts any download the panel needs. Panel indices used here: 0 messages, 1 settings, 2
        /// sensor edit, 4 measurement archive, 5 FKIK.
        /// </summary>
        private void ClickPanelBtn(object sender, RoutedEventArgs e)
        {
            Button senderBtn = (Button)sender;
            int clickedBtnIndex = Convert.ToInt32(senderBtn.Tag);
            // Any panel change ends info editing, so the info text boxes are disabled again.
            SetIsInfoEdited(false);

            if (pressedBtnIndex == clickedBtnIndex) //Если эта кнопка нажата - отжать ее и убрать все панели
            {

                if (pressedBtnIndex == 2) //Если мы уходим из вкладки редактирования - сохраняем новые координаты, и выходим из режима редактирования
                {
                    Global.deviceVM_2.SetEditMode(false);
                    ShowEditSensorsMode(false);
                }
                // Clears the flag set when the messages panel opened, so the journal is treated as
                // no longer shown.
                if (pressedBtnIndex == 0)
                {
                    Global.eventsVM_2.isEventsJournalsShown = false;
                }

                //настройки фкик
                if (pressedBtnIndex == 5)
                {
                    // Compares the live FKIK settings with the snapshot taken when the panel
                    // opened.
                    if (tempFkikSettings.CheckIsChanged(Global.deviceVM_2.FkikSettings))
                    {
                        // Saving changed FKIK settings needs access level 3; otherwise the
                        // password dialog opens and the method returns with the panel still open
                        // and pressedBtnIndex unchanged.
                        if (Global.deviceVM_2.AccessLevel != 3)
                        {
                            Global.mainWindow_VM.ShowModalDialog("m_InputServicePassword");
                            return;
                        }

                        WindowDialogResult result = YesNoModalDialog.ShowYesNoModalDialog();

                        // Close keeps the FKIK panel open without writing or rebooting.
                        if (result == WindowDialogResult.Close)
                        {
                            return;
                        }
                        if (result == WindowDialogResult.Confirm)
                        {
                            // Confirm writes the whole config, takes the saved settings as the new
                            // snapshot and reboots the device out of FKIK mode after 3 seconds on
                            // a pool thread.
                            WriteConfig_Click(null, null);
                            tempFkikSettings.CopySettingsFkik(Global.deviceVM_2.FkikSettings);
                            Task.Factory.StartNew(new Action(() =>
                            {
                                System.Threading.Thread.Sleep(3000);
                                Global.deviceVM_2.modbusMelissa.RebootWithoutFkik();
                            }));
                        }
                        else if (result == WindowDialogResult.NotConfirm)
                        {
                            // NotConfirm puts the snapshot back into the live settings, then
                            // reboots out of FKIK mode at once.
                            Global.deviceVM_2.FkikSettings.CopySettingsFkik(tempFkikSettings);
                            Global.deviceVM_2.modbusMelissa.RebootWithoutFkik();
                        }
                    }
                    else
                    {
                        // Nothing changed, so the device only needs to leave FKIK mode.
                        Global.deviceVM_2.modbusMelissa.RebootWithoutFkik();
                    }
                }
                // Common close path: side column to zero, normal buttons back, no panel pressed,
                // test block shown again.
                HideAllPanels();
                EnableAllButtons();
                pressedBtnIndex = -1;
                TestConfigBlock.Visibility = Visibility.Visible;
            }
            else
            {
                if (pressedBtnIndex == 5)
                {
                    // Runs the FKIK close path through a recursive call. If the user cancelled in
                    // there, pressedBtnIndex is still 5 and the new panel is not opened.
                    ClickPanelBtn(FkikBtn, null);
                    if (pressedBtnIndex == 5) return;
                }
                // Set before the FKIK check below, which puts it back to -1 if FKIK mode cannot be
                // entered.
                pressedBtnIndex = clickedBtnIndex;
                TestConfigBlock.Visibility = Visibility.Collapsed;
                //настройки фкик. Получаем FkikSettings кнопки, сэйвим. 
                //Новые настройки заливаются только при нажатии кнопки записи новых настроек
                if (pressedBtnIndex == 5)
                {
                    // A fresh snapshot object, so later edits to the live settings do not reach it
                    // through a shared reference.
                    tempFkikSettings = new Melissa.Model.FkikSettings();
                    tempFkikSettings.CopySettingsFkik(Global.deviceVM_2.FkikSettings);
                    // When the device cannot be put into FKIK mode the panel is not opened and
                    // nothing is pressed.
                    if (Global.deviceVM_2.RebootWithFKIK() == false)
                    {
                        pressedBtnIndex = -1;
                        return;
                    }
                }
                // Resets the button of the previously open panel before the new one is marked
                // pressed.
                EnableAllButtons();
                ShowPanel(pressedBtnIndex);

                DisableButtons_ExceptOne(pressedBtnIndex);

                (senderBtn.Content as SvgViewbox).Source = new Uri("pack://application:,,,/Resources/Images/contur1010.svg");

                if (pressedBtnIndex == 2) //если мы нажимаем на кнопку режима редактирования - переходим в режим редактирования
                {
                    // The edit panel uses no side column, so the groups canvas gets the full
                    // width.
                    DeviceView_tag.ColumnDefinitions[1].Width = new GridLength(0);
                    ShowEditSensorsMode(true);
                    Global.deviceVM_2.SetEditMode(true);
                }
                else
                {
                    // For example, the messages panel (index 0) gets a 390-wide column.
                    DeviceView_tag.ColumnDefinitions[1].Width = new GridLength(navPanelWidthList[pressedBtnIndex]);
                    ShowEditSensorsMode(false);
                    Global.deviceVM_2.SetEditMode(false);
                }
                if (pressedBtnIndex == 0 && !Global.IsEmulation)
                {
                    Global.eventsVM_2.isEventsJournalsShown = true;
                    // Journal download only with a real device; the flag set above is cleared
                    // again when this panel closes.
                    Global.deviceVM_2.GetEventsLog();
                }
                if (pressedBtnIndex == 4 && !Global.IsEmulation) //Архив измерений
                {
                    // The events poll thread is stopped before the archive request;
                    // CompleteArchiveMeasureDownload resumes sensor polling after a successful
                    // download.
                    Global.eventsVM_2.StopThreadPoll();
                    Global.deviceVM_2.GetArchiveMeasure();
                }
            }

        }

        // Добавление группы
        private SensorsGroupControl addGroupControlToView(int groupIndex)
        {
            // Creates a control bound to the group at groupIndex, picks the standard or user view
            // and appends it to GroupsGrid. Its position is left to the caller, which sets Margin.
            SensorsGroup group = Global.deviceVM_2.GetGroup(groupIndex);
            SensorsGroupControl gc = new SensorsGroupControl();
            gc.DataContext = group;

            if (group.IsUserGroup == false)
            {
                gc.InitStandartGroupView(group);
            }
            else
            {
                gc.InitUserGroupView(group);
            }
            GroupsGrid.Children.Add(gc);
            return gc;
        }

        /// <summary>
        /// Removes the strip control whose bound sensor equals the given one, compared with ==.
        /// </summary>
        public void DeleteSensorFromNotBindedList(Sensor sensor)
        {
            for (int i = 0; i < NotBindedSensorsView.Children.Count; i++)
            {
                Sensor sensorInView = (Sensor)((SensorControl)NotBindedSensorsView.Children[i]).DataContext;
                if (sensorInView == sensor)
                {
                    NotBindedSensorsView.Children.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Codes 0 to 3 ask for a standard group of (code + 1) * 2 sensors, so 0 gives 2 and 3
        /// gives 8; any other code asks for a user group of one sensor. Returns the new control, or
        /// null when the view model refuses the group.
        /// </summary>
        private SensorsGroupControl AddNewGroup(int code)
        {
            if (code >= 0 && code < 4)
            {
                if (Global.deviceVM_2.addSensorEditGroup(false, (code + 1) * 2))
                {
                    // The view model appends the new group, so its index is Count - 1.
                    return addGroupControlToView(Global.deviceVM_2.ListOfGroups.Count - 1);
                }
            }
            else
            {
                if (Global.deviceVM_2.addSensorEditGroup(true, 1))
                {
                    return addGroupControlToView(Global.deviceVM_2.ListOfGroups.Count - 1);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a preview control for dragging from the add-groups panel. Its group is never
        /// added to the model; it only gives the preview the same shape as the group AddNewGroup
        /// will create.
        /// </summary>
        private SensorsGroupControl addDragEffectGroup(int code)
        {

            SensorsGroupControl gc = new SensorsGroupControl();
            SensorsGroup group = new SensorsGroup();
            // Code 4 is the single-sensor user group; any other code adds two sensors per loop
            // pass, so code 2 gives 6 sensors, as AddNewGroup does.
            if (code == 4)
            {
                group.SensorsList.Add(new Sensor());
                group.IsUserGroup = true;
            }
            else
            {
                for (int i = 0; i < code + 1; i++)
                {
                    group.SensorsList.Add(new Sensor());
                    group.SensorsList.Add(new Sensor());
                    group.IsUserGroup = false;
                }
            }

            gc.DataContext = group;

            if (group.IsUserGroup == false)
            {
                gc.InitStandartGroupView(group);
            }
            else
            {
                gc.InitUserGroupView(group);
            }

            return gc;
        }

        /// <summary>
        /// Adds a group from a button click; the new control keeps its default margin because no
        /// position is given.
        /// </summary>
        private void AddGroupPanelBtn(object sender, RoutedEventArgs e)
        {
            int code = Convert.ToInt32(((Button)sender).Tag);

            AddNewGroup(code);
        }

        /// <summary>
        /// Waits for a running test to stop before Logout closes the session it uses.
        /// </summary>
        private async void LogoutBtn(object sender, RoutedEventArgs e)
        {
            // Ждём, пока тест завершится (если он запущен)
            await CancelTestAndExit();

            Logout();
        }


        /// <summary>
        /// Returns at once when no test is running. Otherwise it resets both test buttons, cancels
        /// the shared token source, waits one second for the test loop to see the cancellation,
        /// then checks IsCanLogOut every second and completes once it is true. The waiting runs on
        /// a pool thread through Task.Run, so the UI stays responsive while awaiting it.
        /// </summary>
        public async Task CancelTestAndExit()
        {
            if (Global.deviceVM_2.IsTestStarted == false) return;
            SensorBtnTest.IsEnabled = true;
            SensorBtnTest.Content = "Датчики";
            BaseBtnTest.Content = "База";
            BaseBtnTest.IsEnabled = true;

            // Просим метод StartTest() остановиться
            // и ждём, пока он действительно завершится
            await Task.Run(async () =>
            {
                // Вызываем Cancel
                _cancellationTokenSource?.Cancel();

                // Ждём, пока внутри метода StartTest() сработает
                // условие `if (_cancellationToken.IsCancellationRequested) break;`
                // и отработает блок finally
                await Task.Delay(1000);
               while (Global.deviceVM_2.IsCanLogOut == false)
               {
                  await Task.Delay(1000);
               }
            });
        }
        /// <summary>
        /// Leaves the device: clears emulation mode, found devices, the archive sensors and the
        /// per-session banner flag, resets the config header versions, stops the session, empties
        /// both journals with their completion flags, stops Poll and navigates back to the search
        /// page, which starts a new search.
        /// </summary>
        public void Logout()
        {
            Global.IsEmulation = false;
            Global.deviceSearchVM.FoundDevices.Clear();
            if (Global.deviceVM_2.ListArchiveMeasureSensors != null)
            {
                Global.deviceVM_2.ListArchiveMeasureSensors.Clear();
            }

            Global.deviceVM_2.IsBannerProtocolsShownInSession = false;

            // The config header versions are static, so they are reset here to keep the next
            // device from starting with this one's version.
            ConfigContainer.original.header.version = 0;
            ConfigContainerVer1.original.header.version = 0;

            StopDeviceView();
            Global.deviceVM_2.SystemJournalMessageList.Clear();
            Global.deviceVM_2.TeleControlJournalMessageList.Clear();
            // Both flags are cleared, so the scroll paging of the next session fetches journals
            // from the start.
            Global.deviceVM_2.FullLogDownloaded = Global.deviceVM_2.FullTeleControlLogDownloaded = false;
            isPollInited = false;




            ((Frame)Application.Current.MainWindow.FindName("MainViewArea")).Navigate(Global.deviceSearchView);
            Global.deviceSearchView.Logout_StartSearch();
            // Stops the global timer after the search page has been started.
            Global.timer.Stop();
            Global.MelissaConnection = MelissaType.None;
        }

        /// <summary>
        /// Layout helper for moved groups, recreated by each StartDeviceView.
        /// </summary>
        GroupsLogicGrid logicGrid;



        /// <summary>
        /// Отображение группы в режиме максимального удаления
        /// </summary>
        /// <param name="listOfGroups"></param>
        public void ViewGroups(ListOfSensorsGroups listOfGroups)
        {
            // Adds a control for every group and, unless groups come from the config file, lays
            // them out four per row. x walks across the row adding each width plus 30; after four
            // groups x returns to 0 and y moves down by the tallest height seen so far plus 30.
            int col = 0;
            int row = 0;
            int x = 0;
            int y = 0;
            int maxHeight = 0;
            for (int i = 0; i < listOfGroups.Count; i++)
            {
                SensorsGroupControl gc = addGroupControlToView(i);
                if (isGroupsSetupFromConfigFile == true) continue;
                // Fifth, ninth, … group starts a new row.
                if (col >= 4)
                {
                    col = 0;
                    x = 0;
                    y = y + maxHeight + MARGIN_TOP_SENS_GROUP;
                    row++;
                }

                
                // Example with groups 200 wide and 100 high: margins are (30, 30), (260, 30),
                // (490, 30), (720, 30); the fifth goes to (30, 160), since y becomes 0 + 100 + 30.
                gc.Margin = new Thickness((x + MARGIN_LEFT_SENS_GROUP), y + MARGIN_TOP_SENS_GROUP, 0, 0);
                x = x + (int)gc.Width + MARGIN_LEFT_SENS_GROUP;

                // maxHeight is not reset per row, so row spacing follows the tallest group so far.
                if ((int)gc.Height > maxHeight)
                {
                    maxHeight = (int)gc.Height;
                }
                col++;

            }

        }
        /// <summary>
        /// Отображение еще не привязанных датчиков
        /// </summary>
        public void ViewNotBindedSensors(List<Sensor> associateList)
        {
            // Rebuilds the strip of unbound sensors in three passes: deleted-from-config sensors
            // first, then unbound sensors from associateList that are not shown yet, then removal
            // of controls whose sensor left the list. The label is shown only when the strip is
            // not empty.
            NotBindedSensorsView.Children.Clear();
            // The increment step leaves i at 0, so each pass handles the first item and
            // RemoveAt(0) drops it; the loop ends when DeletetFromConfigSensors is empty, each
            // item shown once at the front of the strip.
            for (int i = 0; i < Global.deviceVM_2.DeletetFromConfigSensors.Count; i--, i++)
            {
                SensorControl sensorControl = new SensorControl();
                sensorControl.DataContext = Global.deviceVM_2.DeletetFromConfigSensors[i];
                sensorControl.Index = Global.deviceVM_2.DeletetFromConfigSensors[i].Index.ToString();
                sensorControl.SetDeletedFromConfigStyle();
                Thickness margin = new Thickness(10, 0, 0, 8);
                sensorControl.Margin = margin;
                NotBindedSensorsView.Children.Add(sensorControl);

                Global.deviceVM_2.DeletetFromConfigSensors.RemoveAt(i);
            }

            // Only sensors not bound to a group are shown; matching is by MAC address.
            for (int i = 0; i < associateList.Count; i++)
            {
                if (associateList[i].IsBindedToGroup == false)
                {
                    bool isFound = false;
                    for (int y = 0; y < NotBindedSensorsView.Children.Count; y++)
                    {
                        Sensor sensor = (Sensor)((SensorControl)NotBindedSensorsView.Children[y]).DataContext;
                        // A sensor already shown keeps its control; only its association request
                        // count is refreshed.
                        if (sensor.MacAddress == associateList[i].MacAddress)
                        {
                            sensor.AssocReqCount = associateList[i].AssocReqCount;
                            isFound = true;
                        }
                    }

                    if (isFound == false)
                    {
                        SensorControl sensorControl = new SensorControl();
                        sensorControl.DataContext = associateList[i];
                        sensorControl.Index = associateList[i].Index.ToString();
                        sensorControl.SetNotBindedStyle();
                        Thickness margin = new Thickness(10, 0, 0, 10);
                        sensorControl.Margin = margin;
                        // Определяем позицию для вставки
                        int insertPosition = -1;
                        // The insert position is the sensor's index in FirstReqSensorsList, so the
                        // strip keeps the order in which sensors were first seen.
                        for (int j = 0; j < Global.deviceVM_2.FirstReqSensorsList.Count; j++)
                        {
                            if (Global.deviceVM_2.FirstReqSensorsList[j].MacAddress == associateList[i].MacAddress)
                            {
                                insertPosition = j;
                                break;
                            }
                        }

                        // Если позиция не найдена, добавляем в конец
                        if (insertPosition == -1)
                        {
                            NotBindedSensorsView.Children.Add(sensorControl);
                        }
                        else
                        {
                            // Вставляем на найденную позицию
                            if (insertPosition == 0)
                            {
                                NotBindedSensorsView.Children.Insert(0, sensorControl);
                            }
                            else
                            {
                                // The position is clamped to the current child count, so a sensor
                                // seen first at index 5 in a strip of 3 is appended at 3.
                                NotBindedSensorsView.Children.Insert(Math.Min(insertPosition, NotBindedSensorsView.Children.Count), sensorControl);
                            }
                        }
                    }
                }
            }

            // Собираем индексы датчиков, которые необходимо удалить из View

            List<int> AssocIndexesForDel = new List<int>();

            // Third pass: collect strip positions whose sensor MAC is missing from associateList.
            for (int i = 0; i < NotBindedSensorsView.Children.Count; i++)
            {
                bool isFound = false;

                for (int j = 0; j < associateList.Count; j++)
                {
                    // Проверяем совпадение по MacAddress
                    if (((Sensor)((SensorControl)NotBindedSensorsView.Children[i]).DataContext).MacAddress == associateList[j].MacAddress)
                    {
                        isFound = true;
                        break;
                    }
                }

                Sensor s = (Sensor)((SensorControl)NotBindedSensorsView.Children[i]).DataContext;

                // Controls whose sensor comes from the config stay even when the sensor is absent
                // from associateList.
                if(isFound == false && true && s.isFromConfig == false)
                {
                    AssocIndexesForDel.Add(i);
                }
            }

            // Удаляем датчики, сдвигая индекс на число уже удалённых
            for (int i = 0; i < AssocIndexesForDel.Count; i++)
            {
                // Indices were collected in ascending order, so each earlier removal shifts the
                // rest down by one: collected [1, 3] gives RemoveAt(1) then RemoveAt(2).
                NotBindedSensorsView.Children.RemoveAt(AssocIndexesForDel[i] - i);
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
        /// Removes the control bound to the given sensor and drops the sensor from
        /// AssociateReqSensorsList in emulation or from ManualSensorsList with a real device, the
        /// lists AddSensor_BtnClick adds to.
        /// </summary>
        public void RemoveSensorControl_FromNotBindedList(Sensor sensor)
        {
            for (int i = 0; i < NotBindedSensorsView.Children.Count; i++)
            {
                Sensor sensorFromList = (Sensor)((SensorControl)NotBindedSensorsView.Children[i]).DataContext;
                if (sensorFromList == sensor)
                {
                    NotBindedSensorsView.Children.RemoveAt(i);
                    if (Global.IsEmulation)
                    {
                        Global.deviceVM_2.AssociateReqSensorsList.Remove(sensorFromList);
                    }
                    else
                    {
                        Global.deviceVM_2.ManualSensorsList.Remove(sensorFromList);
                    }
                }
            }
        }

        private void ChangeIconsMargin(bool isEditSensorsMode)
        {
        }
        /// <summary>
        /// Switches the groups area in or out of edit mode. The global flag is set first because
        /// AdjustNotBindedPanel reads it to size the unbound-sensors row.
        /// </summary>
        private void ShowEditSensorsMode(bool isEditSensorsMode)
        {
            Global.isEditSensorsMode = isEditSensorsMode;
            if (isEditSensorsMode == true)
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
        /// Sizes the unbound-sensors row: 190 with a horizontal scroll bar and 170 without in edit
        /// mode, 0 outside it. Also called on every scroll change of that panel, so the row grows
        /// when the bar appears.
        /// </summary>
        private void AdjustNotBindedPanel()
        {
            var horizontalScrollBarVisibility = NotBindedSensorsPanel.ComputedHorizontalScrollBarVisibility;
            if (Global.isEditSensorsMode == true)
            {
                if (NotBindedSensorsView.Children.Count != 0)
                {
                    AssocSensorsText.Visibility = Visibility.Visible;
                }
                if (horizontalScrollBarVisibility == Visibility.Visible)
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
        /// <summary>
        /// Shows or hides both calendars together.
        /// </summary>
        private void CalendarSetVisible(Calendar calendarFrom, Calendar calendarTo, bool isVisible)
        {
            if (isVisible == true)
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
        /// Runs the first selection of a filter combo box only: records the index, applies the
        /// filter and hooks a click handler on each generated item container, then marks the combo
        /// box so later selections skip this. Removing before adding keeps one handler per item.
        /// Items without a generated container return null and are skipped.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            FilterDataContext filterData = (FilterDataContext)comboBox.DataContext;

            if (filterData.wasEventsAdded == false)
            {
                int selectedIndex = comboBox.SelectedIndex;
                int tag = Convert.ToInt32(comboBox.Tag);
                filterData.prevSelectedIndex = selectedIndex;
                Global.eventsVM_2.SetSelected(tag, selectedIndex);

                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    ComboBoxItem item = (ComboBoxItem)comboBox.ItemContainerGenerator.ContainerFromIndex(i);
                    if (item != null)
                    {
                        item.PreviewMouseLeftButtonDown -= ComboboxItemFiltersClick;
                        item.PreviewMouseLeftButtonDown += ComboboxItemFiltersClick;
                    }
                }

                filterData.wasEventsAdded = true;
            }
        }

        private void ShowUserGuide(object sender, RoutedEventArgs e)
        {
            Global.deviceVM_2.ShowUserGuide();
        }

        /// <summary>
        /// In emulation the config is exported to a file and the session ends; cancelling the save
        /// dialog keeps the session open. With a real device the safe-settings banner check runs
        /// first: if the banner is due and ShowDiffSafeBanner returns true, the user is sent to the
        /// settings panel and nothing is written; in every other case the config is uploaded.
        /// </summary>
        private void WriteConfig_Click(object sender, RoutedEventArgs e)
        {
            if (Global.IsEmulation == true)
            {
                Global.deviceVM_2.CheckIsConfigChanged();
                bool isConfigExported = ExportConfig();
                if (isConfigExported == false)
                {
                    return;
                }
                Logout();
                return;
            }

            // Same banner rule as after a download, but with the write-time flag and date, so each
            // has its own six-month interval.
            bool isBannerNeeded = (!Global.deviceVM_2.IsDiifSafeBannerShow || Global.deviceVM_2.LastDiffSafeBannerDate.AddMonths(6) <= DateTime.Now)
                && ((!Global.deviceVM_2.SensorsCommonSettings.IsRelativeTempOn && !Global.deviceVM_2.IsIndividSettingsGroup)
                    || (Global.deviceVM_2.IsIndividSettingsGroup && !Global.deviceVM_2.ListOfGroups.GroupList.Any(r => r.SensorIndividSettings.IsRelativeTempOn)))
                && !Global.deviceVM_2.IsFKIKEnabled;

            if (isBannerNeeded)
            {
                if (DiffSafeBanner.ShowDiffSafeBanner(false))//dontShowAgainToday
                {
                    if (pressedBtnIndex != 1) ClickPanelBtn(SettingsBtn, null);
                    // Скроллим в начало
                    ScrollSettingsView.ScrollToTop();
                    StartBothRectanglesFlashing();
                }
                else WriteConfigToDevice();
            }
            else WriteConfigToDevice();
        }

        /// <summary>
        /// Builds the config bytes from the model and starts the upload; the result arrives in
        /// CompleteUploadConfig through CompleteTaskHandler.
        /// </summary>
        private static void WriteConfigToDevice()
        {
            Global.deviceVM_2.InitConfigFromModel();
            Global.deviceVM_2.StartUploadConfig(Global.deviceVM_2.DeviceConfig.ToByteArray(1));
        }

        /// <summary>
        /// Draws attention to the relative-temperature settings by flashing two outline rectangles
        /// and a text together.
        /// </summary>
        private void StartBothRectanglesFlashing()
        {
            FlashStroke(FirstFlashingRectangle);
            FlashStroke(SecondFlashingRectangle);
            FlashTextForeground(DiffTextBlock);
        }
        /// <summary>
        /// Flashes a rectangle's outline from gray to green with opacity, stroke width and height
        /// pulsing in step. Each animation lasts 500 ms and auto-reverses, so one cycle is 1 s and
        /// five repeats last 5 s. Nothing happens when either brush resource is missing.
        /// </summary>
        private void FlashStroke(System.Windows.Shapes.Rectangle rectangle)
        {
            // 1) Получаем "серую" кисть (например, GrayLineSeparatorMedium)
            var graySB = this.TryFindResource("GrayLineSeparatorMedium") as SolidColorBrush;
            // 2) Получаем зелёную кисть из ресурсов
            var greenSB = this.TryFindResource("MainViewGreen") as SolidColorBrush;

            if (graySB == null || greenSB == null)
                return;

            // 3) Создаём копию серой кисти, чтобы её НЕ «замораживать»
            //    (иначе Freezable нельзя анимировать)
            var localStrokeBrush = new SolidColorBrush(graySB.Color);

            // 4) Присваиваем это в rectangle.Stroke (localStrokeBrush)
            rectangle.Stroke = localStrokeBrush;

            // 5) Теперь анимируем Color у копии
            ColorAnimation colorAnim = new ColorAnimation
            {
                From = graySB.Color,
                To = greenSB.Color,
                Duration = TimeSpan.FromMilliseconds(500),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(5)
            };

            // Opacity swings between 0.2 and 1.0 in step with the color.
            DoubleAnimation opacityAnim = new DoubleAnimation
            {
                From = 0.2,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(500),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(5)
            };

            DoubleAnimation thicknessAnim = new DoubleAnimation
            {
                From = 1.0,
                To = 3.0,
                Duration = TimeSpan.FromMilliseconds(500),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(5)
            };

            // Добавляем анимацию увеличения высоты
            DoubleAnimation heightAnim = new DoubleAnimation
            {
                From = rectangle.Height > 0 ? rectangle.Height : 1.0, // защита от нулевого исходного значения
                To = (rectangle.Height > 0 ? rectangle.Height : 1.0) + 2.0, // увеличиваем на 2 пикселя
                Duration = TimeSpan.FromMilliseconds(500),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(5)
            };

            // Анимируем именно localStrokeBrush.Color
            localStrokeBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnim);

            // Анимируем rectangle.Opacity
            rectangle.BeginAnimation(OpacityProperty, opacityAnim);
            
            // Stroke width goes from 1 to 3 and back. An unset Height is NaN, and NaN > 0 is
            // false, so the height animation then runs from 1.0 to 3.0.
            rectangle.BeginAnimation(Shape.StrokeThicknessProperty, thicknessAnim);
            
            // Анимируем высоту прямоугольника
            rectangle.BeginAnimation(HeightProperty, heightAnim);
        }

        /// <summary>
        /// Flashes a text's color from the yellow resource to green and back five times over 5 s,
        /// on a local copy of the brush.
        /// </summary>
        private void FlashTextForeground(TextBlock textBlock)
        {
            // Получаем исходную кисть и целевую (зелёный)
            var originalBrush = this.TryFindResource("MainViewYellow2") as SolidColorBrush;
            var greenBrush = this.TryFindResource("MainViewGreen") as SolidColorBrush;

            if (originalBrush == null || greenBrush == null)
                return;

            // Создаём копию исходной кисти, чтобы не «замораживать» оригинал
            var localTextBrush = new SolidColorBrush(originalBrush.Color);

            // Присваиваем копию свойству Foreground
            textBlock.Foreground = localTextBrush;

            // Анимация Color у копии кисти
            var colorAnim = new ColorAnimation
            {
                From = originalBrush.Color,
                To = greenBrush.Color,
                Duration = TimeSpan.FromMilliseconds(500),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(5)
            };

            // Анимируем Color у copied brush
            localTextBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnim);
        }

        /// <summary>
        /// Shared input filter; the overheat and delay boxes below use the same handler.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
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


        /// <summary>
        /// Enables or disables the info text boxes and adjusts their spacing: 5 below each box
        /// while editing, 0 otherwise; the last box, the commentary, gets its own top margin of 10
        /// while editing and 15 otherwise.
        /// </summary>
        private void SetIsInfoEdited(bool isEdited)
        {
            isInfoEdited = isEdited;
            int i = 0;
            infoTextBoxList.ForEach((item) => //перебираем все тексты в панели информации
            {
                item.IsEnabled = isInfoEdited;
                if (i != (infoTextBoxList.Count - 1))
                {
                    if (isInfoEdited == true)
                    {
                        item.Margin = new Thickness(0, 0, 0, 5);
                    }
                    else
                    {
                        item.Margin = new Thickness(0, 0, 0, 0);
                    }
                }
                else
                {
                    if (isInfoEdited == true) //костыль
                    {
                        item.Margin = new Thickness(-2, 10, 0, 0);
                    }
                    else
                    {
                        item.Margin = new Thickness(-2, 15, 0, 0);
                    }
                }
                i++;
            });
        }

        /// <summary>
        /// Toggles info editing; ClickPanelBtn turns it off on any panel change.
        /// </summary>
        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            isInfoEdited = !isInfoEdited;
            SetIsInfoEdited(isInfoEdited);
        }


        public void TimeSync_Button_Click()
        {
            Global.deviceVM_2.StartTimeSync();
        }

        private void ResetSignalization_Button_Click(object sender, RoutedEventArgs e)
        {
            Global.deviceVM_2.ResetSignalization();
        }

        /// <summary>
        /// Uploads the config straight away, without the banner check done by WriteConfig_Click.
        /// </summary>
        private void ApplySettingsButton_Click(object sender, RoutedEventArgs e)
        {
            Global.deviceVM_2.InitConfigFromModel();
            Global.deviceVM_2.StartUploadConfig(Global.deviceVM_2.DeviceConfig.ToByteArray(1));
        }
        /// <summary>
        /// Modbus addresses run from 1 to 247, so input outside that range is rejected while
        /// typing.
        /// </summary>
        private void ModbussAddr_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            InputValidation.PreviewTextInputHandler(sender, e);
            InputValidation.RangeInputValidation_Max(sender, e, 1, 247);
        }

        private void Protocols_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            InputValidation.PreviewTextInputHandler(sender, e);
        }

        private void TextBox_LostFocus(object sender, TextChangedEventArgs e)
        {
            Console.WriteLine("TextChanged");
        }

        /// <summary>
        /// Forces a text box into [min, max] when it loses focus. Empty text becomes min without a
        /// dialog. Only the part before the first space is parsed, so a unit suffix is ignored:
        /// "150 °C" with max 130 becomes "130" and shows the range dialog. Text that does not parse
        /// becomes min with the dialog; a value in range is left as typed.
        /// </summary>
        private void CheckTextRangeInput_LostFocus(object textBox, int min, int max)
        {
            TextBox box = (TextBox)textBox;
            if (box.Text.Length == 0)
            {
                box.Text = min.ToString();
                return;
            }
            int value = 0;
            if (int.TryParse(box.Text.Split(' ')[0], out value) == true)
            {

                if (value < min)
                {
                    box.Text = min.ToString();
                    Global.mainWindow_VM.ShowModalDialog("m_RangeError");
                }
                if (value > max)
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
        /// Empty text becomes "0" when the box loses focus.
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
        /// Limits come from the common settings, in Celsius or Fahrenheit depending on the selected
        /// scale; the warning and relative handlers below work the same way.
        /// </summary>
        private void OverheatEmrgency_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM_2.SensorsCommonSettings.IsCelsiumScale == true)
            {
                CheckTextRangeInput_LostFocus(sender, Global.deviceVM_2.SensorsCommonSettings.MinEmergencyOverheat, Global.deviceVM_2.SensorsCommonSettings.MaxEmergencyOverheat);
                return;
            }
            CheckTextRangeInput_LostFocus(sender, Global.deviceVM_2.SensorsCommonSettings.MinEmergencyOverheat_Farh, Global.deviceVM_2.SensorsCommonSettings.MaxEmergencyOverheat_Farh);
        }
        private void OverheatWarning_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM_2.SensorsCommonSettings.IsCelsiumScale == true)
            {
                CheckTextRangeInput_LostFocus(sender, Global.deviceVM_2.SensorsCommonSettings.MinWarningOverheat, Global.deviceVM_2.SensorsCommonSettings.MaxWarningOverheat);
                return;
            }
            CheckTextRangeInput_LostFocus(sender, Global.deviceVM_2.SensorsCommonSettings.MinWarningOverheat_Farh, Global.deviceVM_2.SensorsCommonSettings.MaxWarningOverheat_Farh);
        }
        private void OverheatRelative_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM_2.SensorsCommonSettings.IsCelsiumScale == true)
            {
                CheckTextRangeInput_LostFocus(sender, Global.deviceVM_2.SensorsCommonSettings.MinRelativeOverheat, Global.deviceVM_2.SensorsCommonSettings.MaxRelativeOverheat);
                return;
            }
            CheckTextRangeInput_LostFocus(sender, Global.deviceVM_2.SensorsCommonSettings.MinRelativeOverheat_Farh, Global.deviceVM_2.SensorsCommonSettings.MaxRelativeOverheat_Farh);
        }
        /// <summary>
        /// The delay limits are in minutes and do not depend on the scale.
        /// </summary>
        private void OverheatEmrgencyTimeDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, Global.deviceVM_2.SensorsCommonSettings.MinEmergencyOverheatDelay_Minutes, Global.deviceVM_2.SensorsCommonSettings.MaxEmergencyOverheatDelay_Minutes);
        }
        private void OverheatWarningTimeDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, Global.deviceVM_2.SensorsCommonSettings.MinWarningOverheatDelay_Minutes, Global.deviceVM_2.SensorsCommonSettings.MaxWarningOverheatDelay_Minutes);
        }
        private void OverheatRelativeTimeDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, Global.deviceVM_2.SensorsCommonSettings.MinRelativeOverheatDelay_Minutes, Global.deviceVM_2.SensorsCommonSettings.MaxRelativeOverheatDelay_Minutes);
        }
        private void ReportInterval_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, Global.deviceVM_2.SensorsCommonSettings.MinReportingInteval_Seconds, Global.deviceVM_2.SensorsCommonSettings.MaxReportingInteval_Seconds);
        }
        /// <summary>
        /// Fixed ranges for the protocol fields; 0 to 65535 for the TCP port matches the 16-bit
        /// port range.
        /// </summary>
        private void AddressASDU_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 1, 65535);
        }
        private void Timeout_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 50, 2000);
        }
        private void ApertureTemp_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 1, 20);
        }
        private void BackScan_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 0, 360);
        }
        private void WaitTimeSync_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 0, 6000);
        }
        private void Timeout_t_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 1, 255);
        }
        private void MaxDiff_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 1, 32767);
        }
        private void SyncSNTP_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 60, 86400);
        }
        private void BtTimeout_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 0, 720);
        }
        private void TCPPort_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, 0, 65535);
        }
        private void ComboBox_PreviewMouseBtn(object sender, MouseButtonEventArgs e)
        {
        }
        public void ChangeDeegreesScale()
        {
        }


        /// <summary>
        /// The signal pin shows the device state as a color: failure, overheat (red), warning
        /// (yellow) or none (transparent).
        /// </summary>
        public void SetFailureSign()
        {
            SignalizationPin.Fill = Application.Current.FindResource("NonSignalizationBrush") as Brush;
        }
        public void SetOverheatSign()
        {
            SignalizationPin.Fill = Application.Current.FindResource("MainViewRed") as Brush;
        }
        public void SetWarningSign()
        {
            SignalizationPin.Fill = Application.Current.FindResource("MainViewYellow2") as Brush;
        }
        public void SetNoneSignalization()
        {
            SignalizationPin.Fill = Application.Current.FindResource("TransparentBrush") as Brush;
        }

        /// <summary>
        /// Clicking the already selected filter item clears the filter (-1); clicking another item
        /// selects it. prevSelectedIndex remembers the choice for the next click.
        /// </summary>
        private void ComboboxItemFiltersClick(object sender, MouseButtonEventArgs args)
        {
            ComboBoxItem item = (ComboBoxItem)sender;
            ComboBox comboBox = ItemsControl.ItemsControlFromItemContainer(item) as ComboBox;
            EventsFilterItem itemData = item.DataContext as EventsFilterItem; //почему то он дефолтно в пустом виде приходит         
            FilterDataContext filterData = (FilterDataContext)comboBox.DataContext;
            int combTag = Convert.ToInt32(comboBox.Tag);

            if (filterData.prevSelectedIndex == itemData.index)
            {
                //refresh comboboxes only (log data will be same)
                Global.eventsVM_2.SetSelected(combTag, -1);
                filterData.prevSelectedIndex = -1;

            }
            else
            {
                filterData.prevSelectedIndex = itemData.index;
                //changed comboboxes only (log data will be same)
                Global.eventsVM_2.SetSelected(combTag, itemData.index);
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

        /// <summary>
        /// Only a dragged existing group is handled here; its new place is computed by the layout
        /// grid from the drop point.
        /// </summary>
        private void GroupsGrid_Drop(object sender, DragEventArgs e)
        {
            if (Global.draggedItem != DRAGGED_ITEM.DRAG_GROUP) return;

            Grid gridSender = (Grid)sender;

            Point gridPos = e.GetPosition(gridSender);

            logicGrid.SetPostitionOfGroup(SensorsGroupControl.dragStartedGroupControl, gridPos);
        }

        /// <summary>
        /// Returns the overlap of the two groups' borders as rectangles built from their margins;
        /// Rect.Intersect gives Rect.Empty when they do not overlap.
        /// </summary>
        private Rect isIntersect(SensorsGroupControl target, SensorsGroupControl current)
        {
            var targetRect = new Rect(
                target.Margin.Left,
                target.Margin.Top,
                target.MainBorder.Width,
                target.MainBorder.Height);

            var currentRect = new Rect(
                current.Margin.Left,
                current.Margin.Top,
                current.MainBorder.Width,
                current.MainBorder.Height);

            var intersection = Rect.Intersect(targetRect, currentRect);
            return intersection;
        }

        /// <summary>
        /// Recursion counter for MoveGroups, reset to 0 by GroupsGrid_Drop2 before each drop.
        /// </summary>
        int moveGroupsCalls = 0;

        /// <summary>
        /// Pushes every group that overlaps targetGroup down or to the right, 30 past its edge,
        /// then repeats for each moved group so chains of overlaps are resolved. The dropped group
        /// itself is never moved, and after 64 calls in one drop the method returns without
        /// checking, which ends the recursion.
        /// </summary>
        public void MoveGroups(SensorsGroupControl targetGroup)
        {
            moveGroupsCalls++;

            if (moveGroupsCalls >= 64)
            {
                return;
            }


            var targetRect = new Rect(
                targetGroup.Margin.Left,
                targetGroup.Margin.Top,
                targetGroup.MainBorder.Width,
                targetGroup.MainBorder.Height);

            for (int i = 0; i < GroupsGrid.Children.Count; i++)
            {
                // Other children of the grid, such as the drag preview, are not
                // SensorsGroupControl and are skipped.
                if (GroupsGrid.Children[i].GetType() != typeof(SensorsGroupControl)) continue;

                var currentGroup = (SensorsGroupControl)GroupsGrid.Children[i];

                if (currentGroup == targetGroup || currentGroup == droppedSensGroupControl) continue;
                var currentRect = new Rect(
                currentGroup.Margin.Left,
                currentGroup.Margin.Top,
                currentGroup.MainBorder.Width,
                currentGroup.MainBorder.Height);

                var intersection = Rect.Intersect(targetRect, currentRect);

                if (intersection.IsEmpty == false)
                {
                    // Example: target at (30, 30), 200 wide; overlapping group at (100, 50), 200
                    // wide. topDistance = 50 - 30 = 20, rightDistance = 300 - 230 = 70; 70 < 20 is
                    // false, so the group moves right to x = 30 + 200 + 30 = 260 and keeps y = 50.
                    var topDistance = (int)currentRect.Y - (int)targetRect.Y;
                    var rightDistance = (int)(currentRect.X + currentRect.Width) - (int)(targetRect.X + targetRect.Width);

                    if (rightDistance < topDistance) //вниз
                    {
                        // Moved below: x unchanged, y = target bottom + 30.
                        currentGroup.Margin = new Thickness(currentRect.X, targetRect.Y + targetRect.Height + 30, 0, 0);
                    }
                    else //вправо
                    {
                        currentGroup.Margin = new Thickness(targetRect.X + (int)targetRect.Width + 30, currentRect.Y, 0, 0);
                    }

                    MoveGroups(currentGroup);
                }

            }
        }

        /// <summary>
        /// Handles every drop on the groups canvas. The drop point is clamped to at least 30 on
        /// both axes and cut to whole pixels, e.g. (12.7, 85.4) becomes (30, 85). A new group is
        /// created at that point, a moved group is placed there, and either one then pushes
        /// overlapping groups aside; a dragged sensor is removed from its group.
        /// </summary>
        private void GroupsGrid_Drop2(object sender, DragEventArgs e)
        {
            Grid gridSender = (Grid)sender;
            Point gridPos = e.GetPosition(gridSender);
            DraggedContext dataContext = (DraggedContext)e.Data.GetData(typeof(DraggedContext));
            if (gridPos.X < 30) gridPos.X = 30;
            if (gridPos.Y < 30) gridPos.Y = 30;
            gridPos.X = (int)gridPos.X;
            gridPos.Y = (int)gridPos.Y;
            if (Global.draggedItem == DRAGGED_ITEM.DRAG_ADD_GROUP)
            {
                int code = dataContext.tag;
                SensorsGroupControl gc = AddNewGroup(code);
                // AddNewGroup returns null when the view model refuses the group, and then nothing
                // is placed.
                if (gc != null)
                {
                    gc.Margin = new Thickness(gridPos.X, gridPos.Y, 0, 0);
                    droppedSensGroupControl = gc;
                    moveGroupsCalls = 0;
                    MoveGroups(gc);
                }
            }
            else if (Global.draggedItem == DRAGGED_ITEM.DRAG_GROUP)
            {
                SensorsGroupControl.dragStartedGroupControl.Margin = new Thickness(gridPos.X, gridPos.Y, 0, 0);
                droppedSensGroupControl = SensorsGroupControl.dragStartedGroupControl;
                moveGroupsCalls = 0;
                MoveGroups(SensorsGroupControl.dragStartedGroupControl);
            }
            else if (Global.draggedItem == DRAGGED_ITEM.DRAG_SENSOR)
            {
                Global.draggedSensor.DeleteSensor_Drop();
            }
        }
        /// <summary>
        /// Starts dragging a new group from the add-groups panel. A hidden preview control is added
        /// to the canvas and DoDragDrop blocks until the drop ends, so the preview is removed only
        /// after GroupsGrid_Drop2 has created the real group.
        /// </summary>
        private void AddSensorsGroup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Grid gridSender = (Grid)sender;

            int code = Convert.ToInt32(gridSender.Tag);

            Global.draggedItem = DRAGGED_ITEM.DRAG_ADD_GROUP;
            Global.isDraggedSmth = true;

            DraggedContext dContext = new DraggedContext();
            dContext.tag = code;
            SensorsGroupControl gc = addDragEffectGroup(code);
            Global.draggedGroup = gc;
            Global.draggedGroup.Visibility = Visibility.Hidden;
            GroupsGrid.Children.Add(gc);
            Console.WriteLine("Added groupControl");
            DragDrop.DoDragDrop(gridSender, dContext, DragDropEffects.Move);
            GroupsGrid.Children.Remove(gc);
        }
        private void DeviceGroupsGrid_MouseMove(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Moves the drag preview with the cursor: the new-group preview is made visible and
        /// follows the pointer, and a dragged sensor control is moved the same way.
        /// </summary>
        private void GroupsGrid_DragOver(object sender, DragEventArgs e)
        {
            if (Global.isDraggedSmth == true)
            {
                if (Global.draggedItem == DRAGGED_ITEM.DRAG_ADD_GROUP || Global.draggedItem == DRAGGED_ITEM.DRAG_GROUP)
                {
                    if (Global.draggedItem == DRAGGED_ITEM.DRAG_ADD_GROUP)
                        Global.draggedGroup.Visibility = Visibility.Visible;
                    Point point = e.GetPosition((Grid)sender);
                    //точка где рамка начинается. Добавить ++смещения курсора в окне
                    Global.draggedGroup.Margin = new Thickness(point.X, point.Y, 0, 0);
                }
                else if (Global.draggedItem == DRAGGED_ITEM.DRAG_SENSOR)
                {
                    Point point = e.GetPosition((Grid)sender);
                    Global.draggedSensor.Margin = new Thickness(point.X, point.Y, 0, 0);
                }
            }
        }

        /// <summary>
        /// Shows the active write button in place of the disabled one; HideConfigChangeAnim
        /// reverses this.
        /// </summary>
        public void ShowConfigChangeAnim()
        {
            WriteConfigBtn_Enabled.Visibility = Visibility.Visible;
            WriteConfigBtn_Disabled.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Lets through only text whose first character is a digit, or a lone minus sign.
        /// </summary>
        private void TempText_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!Char.IsDigit(e.Text, 0) && e.Text != "-") e.Handled = true;
        }
        /// <summary>
        /// The two ranges cover the same span: -30 °C is -22 °F and 130 °C is 266 °F.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM_2.IsCelsiumScale == true)
            {
                CheckTextRangeInput_LostFocus(sender, -30, 130);
                return;
            }
            CheckTextRangeInput_LostFocus(sender, -22, 266);
        }

        /// <summary>
        /// Same -40 to 23 range that the FKIK plus and minus buttons keep CapArrayDelta within.
        /// </summary>
        private void CapArray_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckTextRangeInput_LostFocus(sender, -40, 23);
        }
        private void Notv_LostFocus(object sender, RoutedEventArgs e)
        {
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
            CheckTextRangeInput_LostFocus(sender, 1, 10);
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
        /// A scroll change can show or hide the horizontal bar, so the row height is recomputed.
        /// </summary>
        private void NotBindedSensorsPanel_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            AdjustNotBindedPanel();
        }

        /// <summary>
        /// Drops everything after the first space when a box gains focus, so "85 °C" is edited as
        /// "85"; empty text is left alone.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if ((sender as TextBox).Text == null || (sender as TextBox).Text == "")
                return;
            (sender as TextBox).Text = (sender as TextBox).Text.Split(' ')[0];
        }

        /// <summary>
        /// Copies one field of the common sensor settings into every group's individual settings;
        /// the button Tag "0" to "11" picks the field, and any other Tag copies nothing.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            string tag = (sender as Button).Tag as string;
            if (tag != null)
            {
                switch (tag)
                {
                    case "0":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.OverheatEmergency = Global.deviceVM_2.SensorsCommonSettings.OverheatEmergency;
                        }
                        break;
                    case "1":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.EmergencyTimeDelay = Global.deviceVM_2.SensorsCommonSettings.EmergencyTimeDelay;
                        }
                        break;
                    case "2":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.OverheatWarning = Global.deviceVM_2.SensorsCommonSettings.OverheatWarning;
                        }
                        break;
                    case "3":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.WarningTimeDelay = Global.deviceVM_2.SensorsCommonSettings.WarningTimeDelay;
                        }
                        break;
                    case "4":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.RelativeOverheat = Global.deviceVM_2.SensorsCommonSettings.RelativeOverheat;
                        }
                        break;
                    case "5":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.RelativeTimeDelay = Global.deviceVM_2.SensorsCommonSettings.RelativeTimeDelay;
                        }
                        break;
                    case "6":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.IsB40mEnabled = Global.deviceVM_2.SensorsCommonSettings.IsB40mEnabled;
                        }
                        break;
                    case "7":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.TemperatureExcess = Global.deviceVM_2.SensorsCommonSettings.TemperatureExcess;
                        }
                        break;
                    case "8":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.TemperatureExcessAlarmDelay = Global.deviceVM_2.SensorsCommonSettings.TemperatureExcessAlarmDelay;
                        }
                        break;
                    case "9":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.IsWarningOn = Global.deviceVM_2.SensorsCommonSettings.IsWarningOn;
                        }
                        break;
                    case "10":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.IsRelativeTempOn = Global.deviceVM_2.SensorsCommonSettings.IsRelativeTempOn;
                        }
                        break;
                    case "11":
                        foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
                        {
                            group.SensorIndividSettings.IsTemperatureExcessOn = Global.deviceVM_2.SensorsCommonSettings.IsTemperatureExcessOn;
                        }
                        break;

                }
            }
        }

        /// <summary>
        /// Remembers the individual settings of the group at the button's Tag index for
        /// PasteClassButton_Click; a Tag that does not parse gives index 0.
        /// </summary>
        private void CopyClassButton_Click(object sender, RoutedEventArgs e)
        {
            int index;
            int.TryParse((sender as Button).Tag.ToString(), out index);
            Global.deviceVM_2.groupCopy = Global.deviceVM_2.ListOfGroups.GroupList[index].SensorIndividSettings;
        }
        /// <summary>
        /// Applies the remembered settings to the group at the button's Tag index; nothing happens
        /// before something was copied.
        /// </summary>
        private void PasteClassButton_Click(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM_2.groupCopy == null)
            { return; }

            int index;
            int.TryParse((sender as Button).Tag.ToString(), out index);
            Global.deviceVM_2.ListOfGroups.GroupList[index].SensorIndividSettings.SetSettings(Global.deviceVM_2.groupCopy);
        }

        /// <summary>
        /// Applies the common settings to every group's individual settings.
        /// </summary>
        private void PasteStandartBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var group in Global.deviceVM_2.ListOfGroups.GroupList)
            {
                group.SensorIndividSettings.SetSettings(Global.deviceVM_2.SensorsCommonSettings);
            }
        }

        /// <summary>
        /// Shows or hides one sensor curve and its gray connecting line. The Tag is 1-based, so Tag
        /// 3 controls lines[2]; InvalidatePlot(true) redraws the plot.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM_2.lines.Count == 0) return;//архив измерений не получен
            CheckBox checkBox = (sender as CheckBox);
            int index;
            int.TryParse(checkBox.Tag.ToString(), out index);
            Global.deviceVM_2.lines[index - 1].IsVisible = checkBox.IsChecked.Value;
            Global.deviceVM_2.lines[index - 1].lineConnGray.IsVisible = checkBox.IsChecked.Value;
            Global.deviceVM_2.ArchiveMeasureModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Shows or hides the curves of every sensor in the group at the Tag index, using each
        /// sensor's 1-based IndexInc, then redraws once.
        /// </summary>
        private void CheckGroup_Click(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM_2.lines.Count == 0) return;//архив измерений не получен
            CheckBox checkBox = (sender as CheckBox);
            int index;
            int.TryParse(checkBox.Tag.ToString(), out index);
            foreach (Sensor sensor in Global.deviceVM_2.ListOfGroups.GroupList[index].SensorsList)
            {
                Global.deviceVM_2.lines[sensor.IndexInc - 1].IsVisible = checkBox.IsChecked.Value;
                Global.deviceVM_2.lines[sensor.IndexInc - 1].lineConnGray.IsVisible = checkBox.IsChecked.Value;
            }
            Global.deviceVM_2.ArchiveMeasureModel.InvalidatePlot(true);

        }

        private void ExportPlotToCsv(object sender, RoutedEventArgs e)
        {
            // Without a downloaded archive, a download is requested first, with the poll paused
            // only around the request, and the export waits for the next press.
            if (Global.eventsVM_2.isArchiveMeasureDownloaded == false)
            {
                Global.mainWindow_VM.ShowModalDialog("m_NeedArchiveMeasure");
                Global.eventsVM_2.StopThreadPoll();
                Global.deviceVM_2.GetArchiveMeasure();
                Global.eventsVM_2.StartThreadPoll();
                return;
            }
            // Reached only with the archive already present; the view model builds the CSV from
            // it.
            Global.deviceVM_2.ExportPlotToCsv();
        }

        private void ExportConfigButton_Click(object sender, RoutedEventArgs e)
        {
            ExportConfig();
        }

        /// <summary>
        /// Saves the config bytes to a file chosen by the user. Returns true only when the file was
        /// written, false on cancel or on any error, which is logged. IsNeedStopForTime is set for
        /// the whole dialog and cleared in finally on every path.
        /// </summary>
        public bool ExportConfig()
        {
            Global.eventsVM_2.IsNeedStopForTime = true;
            try
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "CFG (*.cfg)|*.cfg|All files (*.*)|*.*";
                saveFileDialog.FileName = "MelissaConfig.cfg";

                if (saveFileDialog.ShowDialog() == true)
                {
                    string filePath = saveFileDialog.FileName;
                    byte[] outputConfigToFile = Global.deviceVM_2.ConfigToByte();
                    File.WriteAllBytes(filePath, outputConfigToFile);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Global.Logger.Error(ex.Message);
                return false;
            }
            finally
            {
                Global.eventsVM_2.IsNeedStopForTime = false;
            }
        }

        /// <summary>
        /// Loads a config file into the device config, and in emulation into the temporary config
        /// too, then rebuilds the group model and the canvas from it. Errors are logged and leave
        /// the view as it was; IsNeedStopForTime is held for the duration and cleared in finally.
        /// </summary>
        private void ImportConfigButton_Click(object sender, RoutedEventArgs e)
        {
            Global.eventsVM_2.IsNeedStopForTime = true;
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "CFG (*.cfg)|*.cfg|All files (*.*)|*.*";

                if (openFileDialog.ShowDialog() == true)
                {
                    byte[] importConfigFromFile = File.ReadAllBytes(openFileDialog.FileName);
                    Global.deviceVM_2.DeviceConfig.FromByteArray(importConfigFromFile, 0, importConfigFromFile.Length);
                    if (Global.IsEmulation)
                    {
                        Global.deviceVM_2.TempDeviceConfig.FromByteArray(importConfigFromFile, 0, importConfigFromFile.Length);
                    }
                    // The group list is cleared before InitModelFromConfig so the imported groups
                    // replace the old ones.
                    Global.deviceVM_2.ListOfGroups.Clear();
                    Global.deviceVM_2.InitModelFromConfig(Global.deviceVM_2.DeviceConfig);
                    // The canvas is cleared first because ViewGroups only appends controls.
                    GroupsGrid.Children.Clear();
                    ViewGroups(Global.deviceVM_2.ListOfGroups);
                }
            }
            catch (Exception ex)
            {
                Global.Logger.Error(ex.Message);
            }
            finally
            {
                Global.eventsVM_2.IsNeedStopForTime = false;
            }
        }

        /// <summary>
        /// Restores the temperature axis to 0 to 130.
        /// </summary>
        private void ScalingTempEdit_BttnClick(object sender, RoutedEventArgs e)
        {
            //return to default min max
            Global.deviceVM_2.MaxTemp = 130;
            Global.deviceVM_2.MinTemp = 0;
        }

        /// <summary>
        /// The date scale dialog opens right away; when the archive is missing, only its download
        /// is started.
        /// </summary>
        private void ScalingDateTime_BttnClick(object sender, RoutedEventArgs e)
        {
            CheckIsArchiveMeasureDownloaded();
            Global.mainWindow_VM.ShowModalEditScaleDateTime();
            return;
        }

        private void ReturnToDefaultDataScaleClick(object sender, RoutedEventArgs e)
        {
            CheckIsArchiveMeasureDownloaded();
            Global.deviceVM_2.ReturnToDefaultData();
        }
        private void ScalePerDayClick(object sender, RoutedEventArgs e)
        {
            CheckIsArchiveMeasureDownloaded();
            Global.deviceVM_2.ReturnPerDay();
            return;
        }
        private void ScalePerTenDaysClick(object sender, RoutedEventArgs e)
        {
            CheckIsArchiveMeasureDownloaded();
            Global.deviceVM_2.ReturnPerTenDays();
            return;
        }


        /// <summary>
        /// When the archive is missing, shows the notice and requests it with the events poll
        /// paused around the request; callers go on without waiting for the download.
        /// </summary>
        public void CheckIsArchiveMeasureDownloaded()
        {
            if (Global.eventsVM_2.isArchiveMeasureDownloaded == false)
            {
                Global.mainWindow_VM.ShowModalDialog("m_NeedArchiveMeasure");
                Global.eventsVM_2.StopThreadPoll();
                Global.deviceVM_2.GetArchiveMeasure();
                Global.eventsVM_2.StartThreadPoll();
            }
        }

        /// <summary>
        /// Sends the service password to the device only when it parses as an unsigned 16-bit
        /// number; other input, or any input in emulation, is ignored.
        /// </summary>
        private void InputPassService(object sender, RoutedEventArgs e)
        {
            if (Global.IsEmulation) return;
            ushort password;
            if (ushort.TryParse(SevicePass.Password, out password))
            {
                Global.deviceVM_2.modbusMelissa.CheckPassword(password, "m_PasswordCheck");

            }
        }

        /// <summary>
        /// One step on press, then repeated steps every 100 ms from the timer until mouse-up.
        /// </summary>
        private void ApplyFkikSettingsDecrement_BtnClick(object sender, MouseButtonEventArgs e)
        {
            ApplyFkikSettingsDecrement();

            // Запускаем таймер для повторяющегося вызова
            decrementTimer.Start();
        }

        private void ApplyFkikSettingsIncerment_BtnClick(object sender, MouseButtonEventArgs e)
        {
            ApplyFkikSettingsIncrement();
            incrementTimer.Start();

        }

        System.Windows.Threading.DispatcherTimer incrementTimer;
        System.Windows.Threading.DispatcherTimer decrementTimer;

        /// <summary>
        /// Raises CapArrayDelta by one up to 23 and sends the settings to the device; at 23 the
        /// unchanged settings are still sent. Nothing happens in emulation.
        /// </summary>
        private void ApplyFkikSettingsIncrement()
        {
            if (Global.IsEmulation) return;
            if (Global.deviceVM_2.FkikSettings.CapArrayDelta != 23)
            {
                Global.deviceVM_2.FkikSettings.CapArrayDelta += 1;
            }
            Global.deviceVM_2.modbusMelissa.ApplyFkikSettingsInDevice();
        }

        /// <summary>
        /// Lowers CapArrayDelta by one down to -40, then sends the settings, as the increment does.
        /// </summary>
        private void ApplyFkikSettingsDecrement()
        {
            if (Global.IsEmulation) return;
            if (Global.deviceVM_2.FkikSettings.CapArrayDelta != -40)
            {
                Global.deviceVM_2.FkikSettings.CapArrayDelta -= 1;
            }
            Global.deviceVM_2.modbusMelissa.ApplyFkikSettingsInDevice();
        }


        /// <summary>
        /// Stops both repeat timers, whichever button was held.
        /// </summary>
        private void Button_MouseUp(object sender, MouseButtonEventArgs e)
        {
            incrementTimer.Stop();
            decrementTimer.Stop();

        }

        /// <summary>
        /// Leaves FKIK mode without comparing or saving the settings, unlike closing the panel
        /// through its nav button.
        /// </summary>
        private void ExitFromFKIK_BtnClick(object sender, RoutedEventArgs e)
        {
            Global.deviceVM_2.modbusMelissa.RebootWithoutFkik();
            HideAllPanels();
            EnableAllButtons();
            pressedBtnIndex = -1;
        }

        /// <summary>
        /// Adds a sensor typed in by the user to the unbound strip unless its MAC is already known.
        /// In emulation it goes only to AssociateReqSensorsList; with a real device it must be
        /// absent from both lists and is added to both, ManualSensorsList being the one
        /// RemoveSensorControl_FromNotBindedList removes it from.
        /// </summary>
        private void AddSensor_BtnClick(object sender, RoutedEventArgs e)
        {
            Sensor sensor = AddSensorModalDialog.ShowAddSensorModalDialog();
            if (sensor != null)
            {
                if (Global.IsEmulation == true)
                {
                    if (Global.deviceVM_2.AssociateReqSensorsList.FirstOrDefault(r => r.MacAddress == sensor.MacAddress) == null)
                    {
                        Global.deviceVM_2.AssociateReqSensorsList.Add(sensor);
                        ViewNotBindedSensors(Global.deviceVM_2.AssociateReqSensorsList);
                    }
                }
                else
                {
                    if (Global.deviceVM_2.AssociateReqSensorsList.FirstOrDefault(r => r.MacAddress == sensor.MacAddress) == null && Global.deviceVM_2.ManualSensorsList.FirstOrDefault(r => r.MacAddress == sensor.MacAddress) == null)
                    {
                        Global.deviceVM_2.ManualSensorsList.Add(sensor);
                        Global.deviceVM_2.AssociateReqSensorsList.Add(sensor);
                        ViewNotBindedSensors(Global.deviceVM_2.AssociateReqSensorsList);
                    }
                }
            }
        }
        private void ReturnToDefault_BttnClick(object sender, RoutedEventArgs e)
        {
            // Set before ReturnSettingToDefault runs.
            Global.deviceVM_2.SensorsCommonSettings.IsB301Enabled = true;
            Global.deviceVM_2.ReturnSettingToDefault();
        }


        /// <summary>
        /// Token source of the running test, shared by both test buttons and CancelTestAndExit;
        /// null when no test runs.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource = null;

        /// <summary>
        /// First click starts the base test and turns this button into an abort button while the
        /// sensors button is disabled; the finally block restores both and disposes the token
        /// source whether the test ends, fails or is cancelled. A click while a test runs only
        /// requests cancellation, and the awaiting call does the cleanup.
        /// </summary>
        private async void BaseTestBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM_2.IsTestStarted == false)
            {
                SensorBtnTest.IsEnabled = false;
                BaseBtnTest.Content = "Прервать";
                _cancellationTokenSource = new CancellationTokenSource();
                try
                {
                    await Global.deviceVM_2.StartTest(TestMode.Base, _cancellationTokenSource.Token);

                }
                catch (OperationCanceledException)
                {

                }
                finally
                {
                    SensorBtnTest.IsEnabled = true;
                    _cancellationTokenSource.Dispose();
                    BaseBtnTest.Content = "База";
                    _cancellationTokenSource = null;
                }
                return;
            }
            _cancellationTokenSource?.Cancel();
            SensorBtnTest.IsEnabled = true;
            BaseBtnTest.Content = "База";
            BaseBtnTest.IsEnabled = true;
        }
        /// <summary>
        /// Same start and abort logic for the sensors test, with the roles of the two buttons
        /// swapped.
        /// </summary>
        private async void SensorsTestBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Global.deviceVM_2.IsTestStarted == false)
            {
                BaseBtnTest.IsEnabled = false;
                SensorBtnTest.Content = "Прервать";
                _cancellationTokenSource = new CancellationTokenSource();
                try
                {
                    await Global.deviceVM_2.StartTest(TestMode.Sensors, _cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {

                }
                finally
                {
                    BaseBtnTest.IsEnabled = true;
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                    SensorBtnTest.Content = "Датчики";
                }
                return;
            }
            _cancellationTokenSource?.Cancel();
            BaseBtnTest.IsEnabled = true;
            SensorBtnTest.IsEnabled = true;
            SensorBtnTest.Content = "Датчики";
        }
        private void PickTestConfig_Click(object sender, RoutedEventArgs e)
        {
            Global.deviceVM_2.ChooseTestConfig();
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Ctrl+click opens a file dialog for a firmware image (.enc or .img) and starts uploading
        /// the chosen file; plain clicks and emulation do nothing.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((Keyboard.IsKeyDown(Key.LeftCtrl) ||
                Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                if (!Global.IsEmulation)
                {
                    OpenFileDialog ofd = new OpenFileDialog()
                    {
                        Filter = "Поддерживаемые файлы (*.enc; *.img)|*.enc;*.img",
                        Title = "Выберите файл прошивки"
                    };
                    ofd.Multiselect = false;
                    if (ofd.ShowDialog() == true)
                    {
                        string path = ofd.FileName;
                        Global.deviceVM_2.StartUploadFirmwareFromFile(path);
                    }
                }
            }
        }

        #region Zooming

        // Границы масштабирования
        private const double ZoomStepFactor = 1.1;   // шаг изменения при щелчках/колесике (10%)
        /// <summary>
        /// Zoom stays between 20% and 200%; from 1.9 a step up gives min(2.0, 2.09) = 2.0.
        /// </summary>
        private const double MinScale = 0.2;       // 20% нижняя граница
        private const double MaxScale = 2.0;       // 200% верхняя граница

        /// <summary>
        /// Ctrl+wheel zooms by 10% per notch around the mouse; without Ctrl the event passes on and
        /// the view scrolls normally.
        /// </summary>
        private void GroupsScrollView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control)
                return;

            e.Handled = true;

            double currentScale = scaleTransform.ScaleX;
            double newScale = e.Delta > 0 ? currentScale * ZoomStepFactor : currentScale / ZoomStepFactor;
            // Example: scale 1.0 and a wheel up gives 1.1, the next gives 1.21; a wheel down from
            // 0.21 gives max(0.2, 0.19) = 0.2.
            newScale = Math.Max(MinScale, Math.Min(MaxScale, newScale));

            // Координаты мыши ОТНОСИТЕЛЬНО ZoomHost (то есть контента)
            Point mousePos = e.GetPosition(ZoomHost);

            // Центрируем зум в позиции мыши
            ZoomTo(newScale, mousePos);
        }

        /// <summary>
        /// Zooms in one step around the middle of the visible area.
        /// </summary>
        private void PlusScale_BtnClick(object sender, RoutedEventArgs e)
        {
            double currentScale = scaleTransform.ScaleX;
            double newScale = Math.Min(MaxScale, currentScale * ZoomStepFactor);

            // Координаты центра вьюпорта ОТНОСИТЕЛЬНО контента
            Point center = GetViewportCenterInContent();

            // Центрируем зум в центре вьюпорта
            ZoomTo(newScale, center);
        }

        /// <summary>
        /// Zooms out one step around the middle of the visible area.
        /// </summary>
        private void MinusScale_BtnClick(object sender, RoutedEventArgs e)
        {
            double currentScale = scaleTransform.ScaleX;
            double newScale = Math.Max(MinScale, currentScale / ZoomStepFactor);

            // Координаты центра вьюпорта ОТНОСИТЕЛЬНО контента
            Point center = GetViewportCenterInContent();

            // Центрируем зум в центре вьюпорта
            ZoomTo(newScale, center);
        }

        /// <summary>
        /// Изменяет масштаб так, чтобы точка contentFocus оставалась
        /// на том же месте Viewport до и после изменения.
        /// </summary>
        /// <param name="newScale">Новый коэффициент масштабирования</param>
        /// <param name="contentFocus">Точка в координатах КОНТЕНТА (ZoomHost) </param>
        private void ZoomTo(double newScale, Point contentFocus)
        {
            // Текущий масштаб
            double oldScale = scaleTransform.ScaleX;
            // Nothing changes when the scale is already at the new value, e.g. pressing plus again
            // at 2.0.
            if (Math.Abs(newScale - oldScale) < 0.0001)
                return;

            // Нам нужно, чтобы 'contentFocus' не "уехала"
            // когда масштабируем Content от oldScale до newScale.
            // Для этого делаем обратную е=интерполяцию (mapping) от старых координат к новым.

            // Шаг 1: вычисляем, где 'contentFocus' выглядит в трансформированной системе (до zoom).
            // Обозначим (tx, ty)
            // tx = (scrollOffsetX + focus.X) / oldScale
            // ty = (scrollOffsetY + focus.Y) / oldScale

            var sv = GroupsScrollView;

            // Сместим координаты фокуса относительно текущих оффсетов, потом сделаем
            // "деление" на oldScale — это даст нам "точку в той же масштабированной системе",
            // которая помещается в viewport перед зумом.
            double txOld = (sv.HorizontalOffset + contentFocus.X) / oldScale;
            // Example: HorizontalOffset 100, focus X 50, old scale 1.0 gives txOld = 150.
            double tyOld = (sv.VerticalOffset + contentFocus.Y) / oldScale;

            // Шаг 2: Меняем scale на новый
            scaleTransform.ScaleX = newScale;
            // Both axes get the same scale, so the content keeps its proportions.
            scaleTransform.ScaleY = newScale;

            // Важно дождаться, чтобы scrollViewer пересчитал свои размеры extentWidth/extentHeight
            // после изменения масштаба. Иначе outer sizes будут устаревшими.
            sv.UpdateLayout();

            // Шаг 3: Считаем, где теперь окажется точка (txOld, tyOld) после умножения на newScale:
            // screenPointNew = txOld * newScale
            //  => scrollOffset = txOld * newScale - contentFocus
            // Ставим scroll на эту новую позицию, чтобы в итоге тот же контент
            // оказался под прежней экранной координатой.

            double newScrollX = txOld * newScale - contentFocus.X;
            // Continuing the example at new scale 1.1: newScrollX = 150 * 1.1 - 50 = 115.
            double newScrollY = tyOld * newScale - contentFocus.Y;

            sv.ScrollToHorizontalOffset(newScrollX);
            sv.ScrollToVerticalOffset(newScrollY);
        }

        /// <summary>
        /// Возвращает точку центра Viewport, но ОТНОСИТЕЛЬНО Content (ZoomHost).
        /// </summary>
        private Point GetViewportCenterInContent()
        {
            // Center of the viewport shifted by the scroll offsets: a viewport of 800 by 600
            // scrolled to (100, 50) gives (500, 350).
            var sv = GroupsScrollView;
            double centerOnScreenX = sv.ViewportWidth / 2;
            double centerOnScreenY = sv.ViewportHeight / 2;

            // Значит (0,0) - это верхний левый угол ViewPort.
            // Нам нужна позиция, куда "смотрит" ScrollViewer => sv.HorizontalOffset, sv.VerticalOffset
            // Значит реальная точка в контенте = (HorizontalOffset + centerOnScreenX, VerticalOffset + centerOnScreenY)
            return new Point(
                sv.HorizontalOffset + centerOnScreenX,
                sv.VerticalOffset + centerOnScreenY
            );
        }
        #endregion
    }
}
