using System;
using NLog;
using KKMCommon.Messages;

namespace KKMLib.Payment
{
    /// <summary>
    /// Представляет собой интерфейс драйвера эквайринговых устройств.
    /// </summary>
    public interface IPaymentDevice
    {
        /// <summary>
        /// Обработка платежа.
        /// </summary>
        ProcessPaymentResponse ProcessPayment(ProcessPaymentRequest req);

        /// <summary>
        /// Обработка возврата средств.
        /// </summary>
        ProcessPaymentResponse ProcessReturn(decimal amount);

        /// <summary>
        /// Закрывает смену за стороны драйвера эквайринга
        /// </summary>
        string CloseShift();

        /// <summary>
        /// Печатает итог или статистику за сторны драйвера эквайринга.
        /// </summary>
        string PrintStatistic(bool detailed = false);

        /// <summary>
        /// Отображает сервисное меню драйвера эквайринга
        /// </summary>
        string ServiceMenu();

        /// <summary>
        /// Событие, сигнализирует о необходимости перезагрузкиустройства.
        /// </summary>
        event EventHandler ReinitializationRequired;

        /// <summary>
        /// False when no acquiring driver is loaded; payment calls then cannot reach a terminal.
        /// </summary>
        bool HasDriver { get; }
    }



}
