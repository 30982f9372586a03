namespace ModbusLib
{
    /// <summary>
    /// Функциональные коды протокола Modbus
    /// </summary>
    public enum MB_Functions : byte
    {
        /// <summary>
        /// Define a value that is never used to encode an actual function , values are not valid
        /// </summary>
        MB_NOT_A_FUNCTION = 0x00,

        /// <summary>
        /// Чтение флагов
        /// Data size - unsigned short
        /// </summary>
        MB_READ_COILS = 0x01,

        /// <summary>
        /// Чтение входов реле
        /// Data size - unsigned short
        /// </summary>
        MB_READ_DISCRETE_INPUTS = 0x02,

        /// <summary>
        /// Чтение регистров (32 бит)
        /// Data size - float
        /// </summary>
        MB_READ_HOLDING_REGISTERS = 0x03,

        /// <summary>
        /// Чтение входных регистров (32 бит)
        /// Data size - float
        /// </summary>
        MB_READ_INPUT_REGISTERS = 0x04,

        /// <summary>
        /// Запись одного флага
        /// Data size - unsigned short
        /// </summary>
        MB_WRITE_SINGLE_COIL = 0x05,

        /// <summary>
        /// Запись регистра
        /// </summary>
        MB_WRITE_SINGLE_REGISTER = 0x06,

        /// <summary>
        /// Запись нескольких регистров
        /// </summary>
        MB_WRITE_MULTIPLE_REGISTERS = 0x10,
        
        /// <summary>
        /// расширенная функция 65
        /// </summary>
        MB_USER_FUNCTION_65 = 65,
    }

    /// <summary>
    /// Подфункции пользовательской функции UF 65
    /// </summary>
    public enum MB_SubFunctions : byte
    {
        // Коды действий UF 65
        // Начало терминального меню

        // открытие сеанса связи
        MB_OPENING_COMMUNICATION_SESSION = 1,
        // закрытие сеанса связи
        MB_CLOSING_COMMUNICATION_SESSION = 2,
        // обновление программного обеспечения устройства
        MB_UPDATING_DEVICE_SOFTWARE = 3,

        ////чтение даты/времени 
        MB_READING_CURRENT_DATE_AND_TIME = 0x04,
        //запись даты/времени 
         MB_SETTING_CURRENT_DATE_AND_TIME = 0x05,
        // чтение параметров местного времени
        MB_READING_LOCAL_TIME_PARAMETERS = 6,
        // запись параметров местного времени
        MB_WRITING_LOCAL_TIME_PARAMETERS = 7,

        // Коды выполняемых функций UF-65
        // Функции режима устройства
        // перевод устройства в новый режим работы
        MB_SETTING_OPERATING_MODE = 8,
        // чтение текущего режима работы устройства
        MB_READING_OPERATING_MODE = 9,

        // чтение параметров
        MB_READING_PARAMETERS = 10,

        // Функции уставок защиты
        // запись уставок защиты
        MB_WRITING_SETPOINTS = 11,
        // запись номера активной программы уставок защиты
        MB_SETTING_ACTIVE_SETPOINT_PROGRAM_NUMBER = 12,
        // чтение номера активной программы уставок защиты
        MB_READING_ACTIVE_SETPOINT_PROGRAM_NUMBER = 13,
        // чтение имен событий по номерам битов в маске событий
        MB_READING_EVENT_NAMES_BY_BIT_NUMBERS_IN_EVENT_MASK = 14,

        // Функция чтения состояния сигналов
        // чтение текущего состояния дискретных входов
        MB_READING_CURRENT_STATUS_OF_BINARY_INPUTS = 16,
        // чтение текущего состояния дискретных выходов
        MB_READING_CURRENT_STATE_OF_BINARY_OUTPUTS = 17,
        // чтение списка имён сигналов дискретных входов
        MB_READING_CURRENT_STATUS_OF_BINARY_INPUT_SIGNALS = 18,
        // чтение списка имён сигналов дискретных выходов
        MB_READING_CURRENT_STATUS_OF_BINARY_OUTPUT_SIGNALS = 19,

        // Функции модификации существующих битовых сигналов
        // чтение списка существующих битовых сигналов в контроллере
        MB_READING_LIST_OF_BINARY_SIGNALS = 20,

        // Функции для работы с осциллограммами Modbus
        // чтение количества записанных осциллограмм
        MB_READING_NUMBER_OF_OSCILLOGRAMS = 21,
        // чтение информации об осциллограммме
        MB_READING_WAVEFORM_INFORMATION = 22,

        // Функции для работы с журналом событий
        // чтение информации об устройстве flash-памяти
        MB_READING_FLASH_MEMORY_INFORMATION = 23,
        // чтение описателя записи журнала событий
        MB_READING_EVENT_LOG_RECORD_DESCRIPTOR = 24,
        // чтение записей журнала событий
        MB_READING_LOG_ENTRIES = 25,
        // чтение статусной информации по записям журнала событий
        MB_READING_LOG_RECORD_SUMMARY_INFORMATION = 26,
        // создание файла с записями журнала событий за указанный период
        MB_GENERATING_FILE_CONTAINING_LOG_ENTRIES_FOR_SPECIFIED_PERIOD = 27,

        // Функции работы с файловой системой Modbus
        // открытие каталога
        MB_OPENING_CATALOG = 28,
        // чтение очередной порции информации каталога
        MB_READING_NEXT_CATALOG_ITEM = 29,
        // получение информации о файле или каталоге
        MB_GETTING_INFORMATION_ABOUT_FILE_OR_DIRECTORY = 30,
        // открытие  файла
        MB_OPENING_FILE = 31,
        // запись в открытый файл
        MB_WRITING_FILE = 32,
        // чтение из открытого файла
        MB_READING_FILE = 33,
        // закрытие файла
        MB_CLOSING_FILE = 34,
        // удаление файла или каталога
        MB_DELETING_FILE = 35,
        // применение файла конфигурации
        MB_APPLYING_CONFIGURATION_FILE = 36,

        // Функции для чтения, записи и вычисления значений пользовательских тегов
        // выдача информации о состояниях
        MB_TRANSMITTING_CUSTOMER_STATUS_INFORMATION = 37,
        // передача идентификационных данных
        MB_TRANSMITTING_CUSTOMER_IDENTIFICATION_DATA = 38,

        // Функции для обслуживания буфера сервера
        // запрос на выполнение операции
        MB_REQUESTING_EXECUTION_OF_AN_OPERATION = 39,
        // обмен сообщениями между клиентами
        MB_EXCHANGE_OF_MESSAGES_BETWEEN_CLIENTS = 40,

        // Функция чтения описателя записи журнала аварий
        // чтение описателя записи журнала аварий
        MB_READING_DESCRIPTOR_OF_ALARM_LOG_RECORD = 41,

        // Функции для обмена сжатыми файлами
        // открытие файла для доступа в сжатом виде
        MB_OPENING_FILE_FOR_ACCESS_IN_COMPRESSED_FORM = 42,
        // запись в сжатый файл
        MB_WRITING_COMPRESSED_FILE = 43,
        // чтение из сжатого файла
        MB_READING_COMPRESSED_FILE = 44,
        // закрытие сжатого файла
        MB_CLOSING_COMPRESSED_FILE = 45,

        //запись полного конфигуратора метронома
        MB_TRANSFERRING_CONFIGURATION_OF_COMMUNICATION_MODULE=46,
        //чтение количества файлов с бэкапами конфигурации
        MB_READING_NUMBER_OF_CONFIGURATION_BACKUPS=50,
        //чтение списка файлов с бэкапами конфигурации
        MB_READING_INFORMATION_ABOUT_CONFIGURATION_BACKUPS=51,

        /// <summary>
        /// Sub-function codes 52 to 61 are not declared in numeric order; only the assigned values
        /// matter.
        /// </summary>
        MBUF65_SC_CREATE_USER_ACCOUNT=52,          //  52  1  Создание  новой  учетной  записи  «пользователь  Modbus TCP/RTU» 
        MBUF65_SC_REMOVE_USER_ACCOUNT=53,          //  53  2  Удаление  учетной  записи  «пользователь  Modbus TCP/RTU» 
        MBUF65_SC_SET_PASSWORD_FOR_CONTROL_PANEL=54//  54  3  Задание  пароля  учетной  записи  «пользователь панели управления» 
        ,MBUF65_SC_SET_PASSWORD_FOR_KIWI=55,        //  55  4  Задание  пароля  учетной  записи  «рабочий  по обслуживанию данного устройства»
        /// <summary>
        /// 56 has no trailing comment; 57 and 58 are declared after 59 and 60.
        /// </summary>
        MBUF65_SC_ASSIGN_ACCESS_LEVEL_TO_USER_ACCOUNT =56 
        ,SECURITY_SETTINGS_WRITING=59              //  59  Запись общих настроек безопасности
        ,SECURITY_SETTINGS_READING=60             //  60  Чтение общих настроек безопасности

        ,MBUF65_SC_GET_CURRENT_USER_ACCOUNT=57    //Получить данные о текущей аккаунте
        ,MBUF65_SC_GET_USER_ACCOUNT_INFO=58       //Получить информацию о аккаунтах
        ,MBUF65_SC_CHANGE_USERNAME=61             //Изменить имя пользователя

        //Запись уставок функционального контроля и конфигурирования
        ,MB_WRITING_FCiC_SETTINGS = 103
        //запись файла конфигурации Мелиссы
        ,MB_APPLYING_MELISSCONFIGURATION_FILE=105

        ,MB_READING_INFORMATION_ABOUT_SENSORS_IN_NETWORK_THAT_REQUEST_ASSOCIATION_WITH_CURRENT_BASE=106
        ,MB_READING_INFORMATION_ABOUT_SENSORS_IN_NETWORK_THAT_HAVE_BEEN_PREVIOUSLY_DELETED_FROM_CONFIGURATION_AND_WITH_WHICH_AUTOMATIC_UNBINDING_HAS_FAILED=107

        //чтение статистики по времени завершения главного цикла БФПО и cтатистики по времени завершения задачи               
        ,READING_STATISTICS_ON_THE_COMPLETION_TIME_OF_THE_MAIN_BFPO_CYCLE_AND_STATISTICS_ON_TASK_COMPLETION_TIME = 108
        //запись параметров поиска новых устройств на канале  
        ,RECORDING_OF_DEVICE_SEARCH_PARAMETERS = 109
        
        //Получить информацию о найденных устройствах 
        ,READING_INFORMATION_ABOUT_FOUND_DEVICES = 110
        //Получить информацию о сигналах от устройств 
        ,READING_SIGNALS_FROM_DEVICES = 111

        //запись параметров поиска новых элементов на канале 101
        ,RECORDING_OF_ELEMENTS_101_SEARCH_PARAMETERS = 112
        //Получить информацию о найденных элементах 
        ,READING_INFORMATION_ABOUT_FOUND_ELEMENTS_101 = 113

        //Чтение значений уставок ФКиК
        ,READING_FCANDC_SETTINGS_VALUES = 114

        //Режим управления
        ,WRITE_STATE_SIGNALS_TO_DEVICE = 115

        //Чтение калибровочных коэффициентов модуля расширения
        ,READ_CALIBRATION_EXT_MODULE = 116
        //Запись калибровочных коэффициентов модуля расширения
        ,WRITE_CALIBRATION_EXT_MODULE = 117

        //Сброс настроек RS485/Ethernet к значениям по умолчанию
        ,RESET_RS485_ETH_TO_DEFAULT = 118

        //Запись значение произведенного изготовителем заводского номера, даты изготовления модулям
        ,WRITE_SERIALNUM_DATEMANUFACTURE = 119

        //Определить кол-во лог файлов на экстремуме
        ,READ_COUNT_LOGFILES_FROM_RS485 = 120
        //Считать порцию файлов
        ,READ_INFO_LOGFILES_FROM_RS485 = 121
        //Отправка команды на зверя
        ,SEND_COMMAND_TO_CONROL_RS_LOGS = 122

        //Фукция расширения ReqType.SET_DATETIME
        ,EXTENSION_SET_DATETIME = 123

        //Запрос состояния сетевых интерфейсов
        ,GET_STATE_NET_INTERFACES = 125
        //Запрос состояния модуля 4G
        ,GET_STATE_MODULE_4G = 131

        //Чтение роли устройства резервирования
        ,GET_RESERF_ROLE = 135

        //Запись роли устройства резервирования
        ,SET_RESERF_ROLE = 136,

        //Код длинной команды UF 65 (239)
        MB_TRANSMITTING_LONG_COMMAND=0xEF,       //Команда по протоколу передаётся в Data Block

        //UF 65 получение информации o состоянии буфера сервера
        MB_OBTAINING_INFORMATION_ABOUT_SERVER_BUFFER=0xF0,
        // чтение данных из буфера сервера
        MB_READING_DATA_FROM_SERVER_BUFFER=0xF1,
        // уведомление сервера о завершении чтения из буфера
        MB_NOTIFYING_SERVER_WHEN_READING_FROM_BUFFER_IS_COMPLETED=0xF2,

        //чтение параметров коммуникационных интерфейсов и протоколов
        MB_READING_PARAMETERS_OF_COMMUNICATION_INTERFACES_AND_PROTOCOLS=0xF3,
        //запись параметров коммуникационных интерфейсов и протоколов
        MB_WRITING_PARAMETERS_OF_COMMUNICATION_INTERFACES_AND_PROTOCOLS=0xF4,

        //чтение конфигурации интерфейса RS-485
        MB_READ_RS_485_INTERFACE_CONFIGURATION=0xFA,
        //запись конфигурации интерфейса RS-485
        MB_WRITING_RS_485_INTERFACE_CONFIGURATION=0xFB,

        //сброс диагностической информации устройства
        MB_RESETTING_DEVICE_DIAGNOSTIC_INFORMATION=0xFC,
        //чтение диагностической информации устройства
        MB_READING_DEVICE_DIAGNOSTIC_INFORMATION=0xFD,
        //чтение информации об устройстве
        MB_READING_DEVICE_INFORMATION=0xFE,

        // Подфункции Melissa 1.0 (106, 107, 0x17, 0x19, 109 - значения из ModbusMelissa_65SubFunc;
        // 100, 101, 102, 104 - коды этой библиотеки)
        //чтение размера конфигурации
        USER_DL_CFG_GET_SIZE = 106,
        //чтение порции конфигурации
        USER_DL_CFG_READ = 107,
        //чтение информации о журнале событий
        USER_GET_EVENT_LOG_INFO = 0x17,
        //чтение записей журнала событий
        USER_GET_EVENT_LOG_ENTRIES = 0x19,
        //чтение датчиков, запрашивающих привязку
        USER_RSP_ASSOC_READ = 109,
        //запись порции конфигурации
        USER_UL_CFG_WRITE = 100,
        //сохранение записанной конфигурации
        USER_UL_CFG_STORE = 101,
        //сброс конфигурации датчиков
        USER_RST_SENS_CONF = 102,
        //чтение состояния системной сигнализации
        USER_SYS_SGN_STATUS = 104,
    }
}
