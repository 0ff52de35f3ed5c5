using System;
using KKMCommon.Messages;
using KKMCommon.Models;
using NLog;
using PaymentTerminal;

namespace KKMLib.Payment
{
    /// <summary>
    /// A card terminal driven through its driver; the acquiring devices differ only in their name.
    /// </summary>
    public abstract class TerminalPaymentDevice : IPaymentDevice
    {
        private readonly CardTerminal _Terminal = CardTerminal.Default;
        private readonly string _Name;

        protected TerminalPaymentDevice(string name)
        {
            _Name = name;
        }

        // The terminal's name as its slips show it.
        private string SlipName => "ТЕРМИНАЛ " + _Name.ToUpper();

        /// <summary>
        /// Raised when the terminal asks to be restarted.
        /// </summary>
        public event EventHandler ReinitializationRequired;

        /// <summary>
        /// True while the terminal's driver is there.
        /// </summary>
        public bool HasDriver => _Terminal != null;

        /// <summary>
        /// Sale of req.Amount kopecks; the response keeps req.Info.
        /// </summary>
        public ProcessPaymentResponse ProcessPayment(ProcessPaymentRequest req)
        {
            LoggerModel.Create(LogLevel.Debug, $"Терминал {_Name} - оплата, сумма: {req.Amount}, запрос: {req.Info}");
            var response = ToResponse(_Terminal.Sale(SlipName, req.Amount));
            response.Info = req.Info;
            return response;
        }

        /// <summary>
        /// Refund of amount kopecks.
        /// </summary>
        public ProcessPaymentResponse ProcessReturn(decimal amount)
        {
            LoggerModel.Create(LogLevel.Debug, $"Терминал {_Name} - возврат, сумма: {amount}");
            return ToResponse(_Terminal.Refund(SlipName, amount));
        }

        /// <summary>
        /// Closes the terminal's shift and returns its slip.
        /// </summary>
        public string CloseShift()
        {
            LoggerModel.Create(LogLevel.Debug, $"Терминал {_Name} - закрытие смены");
            return _Terminal.CloseShift(SlipName);
        }

        /// <summary>
        /// The shift's totals, a line per operation when detailed.
        /// </summary>
        public string PrintStatistic(bool detailed = false)
        {
            LoggerModel.Create(LogLevel.Debug, $"Терминал {_Name} - статистика, детализация: {detailed}");
            return _Terminal.Statistics(SlipName, detailed);
        }

        /// <summary>
        /// What the terminal shows for its service menu.
        /// </summary>
        public string ServiceMenu()
        {
            LoggerModel.Create(LogLevel.Debug, $"Терминал {_Name} - сервисное меню");
            return _Terminal.ServiceMenu(SlipName);
        }

        private ProcessPaymentResponse ToResponse(TerminalResult result)
        {
            if (result.Approved)
                LoggerModel.Create(LogLevel.Debug, $"Терминал {_Name} - одобрено, сумма: {result.Amount}, RRN: {result.Rrn}");
            else
                LoggerModel.Create(LogLevel.Warn, $"Терминал {_Name} - отказ: {result.Error}");
            if (result.RestartRequired)
            {
                LoggerModel.Create(LogLevel.Error, $"Терминал {_Name} - требуется перезапуск");
                ReinitializationRequired?.Invoke(this, EventArgs.Empty);
            }
            return new ProcessPaymentResponse
            {
                IsSuccess = result.Approved,
                Amount = result.Amount,
                ErrorMessage = result.Error,
                Check = result.Slip,
                CardHash = result.CardHash,
                RNN = result.Rrn
            };
        }
    }
}
