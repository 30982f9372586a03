using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Melissa.Controls;
using Melissa.Model;
using Melissa.View;
using Melissa.ViewModel;

namespace Melissa
{
    /// <summary>
    /// Общие объекты программы, её состояние и константы
    /// </summary>
    public static class Global
    {
        #region Константы
        /// <summary>
        /// Скорости RS-485, индекс - код скорости в настройках
        /// </summary>
        public static readonly int[] baudRates = ConnSettingsValues.baudRates;
        public const int MAX_GROUPS_COUNT = 32;
        public const int MAX_GROUPS_COUNT_2_0 = 64;
        public const int MAX_SENSORS_COUNT_2_0 = 64;
        /// <summary>
        /// Миллисекунды и тики от 01.01.0001 до 01.01.1970
        /// </summary>
        public const long MS_FROM_01_01_1970 = 62135596800000;
        public const long TICKS_FROM_01_01_1970 = 621355968000000000;
        /// <summary>
        /// Гарантийный срок, месяцев
        /// </summary>
        public const int WARANTY_DATE = 24;
        public const string mainYellow2 = "#FFC000";

        /// <summary>
        /// Уровни доступа к настройкам
        /// </summary>
        public static class PermissiionLevel
        {
            /// <summary>
            /// Пользователь без пароля: только просмотр
            /// </summary>
            public const PermissionType User = PermissionType.VIEW_ONLY;
        }

        /// <summary>
        /// Первый байт ответа устройства на запись порции конфигурации (USER_UL_CFG_WRITE)
        /// </summary>
        public enum MD65_USER_DL_ERRORS : byte
        {
            NO_ERROR = 0,            // конфигурация принята целиком, далее 4 байта Struct_cfg_err
            PART_ACCEPTED = 1,       // порция принята, ожидается следующая
            ERROR_RESPONSE_SIZE = 2, // неверный размер порции
        }

        /// <summary>
        /// Результат проверки принятой устройством конфигурации
        /// </summary>
        public enum Struct_cfg_err : uint
        {
            CFG_ERR_NONE = 0,
        }
        #endregion

        #region Объекты программы
        public static DeviceSearch_VM deviceSearchVM;
        public static DevicesSearch deviceSearchView;
        public static Device_ViewModel deviceVM;
        public static Device_ViewModel_2 deviceVM_2;
        public static Events_VM eventsVM;
        public static Events_VM_2 eventsVM_2;
        public static MainWindow mainWindowView;
        public static MainWindow_VM mainWindow_VM;
        public static DeviceView deviceView;
        public static DeviceView2_0 deviceView2_0;
        #endregion

        #region Состояние
        public static bool IsEmulation;
        public static bool IsDeviceWindow;
        public static bool IsResizingWindow;
        public static bool isDraggedSmth;
        public static bool isEditSensorsMode;
        public static DRAGGED_ITEM draggedItem;
        public static SensorsGroupControl draggedGroup;
        public static SensorControl draggedSensor;
        public static MelissaType MelissaConnection;
        public static MelissaBaseData MelissaData;
        public static TextBlock deviceFooterInfo;
        /// <summary>
        /// Часы устройства в подвале главного окна
        /// </summary>
        public static DispatcherTimer timer;
        public static ResourceDictionary langDictionary;
        public static LangMessagesIds langMessagesNames = new LangMessagesIds();
        /// <summary>
        /// Версия из командной строки для проверки обновлений
        /// </summary>
        public static string testVerString = "";
        public static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Смещение времени устройства, минут
        /// </summary>
        public static short TimeOffset;
        /// <summary>
        /// Разница времени устройства и компьютера
        /// </summary>
        private static TimeSpan timeMelissaDiff;
        #endregion

        /// <summary>
        /// deviceSearchVM создаётся раньше страницы поиска: её конструктор его читает
        /// </summary>
        public static void CreateSingletons(MainWindow mainWindow)
        {
            mainWindowView = mainWindow;
            mainWindow_VM = new MainWindow_VM();
            deviceVM = new Device_ViewModel();
            deviceVM_2 = new Device_ViewModel_2();
            eventsVM = new Events_VM();
            eventsVM_2 = new Events_VM_2();
            deviceSearchVM = new DeviceSearch_VM();
            deviceSearchView = new DevicesSearch();

            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) => mainWindowView.TimeStr.Text = (DateTime.Now + timeMelissaDiff).ToString("dd.MM.yyyy HH:mm:ss");
        }

        public static void EnsureDeviceViewCreated()
        {
            if (deviceView == null)
                deviceView = new DeviceView();
        }

        public static void EnsureDeviceView2Created()
        {
            if (deviceView2_0 == null)
                deviceView2_0 = new DeviceView2_0();
        }

        /// <summary>
        /// Время устройства, дальше часы идут от него
        /// </summary>
        public static void SetTimeMelissa(DateTime dt)
        {
            timeMelissaDiff = dt - DateTime.Now;
        }
    }
}
