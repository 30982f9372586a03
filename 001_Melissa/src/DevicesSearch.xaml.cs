/*
 * Runs the device-search page. It fills the serial-port dropdown and switches the form between an
 * automatic and a manual search layout. Searches start and stop through the shared search
 * view-model, whose FoundDevices collection feeds the list. A clicked device goes to the first or
 * the second-generation device view according to its data type and ID, behind a password dialog
 * when its PermissionIndex is not zero. Offline mode builds or loads a configuration and opens a
 * device view with no hardware attached. All shared state lives in Global, so the order in which
 * methods set Global.MelissaData, MelissaConnection and the view-models matters.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Melissa.Helpers;
using Melissa.Model;
using Melissa.ModalDialogs;
using System.IO;
using System.Windows.Media.Animation;
using System.IO.Ports;
using System.Windows.Input;
using ModbusLib;

namespace Melissa
{
    /// <summary>
    /// Логика взаимодействия для DevicesSearch.xaml
    /// </summary>
    public partial class DevicesSearch : Page
    {
        /// <summary>
        /// Mode of the current layout or last search: StartDeviceSearch passes it to the
        /// view-model, and Logout_StartSearch reads it to restart the same kind of search.
        /// </summary>
        private bool isAutoDeviceSearch = false;

        public DevicesSearch()
        {
            // The page's XAML bindings resolve against the single shared search view-model, so
            // every view of it sees the same settings and results.
            DataContext = Global.deviceSearchVM;
            InitializeComponent();
        }

        public void Init()
        {
            // Привязка коллекции устройств к списку девайсов
            DevicesListBox.ItemsSource = Global.deviceSearchVM.FoundDevices;

            // langChanged re-runs each listed item's SignalizationState setter when the
            // application language changes.
            App.LanguageChanged += langChanged;
            string[] ports = SerialPort.GetPortNames();
            // Auto mode is the starting state; SetDeviceSearchMode(true) below sets it again once
            // the named controls exist.
            isAutoDeviceSearch = true;

            // Заполнение всех доступных com портов

            ComPortCombo.Items.Clear();
            // Distinct keeps each port name once, so a name reported twice still gives a single
            // dropdown entry.
            foreach (string port in ports.Distinct())
            {
                // Each entry wraps a styled TextBlock instead of a plain string. ReInit and
                // ComPortCombo_SelectionChanged read the port name back by casting Content to
                // TextBlock, so this shape must stay in step with them.
                ComboBoxItem item = new ComboBoxItem();
                Style itemStyle = Application.Current.FindResource("ConnSettingsDropdownText") as Style;

                TextBlock tb = new TextBlock();
                tb.Text = port;
                tb.Style = itemStyle;

                item.Content = tb;
                ComPortCombo.Items.Add(item);
            }

            // Saved connection settings come from the registry here; GoToDeviceBtnClick writes
            // them back each time a device is opened, so the next Init restores the last used
            // values.
            Global.deviceSearchVM.connSettings.LoadFromRegistry();
            // Besides laying out the auto form, this calls StopDeviceSearch, which shows the
            // "devices not found" text while the view-model reports no devices.
            SetDeviceSearchMode(true);
            CopyConn();
        }

        // Переинициализация, если ранее были менеджерами созданы устройства
        public void ReInit()
        {
            // Rebuilds the dropdown from the ports present now and keeps the earlier choice by
            // name. Example: COM3 was selected and the ports are now COM1 and COM3, so selIndex
            // ends as 1. If COM3 has vanished, selection falls back to entry 0.
            string[] ports = SerialPort.GetPortNames();

            // Заполнение всех доступных com портов
            if (ComPortCombo.Items == null)
                return;

            // The selected name must be read before Clear, which drops the items. With no
            // selection it is null, which no port name equals, so the loop leaves selIndex at 0.
            string selectedText = ComPortCombo.SelectedIndex >= 0
                ? ((TextBlock)((ComboBoxItem)ComPortCombo.Items[ComPortCombo.SelectedIndex]).Content).Text
                : null;

            ComPortCombo.Items.Clear();

            int selIndex = 0;
            int index = 0;

            foreach (string port in ports.Distinct())
            {
                ComboBoxItem item = new ComboBoxItem();
                Style itemStyle = Application.Current.FindResource("ConnSettingsDropdownText") as Style;

                TextBlock tb = new TextBlock();
                tb.Text = port;
                tb.Style = itemStyle;

                item.Content = tb;
                ComPortCombo.Items.Add(item);

                // Matching is by exact text. The index is the position among distinct names, which
                // is the same as the position in the dropdown.
                if (port == selectedText)
                    selIndex = index;

                index++;
            }

            // When this changes the selection, ComPortCombo_SelectionChanged copies the chosen
            // name into connSettings.ComPortName.
            ComPortCombo.SelectedIndex = selIndex;
        }

        private void CopyConn()
        {
        }

        /// <summary>
        /// Switches a button's label between the stop and search resources. It expects the button's
        /// Content to be a TextBlock. SetResourceReference keeps the label following language
        /// changes.
        /// </summary>
        private void SetBtnIsInSearch(bool isInSearch, Button btn)
        {
            ((TextBlock)btn.Content).SetResourceReference(TextBlock.TextProperty, isInSearch ? "m_stopDeviceSearch" : "m_deviceSearch");
        }

        // старт авто поиска
        public void StartAutoSearch()
        {
            // The mode must be set before StartDeviceSearch reads it for the view-model call.
            isAutoDeviceSearch = true;

            StartDeviceSearch();
        }

        // старт ручного поиска
        public void StartManualSearch()
        {
            // Manual mode is recorded first, so StartDeviceSearch and a later Logout_StartSearch
            // both see it.
            isAutoDeviceSearch = false;

            StartDeviceSearch();
        }

        public void StartDeviceSearch()
        {
            // Old results are cleared first, so the list shows only devices found in this run. The
            // info border stays visible with the searching text until HideDevSearchText hides it.
            Global.deviceSearchVM.FoundDevices.Clear();

            DevSearchInfoBorder.Visibility = Visibility.Visible;
            DeviceSearchText.SetResourceReference(TextBlock.TextProperty, "m_deviceSearch");

            // The search itself runs inside the view-model, which receives the auto/manual choice;
            // this page only prepares the display.
            Global.deviceSearchVM.StartDeviceSearch(isAutoDeviceSearch);
        }

        public void StartDeviceSearch_Emul()
        {
            Global.deviceSearchVM.FoundDevices.Clear();

            // Fills the list with twenty default-constructed entries, each with SignalizationState
            // 1, without touching any port.
            for (int i = 0; i < 20; ++i)
            {
                MelissaBaseData data = new MelissaBaseData();
                data.SignalizationState = 1;
                Global.deviceSearchVM.FoundDevices.Add(data);
            }
        }

        public void StopDeviceSearch()
        {
            // The not-found text appears only when the view-model found nothing and the app is not
            // in emulation. The search thread is asked to stop in every case.
            if (!Global.deviceSearchVM.isDevicesFound && !Global.IsEmulation)
            {
                DevSearchInfoBorder.Visibility = Visibility.Visible;
                DeviceSearchText.SetResourceReference(TextBlock.TextProperty, "m_devicesNotFound");
            }
            
            Global.deviceSearchVM.StopDeviceSearchThread();
        }

        public void HideDevSearchText()
        {
            // Hidden, not Collapsed, so the border keeps its space in the layout.
            DevSearchInfoBorder.Visibility = Visibility.Hidden;
        }

        public void langChanged(object sender, EventArgs e)
        {
            // Assigning the value to itself runs the SignalizationState setter again for every
            // listed device. This handler relies on that setter to refresh what the item shows in
            // the new language.
            foreach (MelissaBaseData item in DevicesListBox.Items)
            {
                item.SignalizationState = item.SignalizationState;
            }
        }

        private bool TestCheckPassword()
        {
            return Global.mainWindow_VM.CurrentInputedPassword.GetPassword() == 1234;
        }

        private void OpenDeviceView()
        {
            // The connection type is recorded first. The view is created if needed and initialised
            // before the frame navigates to it, and StartDeviceView runs only after the
            // view-model's Init_RS485. The main window then switches to its device layout.
            Global.MelissaConnection = MelissaType.Melissa;
            Global.EnsureDeviceViewCreated();
            Global.deviceView.Init();
            Global.mainWindow_VM.mainFrame.Navigate(Global.deviceView);
            Global.deviceVM.Init_RS485();
            Global.deviceView.StartDeviceView();
            Global.IsDeviceWindow = true;
            Global.mainWindowView.ShowDeviceView();
        }

        private void OpenDeviceView2_0()
        {
            // Same sequence as OpenDeviceView, but for the second-generation view and the
            // deviceVM_2 view-model.
            Global.MelissaConnection = MelissaType.Melissa2_0;
            Global.EnsureDeviceView2Created();
            Global.deviceView2_0.Init();
            Global.mainWindow_VM.mainFrame.Navigate(Global.deviceView2_0);
            Global.deviceVM_2.Init_RS485();
            Global.deviceView2_0.StartDeviceView();
            Global.IsDeviceWindow = true;
            Global.mainWindowView.ShowDeviceView();
        }

        public void GoToDevice()
        {
            // Starts the shared timer and shows the device footer before any branch below, so both
            // show even when the password check fails.
            Global.timer.Start();
            Global.deviceFooterInfo.Visibility = Visibility.Visible;

            // Runs both as a direct call and as a PasswordIsInputed handler. Removing the handler
            // means one password entry opens one device, and removing a handler that was never
            // added does nothing.
            Global.mainWindow_VM.PasswordIsInputed -= GoToDevice;

            // Data and events from a previously opened device are cleared, and archive
            // measurements are marked not downloaded, so the new device starts empty.
            Global.deviceVM.Clear();
            Global.eventsVM.ClearEvents();
            Global.eventsVM.isArchiveMeasureDownloaded = false;

            Global.MelissaConnection = MelissaType.Melissa;

            // A protected device opens only when CheckPassword succeeds, and then the running
            // search is stopped. A failed check shows the incorrect-password dialog and opens
            // nothing. An unprotected device opens at once, without the StopDeviceSearch call.
            if (Global.MelissaData.PermissionIndex != 0)
            {
                Global.mainWindow_VM.ClosePassInput();

                if (Global.mainWindow_VM.CheckPassword())
                {
                    Global.mainWindow_VM.ClosePassInput();
                    OpenDeviceView();
                    StopDeviceSearch();
                }
                else
                    Global.mainWindow_VM.ShowModalDialog("m_IncorrectPassword");
            }
            else
                OpenDeviceView();
        }

        /// <summary>
        /// Mirrors GoToDevice for second-generation devices: it clears deviceVM_2 and eventsVM_2
        /// and ends in OpenDeviceView2_0.
        /// </summary>
        public void GoToDeviceMelissa_2()
        {
            Global.timer.Start();
            Global.deviceFooterInfo.Visibility = Visibility.Visible;

            // Detaches itself so a later password entry does not open this device again.
            Global.mainWindow_VM.PasswordIsInputed -= GoToDeviceMelissa_2;

            Global.deviceVM_2.Clear();
            Global.eventsVM_2.ClearEvents();
            Global.eventsVM_2.isArchiveMeasureDownloaded = false;

            Global.MelissaConnection = MelissaType.Melissa2_0;
            // The same password gate as GoToDevice: success opens the view and stops the search,
            // failure shows the error dialog.
            if (Global.MelissaData.PermissionIndex != 0)
            {
                Global.mainWindow_VM.ClosePassInput();

                if (Global.mainWindow_VM.CheckPassword())
                {
                    Global.mainWindow_VM.ClosePassInput();

                    OpenDeviceView2_0();
                    StopDeviceSearch();
                }
                else
                    Global.mainWindow_VM.ShowModalDialog("m_IncorrectPassword");
            }
            else
                OpenDeviceView2_0();
        }

        /// <summary>
        /// Called with the clicked list button. Its DataContext is the device item, and the item's
        /// runtime type picks the connection kind. The Ethernet and Bluetooth checks each return,
        /// so the COM branch handles only items that matched neither.
        /// </summary>
        public void GoToDeviceBtnClick(object sender)
        {
            // Settings are saved on every device open, whatever branch follows, so the next Init's
            // LoadFromRegistry gets them back.
            Global.deviceSearchVM.connSettings.SaveToRegistry();
            // The sender is expected to be a Button; any other sender makes the cast throw.
            Button clickedBtn = (Button)sender;

            MelissaBaseDataEth dataEth = clickedBtn.DataContext as MelissaBaseDataEth;
            if (dataEth != null)
            {
                // Ethernet entries always go to the second-generation view, whatever their ID.
                Global.MelissaData = dataEth;
                Global.MelissaData.TypeConnection = TypeConnection.Eth;

                // PermissionIndex 0 opens at once. Otherwise the handler is attached before the
                // dialog opens, so GoToDeviceMelissa_2 runs when PasswordIsInputed is raised and
                // then detaches itself.
                if (Global.MelissaData.PermissionIndex == 0)
                {
                    GoToDeviceMelissa_2();
                }
                else
                {
                    Global.mainWindow_VM.PasswordIsInputed += GoToDeviceMelissa_2;
                    Global.mainWindow_VM.OpenPassInputDialog();
                }
                return;
            }

            MelissaBaseDataBt dataBt = clickedBtn.DataContext as MelissaBaseDataBt;
            if (dataBt != null)
            {
                Global.MelissaData = dataBt;
                // A Bluetooth entry with Mac 0 is treated as plain BT. Any other Mac value is
                // treated as BLE.
                Global.MelissaData.TypeConnection = (dataBt.Mac == 0) ? TypeConnection.BT : TypeConnection.BLE;

                // A Bluetooth device whose ID equals DeviceIdMelissa opens the first view; any
                // other ID opens the second-generation view.
                if (dataBt.ID == (uint)Global.deviceSearchVM.DeviceIdMelissa)
                {
                    if (Global.MelissaData.PermissionIndex == 0)
                    {
                        GoToDevice();
                        return;
                    }
                    else
                    {
                        // The handler is attached before the dialog opens, so it is already in
                        // place when the password event is raised.
                        Global.mainWindow_VM.PasswordIsInputed += GoToDevice;
                        Global.mainWindow_VM.OpenPassInputDialog();
                    }
                }
                else
                {
                    if (Global.MelissaData.PermissionIndex == 0)
                    {
                        GoToDeviceMelissa_2();
                        return;
                    }
                    else
                    {
                        // Same deferred entry as above, routed to the second-generation view.
                        Global.mainWindow_VM.PasswordIsInputed += GoToDeviceMelissa_2;
                        Global.mainWindow_VM.OpenPassInputDialog();
                    }
                }
                return;
            }

            // COM
            MelissaBaseData data = clickedBtn.DataContext as MelissaBaseData;
            // COM entries default to RS485. An entry whose ModbusAddr equals the view-model's
            // BleModbusAddress is switched to BT.
            if (data != null)
            {
                Global.MelissaData = data;
                Global.MelissaData.TypeConnection = TypeConnection.RS485;

                if (Global.MelissaData.ModbusAddr == (uint)ViewModel.DeviceSearch_VM.BleModbusAddress)    // BT
                    Global.MelissaData.TypeConnection = TypeConnection.BT;



                // The ID picks the view. An ID that matches neither known device opens nothing,
                // but the settings have already been saved and Global.MelissaData already
                // replaced.
                if (Global.MelissaData.ID == (uint)Global.deviceSearchVM.DeviceIdMelissa)
                {
                    if (Global.MelissaData.PermissionIndex == 0)
                    {
                        GoToDevice();
                        return;
                    }

                    Global.mainWindow_VM.PasswordIsInputed += GoToDevice;
                    Global.mainWindow_VM.OpenPassInputDialog();
                }
                else if (Global.MelissaData.ID == (uint)Global.deviceSearchVM.DeviceIdMelissa2_0)
                {

                    if (Global.MelissaData.PermissionIndex == 0)
                    {
                        GoToDeviceMelissa_2();
                        return;
                    }

                    Global.mainWindow_VM.PasswordIsInputed += GoToDeviceMelissa_2;
                    Global.mainWindow_VM.OpenPassInputDialog();
                }
                return;
            }
        }

        /// <summary>
        /// Restarts a search in the same mode as before, read from isAutoDeviceSearch.
        /// </summary>
        public void Logout_StartSearch()
        {
            if (isAutoDeviceSearch)
                StartAutoSearch();
            else
                StartManualSearch();
        }

        #region CLICK EVENTS
        private void AutoSearchBtn_Click(object sender, RoutedEventArgs e)
        {
            // Search buttons do nothing in emulation.
            if (Global.IsEmulation)
                return;

            // stopDeviceSearch true means no search is running, so the click starts one; otherwise
            // it stops the running search. The auto button also clears SearchInProgress on stop,
            // which the manual button does not do.
            if (Global.deviceSearchVM.stopDeviceSearch)
            {
                CopyConn();
                StartAutoSearch();
            }
            else
            {
                StopDeviceSearch();
                Global.deviceSearchVM.SearchInProgress = false;
            }
        }

        private void ManualSearchBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Global.IsEmulation)
                return;

            // Same start/stop toggle as the auto button, for a manual search.
            if (Global.deviceSearchVM.stopDeviceSearch)
            {
                CopyConn();
                StartManualSearch();
            }
            else
            {
                StopDeviceSearch();
            }
        }
        #endregion

        private void ModbusAddrTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Filtering of typed characters is left to InputValidation.
            InputValidation.PreviewTextInputHandler(sender, e);
        }

        private void ModbusAddrAuto_TextInput(object sender, TextChangedEventArgs e)
        {
        }
        private void MaxModbusAddrAuto_TextInput(object sender, TextChangedEventArgs e)
        {
        }

        private void ModbusAddrManual_TextInput(object sender, TextChangedEventArgs e)
        {
        }

        private void AutoBaudRate_SelectionChanged(object sender, RoutedEventArgs e)
        {
        }

        private void ManualBaudRate_SelectionChanged(object sender, RoutedEventArgs e)
        {
        }

        private void AutoParity_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ManualParity_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void AutoStopBit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        private void ManualStopBit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ComPortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {         
            // Keeps connSettings.ComPortName equal to the shown port. With no selection and a
            // non-empty list, the first port is selected and stored. With an empty list nothing
            // changes.
            ComboBox box = (ComboBox)sender;
            
            if (box.SelectedIndex < 0)
            {
                if (box.Items.Count > 0)
                {
                    box.SelectedIndex = 0;
                    TextBlock tb = ((TextBlock)((ComboBoxItem)box.Items[0]).Content);
                    Global.deviceSearchVM.connSettings.ComPortName = tb.Text;
                }
            }
            else
            {
                // Relies on each item's Content being the TextBlock built in Init or ReInit.
                TextBlock tb = ((TextBlock)((ComboBoxItem)box.SelectedItem).Content);

                Global.deviceSearchVM.connSettings.ComPortName = tb.Text;
            }
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanding gives the second grid row a fixed 250 units of height.
            DeviceSearch_tag.RowDefinitions[1].Height = new GridLength(250);
        }
        private void Expander_Collapsed(object sender, RoutedEventArgs e)
        {
            // Collapsing returns the second row to 56 units.
            DeviceSearch_tag.RowDefinitions[1].Height = new GridLength(56);
        }

        /// <summary>
        /// Switches the form between the auto layout and the manual layout.
        /// </summary>
        public void SetDeviceSearchMode(bool isAutoSearch)
        {
            // A null AutoSearchBtn means the named elements are not yet assigned, for instance
            // when a radio button's Checked handler fires while InitializeComponent is still
            // loading the XAML. The mode is then only recorded as auto and no control is touched.
            if (AutoSearchBtn == null)
            {
                isAutoDeviceSearch = true;
                return;
            }

            isAutoDeviceSearch = isAutoSearch;
            // A running search is stopped before the layout changes, so no search keeps running
            // with settings from the other mode.
            StopDeviceSearch();

            // Auto shows a start IP with an IP count and a minimum/maximum Modbus range. Manual
            // shows a single IP, the COM port dropdown and one Modbus address. The label text is
            // swapped to match.
            if (isAutoDeviceSearch)
            {
                ManualSearchBtn.Visibility = Visibility.Hidden;
                ComPortText.Visibility = Visibility.Hidden;
                ComPortCombo.Visibility = Visibility.Hidden;
                AddressModbusMinMax.Visibility = Visibility.Hidden;
                StartIpAddress.Visibility = Visibility.Visible;
                IpAddress.Visibility = Visibility.Hidden;
                AutoSearchBtn.Visibility = Visibility.Visible;
                MaxModbusAddress.Visibility = Visibility.Visible;
                MinModbusAddressText.Visibility = Visibility.Visible;
                CountIp.Visibility = Visibility.Visible;
                CountIpText.Visibility = Visibility.Visible;
                ModbusAddressText.SetResourceReference(TextBlock.TextProperty, "m_minModbusAddr");
            }
            else
            {
                StartIpAddress.Visibility = Visibility.Hidden;
                IpAddress.Visibility = Visibility.Visible;
                AddressModbusMinMax.Visibility = Visibility.Hidden;
                AutoSearchBtn.Visibility = Visibility.Hidden;
                ComPortCombo.Visibility = Visibility.Visible;
                ComPortText.Visibility = Visibility.Visible;
                MaxModbusAddress.Visibility = Visibility.Hidden;
                MinModbusAddressText.Visibility = Visibility.Hidden;
                ManualSearchBtn.Visibility = Visibility.Visible;
                CountIp.Visibility = Visibility.Hidden;
                CountIpText.Visibility = Visibility.Hidden;
                ModbusAddressText.SetResourceReference(TextBlock.TextProperty, "m_modbusAddress");
                // Manual mode rebuilds the port list, since ports may have appeared or gone since
                // Init.
                ReInit();
            }
        }

        private void RadioButton_AutoConnChecked(object sender, RoutedEventArgs e)
        {
            SetDeviceSearchMode(true);
        }

        private void RadioButton_ManualConnChecked(object sender, RoutedEventArgs e)
        {
            SetDeviceSearchMode(false);
        }

        private void Offline_Click(object sender, RoutedEventArgs e)
        {
            // Emulation is switched on before the configuration dialog opens; GotoOffline turns it
            // off again if the dialog is cancelled.
            Global.IsEmulation = true;
            GotoOffline();
        }

        public void GotoOffline()
        {
            // The dialog's result carries the device type, configuration version, result code and,
            // for a file from disk, its path.
            FileConfiguration currConfigurationFile = ChooseFileConfigurationModalDialog.ShowChooseConfigModal();
            if (currConfigurationFile == null)
                return;

            if (currConfigurationFile.dialogResultCode == DialogResultCode.Cancel)
            {
                Global.IsEmulation = false;
                return;
            }

            // Both views are created up front because the second-generation branch also clears the
            // first view's GroupsGrid.
            Global.EnsureDeviceView2Created();
            Global.EnsureDeviceViewCreated();
            if(currConfigurationFile.type == MelissaType.Melissa)
            {
                if (currConfigurationFile.dialogResultCode == DialogResultCode.NewFile)
                {
                    if(currConfigurationFile.version == 1)
                    {

                        // A header version of 0 marks an empty container. Every container that
                        // holds data is cleared before defaults are generated, so nothing from a
                        // previous device is mixed in. The 2.0 family also clears tempCopy here;
                        // the 1.x tempCopy is overwritten below.
                        if (ConfigContainer.uploadCopy.header.version != 0 || ConfigContainer.original.header.version != 0 || ConfigContainer.workCopy.header.version != 0)
                        {                       // если есть загруженный конфиг совместимый с 2.0
                            ConfigContainer.ClearRaw(ref ConfigContainer.uploadCopy);
                            ConfigContainer.ClearRaw(ref ConfigContainer.original);
                            ConfigContainer.ClearRaw(ref ConfigContainer.workCopy);
                            ConfigContainer.ClearRaw(ref ConfigContainer.tempCopy);
                        }
                        if (ConfigContainerVer1.uploadCopy.header.version != 0 || ConfigContainerVer1.original.header.version != 0 || ConfigContainerVer1.workCopy.header.version != 0)
                        {                       // если есть загруженный конфиг совместимый с 1.12
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.uploadCopy);
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.original);
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.workCopy);
                        }                       

                        // Offline defaults: 115200 baud, Modbus address 1, one stop bit.
                        Global.MelissaData = new MelissaBaseData();
                        Global.MelissaData.baudRate = 115200;
                        Global.MelissaData.modbusAddr = 1;
                        Global.MelissaData.stopBit = 1;
                        // A version-1 configuration gets the 1.13.0 firmware label, the
                        // lower-version sensor limits and the Celsius flag taken from the
                        // view-model.
                        Global.deviceVM.InfoModel.VersionConfig = 1;
                        Global.deviceVM.InfoModel.FirmwareString = "1.13.0";
                        Global.deviceVM.InfoModel.FirmwareStringEmulation = "≤1.13";
                        Global.MelissaData.FirmwareVersionStr = "1.13.0";
                        Global.deviceVM.SensorsCommonSettings.SetMaxSettingsForLowerVersion();
                        Global.deviceVM.SensorsCommonSettings.IsCelsiumScale = Global.deviceVM.IsCelsiumScale;
                        Global.deviceVM.ReturnSettingToDefault();

                        // All three copies start from the same generated default, and tempCopy is
                        // then set from workCopy.
                        ConfigContainerVer1.GenerateDefaultConfig(ref ConfigContainerVer1.uploadCopy);
                        ConfigContainerVer1.GenerateDefaultConfig(ref ConfigContainerVer1.original);
                        ConfigContainerVer1.GenerateDefaultConfig(ref ConfigContainerVer1.workCopy);

                        // Ver1
                        ConfigContainerVer1.tempCopy = ConfigContainerVer1.workCopy;

                        // The info panel text comes from the work copy's system config;
                        // GetStringWithoutZeroes strips the zero bytes from each fixed-size field.
                        Global.deviceVM.InfoModel.ObjectName = ByteConvert.GetStringWithoutZeroes(ConfigContainerVer1.workCopy.systemConfig.objectName);
                        Global.deviceVM.InfoModel.DeviceName = ByteConvert.GetStringWithoutZeroes(ConfigContainerVer1.workCopy.systemConfig.deviceName);
                        Global.deviceVM.InfoModel.OrganizationName = ByteConvert.GetStringWithoutZeroes(ConfigContainerVer1.workCopy.systemConfig.organizationName);
                        Global.deviceVM.InfoModel.CabinetName = ByteConvert.GetStringWithoutZeroes(ConfigContainerVer1.workCopy.systemConfig.cabinetName);
                        Global.deviceVM.InfoModel.Comment = ByteConvert.GetStringWithoutZeroes(ConfigContainerVer1.workCopy.systemConfig.commentName);
                        Global.IsDeviceWindow = true;
                    }
                    // Version 2 repeats the version-1 steps with the 2.0 containers, the 1.19.0
                    // label and the upper-version sensor limits.
                    if (currConfigurationFile.version == 2)
                    {
                        if (ConfigContainerVer1.uploadCopy.header.version != 0 || ConfigContainerVer1.original.header.version != 0 || ConfigContainerVer1.workCopy.header.version != 0)
                        {                       // если есть загруженный конфиг совместимый с 1.12
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.uploadCopy);
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.original);
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.workCopy);
                        }
                        if (ConfigContainer.uploadCopy.header.version != 0 || ConfigContainer.original.header.version != 0 || ConfigContainer.workCopy.header.version != 0)
                        {                       // если есть загруженный конфиг совместимый с 2.0
                            ConfigContainer.ClearRaw(ref ConfigContainer.uploadCopy);
                            ConfigContainer.ClearRaw(ref ConfigContainer.original);
                            ConfigContainer.ClearRaw(ref ConfigContainer.workCopy);
                            ConfigContainer.ClearRaw(ref ConfigContainer.tempCopy);
                        }


                        Global.MelissaData = new MelissaBaseData();
                        Global.MelissaData.baudRate = 115200;
                        Global.MelissaData.modbusAddr = 1;
                        Global.MelissaData.stopBit = 1;
                        Global.deviceVM.InfoModel.VersionConfig = 2;
                        Global.deviceVM.InfoModel.FirmwareString = "1.19.0";
                        Global.deviceVM.InfoModel.FirmwareStringEmulation = "⩾1.14";
                        Global.MelissaData.FirmwareVersionStr = "1.19.0";
                        Global.deviceVM.SensorsCommonSettings.SetMaxSettingsForUpperVersion();
                        Global.deviceVM.SensorsCommonSettings.IsCelsiumScale = Global.deviceVM.IsCelsiumScale;
                        Global.deviceVM.ReturnSettingToDefault();

                        ConfigContainer.GenerateDefaultConfig(ref ConfigContainer.uploadCopy);
                        ConfigContainer.GenerateDefaultConfig(ref ConfigContainer.original);
                        ConfigContainer.GenerateDefaultConfig(ref ConfigContainer.workCopy);

                        ConfigContainer.tempCopy = ConfigContainer.workCopy;

                        Global.deviceVM.InfoModel.ObjectName = ByteConvert.GetStringWithoutZeroes(ConfigContainer.workCopy.systemConfig.objectName);
                        Global.deviceVM.InfoModel.DeviceName = ByteConvert.GetStringWithoutZeroes(ConfigContainer.workCopy.systemConfig.deviceName);
                        Global.deviceVM.InfoModel.OrganizationName = ByteConvert.GetStringWithoutZeroes(ConfigContainer.workCopy.systemConfig.organizationName);
                        Global.deviceVM.InfoModel.CabinetName = ByteConvert.GetStringWithoutZeroes(ConfigContainer.workCopy.systemConfig.cabinetName);
                        Global.deviceVM.InfoModel.Comment = ByteConvert.GetStringWithoutZeroes(ConfigContainer.workCopy.systemConfig.commentName);
                        Global.IsDeviceWindow = true;
                    }
                }

                else if(currConfigurationFile.dialogResultCode == DialogResultCode.ChooseFromPC)
                {
                    Global.deviceVM.ReturnSettingToDefault();

                    // The file is checked before parsing: its last two bytes must equal the first
                    // two bytes of the CRC-16 of everything before them. Example: a 10-byte file
                    // has CRC computed over bytes 0 to 7 and compared with bytes 8 and 9. Files
                    // shorter than 2 bytes are rejected, and passing 0 to crc16 for them keeps the
                    // unsigned fileLen - 2 from wrapping.
                    byte[] bytes = File.ReadAllBytes(currConfigurationFile.path);
                    uint fileLen = (uint)bytes.Length;

                    Crc crc16 = new Crc();
                    byte[] crcBytes = BitConverter.GetBytes(crc16.crc16(bytes, fileLen >= 2 ? fileLen - 2 : 0));
                    if (fileLen < 2 || bytes[fileLen - 2] != crcBytes[0] || bytes[fileLen - 1] != crcBytes[1])
                    {
                        // The error dialog is shown on the UI dispatcher after closing any open
                        // modal dialog, and nothing is loaded.
                        Application.Current?.Dispatcher.Invoke(new Action(() =>
                        {
                            Global.mainWindow_VM.CloseModalDialog();
                            Global.mainWindow_VM.ShowModalDialog("m_ImportFileError");                            
                        }));
                        return;
                    }
                    // The first byte selects the format: 2 goes to ByteToConfig with upper-version
                    // limits, and 1 goes to ByteToConfigVer1 with lower-version limits. Any other
                    // first byte loads nothing, and the view still opens below.
                    if (bytes[0] == 2)
                    {
                        if (ConfigContainer.uploadCopy.header.version != 0 || ConfigContainer.original.header.version != 0 || ConfigContainer.workCopy.header.version != 0)
                        {                       // если есть загруженный конфиг совместимый с 2.0
                            ConfigContainer.ClearRaw(ref ConfigContainer.uploadCopy);
                            ConfigContainer.ClearRaw(ref ConfigContainer.original);
                            ConfigContainer.ClearRaw(ref ConfigContainer.workCopy);
                            ConfigContainer.ClearRaw(ref ConfigContainer.tempCopy);
                        }

                        Global.MelissaData = new MelissaBaseData();
                        Global.deviceVM.InfoModel.VersionConfig = 2;
                        Global.deviceVM.InfoModel.FirmwareString = "1.19.0";
                        Global.deviceVM.InfoModel.FirmwareStringEmulation = "⩾1.14";

                        Global.deviceVM.ByteToConfig(bytes);
                        Global.deviceVM.SensorsCommonSettings.SetMaxSettingsForUpperVersion();

                    }
                    else if (bytes[0] == 1)
                    {
                        if (ConfigContainerVer1.uploadCopy.header.version != 0 || ConfigContainerVer1.original.header.version != 0 || ConfigContainerVer1.workCopy.header.version != 0)
                        {                       // если есть загруженный конфиг совместимый с 1.12
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.uploadCopy);
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.original);
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.workCopy);
                        }


                        Global.MelissaData = new MelissaBaseData();
                        Global.deviceVM.InfoModel.VersionConfig = 1;
                        Global.deviceVM.InfoModel.FirmwareString = "1.13.0";
                        Global.MelissaData.FirmwareVersionStr = "1.13.0";
                        Global.deviceVM.InfoModel.FirmwareStringEmulation = "≤1.13";

                        Global.deviceVM.ByteToConfigVer1(bytes);
                        Global.deviceVM.SensorsCommonSettings.SetMaxSettingsForLowerVersion();
                    }
                    // Old group controls are removed before OpenDeviceView runs, for every branch
                    // of the first-device path.
                    Global.deviceView.GroupsGrid.Children.Clear();

                }
                // END Melissa
                OpenDeviceView();
            }
            else if (currConfigurationFile.type == MelissaType.Melissa2_0)
            {
                // MELISSA 2.0
                if (currConfigurationFile.dialogResultCode == DialogResultCode.NewFile)
                {
                    // For the second-generation device, versions 1 and 2 build the same default
                    // 2.0 configuration with VersionConfig 2. Only ApplyOfflineBaseFirmwareVersion
                    // receives the chosen version.
                    if(currConfigurationFile.version == 1 || currConfigurationFile.version == 2)
                    {
                        if (ConfigContainerVer1.uploadCopy.header.version != 0 || ConfigContainerVer1.original.header.version != 0 || ConfigContainerVer1.workCopy.header.version != 0)
                        {                       // если есть загруженный конфиг совместимый с 1.12
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.uploadCopy);
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.original);
                            ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.workCopy);
                        }
                        if (ConfigContainer.uploadCopy.header.version != 0 || ConfigContainer.original.header.version != 0 || ConfigContainer.workCopy.header.version != 0)
                        {                       // если есть загруженный конфиг совместимый с 2.0
                            ConfigContainer.ClearRaw(ref ConfigContainer.uploadCopy);
                            ConfigContainer.ClearRaw(ref ConfigContainer.original);
                            ConfigContainer.ClearRaw(ref ConfigContainer.workCopy);
                            ConfigContainer.ClearRaw(ref ConfigContainer.tempCopy);
                        }

                        Global.MelissaData = new MelissaBaseData();
                        Global.MelissaData.baudRate = 115200;
                        Global.MelissaData.modbusAddr = 1;
                        Global.MelissaData.stopBit = 1;

                        Global.deviceVM_2.InfoModel.VersionConfig = 2;
                        Global.deviceVM_2.SensorsCommonSettings.SetMaxSettingsForUpperVersion();
                        // The Celsius choice comes from the first device's view-model, not from
                        // deviceVM_2.
                        Global.deviceVM_2.SensorsCommonSettings.IsCelsiumScale = Global.deviceVM.IsCelsiumScale;
                        Global.deviceVM_2.ReturnSettingToDefault();
                        ConfigContainer.GenerateDefaultConfig(ref ConfigContainer.uploadCopy);
                        ConfigContainer.GenerateDefaultConfig(ref ConfigContainer.original);
                        ConfigContainer.GenerateDefaultConfig(ref ConfigContainer.workCopy);

                        ConfigContainer.tempCopy = ConfigContainer.workCopy;

                        Global.deviceVM_2.InfoModel.ObjectName = ByteConvert.GetStringWithoutZeroes(ConfigContainer.workCopy.systemConfig.objectName);
                        Global.deviceVM_2.InfoModel.DeviceName = ByteConvert.GetStringWithoutZeroes(ConfigContainer.workCopy.systemConfig.deviceName);
                        Global.deviceVM_2.InfoModel.OrganizationName = ByteConvert.GetStringWithoutZeroes(ConfigContainer.workCopy.systemConfig.organizationName);
                        Global.deviceVM_2.InfoModel.CabinetName = ByteConvert.GetStringWithoutZeroes(ConfigContainer.workCopy.systemConfig.cabinetName);
                        Global.deviceVM_2.InfoModel.Comment = ByteConvert.GetStringWithoutZeroes(ConfigContainer.workCopy.systemConfig.commentName);
                        
                        // New DeviceConfig and TempDeviceConfig objects replace the old ones, and
                        // the model is filled from DeviceConfig.
                        Global.deviceVM_2.DeviceConfig = new ConfigMelissa2_0.DeviceConfig();
                        Global.deviceVM_2.TempDeviceConfig = new ConfigMelissa2_0.DeviceConfig();
                        Global.deviceVM_2.InitModelFromConfig(Global.deviceVM_2.DeviceConfig);
                        Global.deviceVM_2.ApplyOfflineBaseFirmwareVersion(currConfigurationFile.version);
                        Global.IsDeviceWindow = true;
                    }
                }

                else if(currConfigurationFile.dialogResultCode == DialogResultCode.ChooseFromPC)
                {
                    // Both container families are cleared before the file is read, so they hold no
                    // earlier data.
                    if (ConfigContainerVer1.uploadCopy.header.version != 0 || ConfigContainerVer1.original.header.version != 0 || ConfigContainerVer1.workCopy.header.version != 0)
                    {                       // если есть загруженный конфиг совместимый с 1.12
                        ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.uploadCopy);
                        ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.original);
                        ConfigContainerVer1.ClearRaw(ref ConfigContainerVer1.workCopy);
                    }
                    if (ConfigContainer.uploadCopy.header.version != 0 || ConfigContainer.original.header.version != 0 || ConfigContainer.workCopy.header.version != 0)
                    {                       // если есть загруженный конфиг совместимый с 2.0
                        ConfigContainer.ClearRaw(ref ConfigContainer.uploadCopy);
                        ConfigContainer.ClearRaw(ref ConfigContainer.original);
                        ConfigContainer.ClearRaw(ref ConfigContainer.workCopy);
                        ConfigContainer.ClearRaw(ref ConfigContainer.tempCopy);
                    }
                    // Defaults are reset on the first device's view-model; the labels below are
                    // also set there.
                    Global.deviceVM.ReturnSettingToDefault();

                    // The whole file is read and handed as is to the configuration parser.
                    byte[] bytes = File.ReadAllBytes(currConfigurationFile.path);
                    uint fileLen = (uint)bytes.Length;

                    if (ConfigContainer.uploadCopy.header.version != 0 || ConfigContainer.original.header.version != 0 || ConfigContainer.workCopy.header.version != 0)
                    {                       // если есть загруженный конфиг совместимый с 2.0
                        ConfigContainer.ClearRaw(ref ConfigContainer.uploadCopy);
                        ConfigContainer.ClearRaw(ref ConfigContainer.original);
                        ConfigContainer.ClearRaw(ref ConfigContainer.workCopy);
                        ConfigContainer.ClearRaw(ref ConfigContainer.tempCopy);
                    }

                    Global.MelissaData = new MelissaBaseData();
                    Global.deviceVM.InfoModel.VersionConfig = 2;
                    Global.deviceVM.InfoModel.FirmwareString = "1.0.0";
                    Global.deviceVM.InfoModel.FirmwareStringEmulation = "⩾1";


                    Global.deviceVM_2.DeviceConfig = new ConfigMelissa2_0.DeviceConfig();
                    Global.deviceVM_2.TempDeviceConfig = new ConfigMelissa2_0.DeviceConfig();
                    // The same bytes, from offset 0 for fileLen bytes, are parsed into both
                    // DeviceConfig and TempDeviceConfig. The model is then built from
                    // DeviceConfig.
                    Global.deviceVM_2.DeviceConfig.FromByteArray(bytes, 0, (int)fileLen);
                    Global.deviceVM_2.TempDeviceConfig.FromByteArray(bytes, 0, (int)fileLen);
                    Global.deviceVM_2.InitModelFromConfig(Global.deviceVM_2.DeviceConfig);

                    // The first view's group controls are cleared even on this second-generation
                    // path.
                    Global.deviceView.GroupsGrid.Children.Clear();
                }
                // END Melissa_2.0 
                Global.mainWindowView.SetDO3Diod(true);
                // The second-generation view opens after SetDO3Diod(true), whether the
                // configuration was generated or loaded.
                OpenDeviceView2_0();
            }
        }

    }
}
