namespace ModbusLib
{
    /// <summary>
    /// Коды ошибок библиотеки
    /// </summary>
    public enum MB_ErrorCodes : int
    {
        /// <summary>
        /// Нет ошибки
        /// </summary>
        NO_ERROR = 0,
        /// <summary>
        /// Ошибка открытия порта
        /// </summary>
        CONNECTION_ERROR = 1,
        /// <summary>
        /// Ошибка при получении ответа
        /// </summary>
        RX_ERR = 2,
        /// <summary>
        /// Тайм-аут ожидания ответа
        /// </summary>
        RX_TIMEOUT = 3,
        /// <summary>
        /// Некорректный ответ
        /// </summary>
        BAD_RESPONSE = 4,
        /// <summary>
        /// Ошибка отправки запроса
        /// </summary>
        TX_ERR = 5,
        /// <summary>
        /// Тайм-аут отправки запроса
        /// </summary>
        TX_TIMEOUT = 6,
        /// <summary>
        /// Неверная CRC в ответе
        /// </summary>
        WRONG_CRC = 7,
        /// <summary>
        /// Неверный идентификатор в ответе
        /// </summary>
        WRONG_IDENTIFIER = 8,
        /// <summary>
        /// Неверный адрес устройства в ответе
        /// </summary>
        WRONG_DEVICE_ADDRESS = 9,
        /// <summary>
        /// Неверный функциональный код в ответе
        /// </summary>
        WRONG_FUNCTION_CODE = 10,
        /// <summary>
        /// Недопустимая длина данных в ответе
        /// </summary>
        ILLEGAL_DATA_LENGTH = 11,
        /// <summary>
        /// Соединение закрыто
        /// </summary>
        CONNECTION_CLOSED = 12,
        /// <summary>
        /// Ошибка Modbus при выполнении запроса
        /// </summary>
        MODBUS_EXCEPTION = 13,
        /// <summary>
        /// Запись регистров под несколько запросов: прочитанный регистр не равен отправленному
        /// </summary>
        WRITTEN_REGISTER_IS_NOT_EQUAL_SENT_REGISTER = 14,
        /// <summary>
        /// Запись регистров под несколько запросов: количество записанных регистров не равно отправленному
        /// </summary>
        NUMBER_OF_WRITTEN_REGISTERS_IS_NOT_EQUAL_SENT_REGISTERS = 15,
        /// <summary>
        /// Передача запроса прервана пользователем
        /// </summary>
        USER_ABORTED_REQUEST = 16,
        /// <summary>
        /// таймаут на захват мьютекса
        /// </summary>
        MUTEX_LOCK_TIMEOUT = 17,
        /// <summary>
        /// пришел ответ с таким же transact id, но не с таким, который отправляли в последнем запросе
        /// </summary>
        WRONG_TRANSACTION_NUMBER = 18,
        /// <summary>
        /// В ответе меньше данных, чем ожидалось
        /// </summary>
        NOT_ENOUGH_DATA = 19,
        /// <summary>
        /// Расширенная ошибка
        /// </summary>
        EXTENDED_ERROR = 100,
        /// <summary>
        /// Исключение Modbus 2: недопустимый адрес данных
        /// </summary>
        DL_ILLEGAL_DATA_ADDRESS = EXTENDED_ERROR + 2,
        /// <summary>
        /// 200 - 230 - пользовательские ошибки библиотеки
        /// </summary>
        EXTENDED_USER_ERROR = 200,
    };

    public static class MB_ErrorCodesExtensions
    {
        /// <summary>
        /// Текст кода ошибки для журнала и сообщений: имя и число
        /// </summary>
        public static string ToString(System.Enum code)
        {
            return $"{code} ({System.Convert.ToInt32(code)})";
        }
    }
}
