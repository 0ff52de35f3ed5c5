using System;

namespace KKMLib.KKM
{
    /// <summary>
    /// Неожиданный пароль - 62
    /// </summary>
    public class InvalidPasswordException : Exception
    {
        /// <summary>
        /// Carries a fixed message so callers can show it without reading the device result code.
        /// </summary>
        public InvalidPasswordException()
            : base("Неверный пароль")
        { }
    }
    /// <summary>
    /// Неожиданный код 203 - Команда не поддерживается в данном режиме (Минимальное значение параметра 11)(Опереция недоступна в данном режиме)
    /// </summary>
    public class InvalidModeException : Exception
    {
        /// <summary>
        /// The operation name is appended to the message so the log tells which call hit the wrong
        /// device mode.
        /// </summary>
        public InvalidModeException(string operation)
            : base("Не  поддерживается  в данном  режиме устройства " + operation)
        { }
    }
    /// <summary>
    /// Сумма возврата(143) превышает сумму пробитых заказов
    /// </summary>
    public class ReturnInvaludSumException : Exception
    {
        /// <summary>
        /// Thrown by the Shtrih-M command wrapper when the device answers 0x46 to any command.
        /// </summary>
        public ReturnInvaludSumException()
            : base("Сумма возврата превышает сумму пробитых заказов")
        { }
    }
    /// <summary> Неожиданный код при исполнении операций на кассе - 208 неправильная длина </summary>
    public class InvalidCommandLengthException : Exception { }
    /// <summary> Печать чека прервана по причине неготовности кассы </summary>
    public class CloseReceiptInterruptedException : Exception { }
    /// <summary> Раняя попфторная попытка закрытия кассы </summary>
    public class SessionNotOpenException : Exception { }
    /// <summary>Ошибка проверки кода маркировки</summary>
    public class MarkingCodeValidationInProcessException : Exception { }
}
