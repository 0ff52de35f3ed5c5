// Stand-in for the bank card terminal and its driver (a device that cannot be had here): it approves or
// declines each operation from its request, keeps the shift's operations and builds its slips from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PaymentTerminal
{
    /// <summary>The terminal's answer to one operation.</summary>
    public class TerminalResult
    {
        public bool Approved { get; set; }
        /// <summary>Amount in kopecks.</summary>
        public decimal Amount { get; set; }
        public string Rrn { get; set; }
        public string CardHash { get; set; }
        public string Slip { get; set; }
        public string Error { get; set; }
        /// <summary>True when the terminal failed inside and asks to be restarted.</summary>
        public bool RestartRequired { get; set; }
    }

    public class CardTerminal
    {
        /// <summary>The one terminal of the shop.</summary>
        public static CardTerminal Default { get; } = new CardTerminal();

        private class Operation { public bool IsRefund; public long Kopecks; public string Rrn; public DateTime Time; }

        private readonly object _Lock = new object();
        private readonly List<Operation> _Shift = new List<Operation>();
        private int _ShiftNumber = 1;
        private long _Counter;

        public TerminalResult Sale(string terminalName, decimal amount) { return Process(terminalName, false, amount); }

        public TerminalResult Refund(string terminalName, decimal amount) { return Process(terminalName, true, amount); }

        private TerminalResult Process(string terminalName, bool isRefund, decimal amount)
        {
            lock (_Lock)
            {
                var now = DateTime.Now;
                var result = new TerminalResult { Amount = amount };
                try
                {
                    // The terminal's protocol carries whole kopecks in a 64-bit field.
                    long kopecks = decimal.ToInt64(amount);
                    result.Amount = kopecks;
                    if (kopecks <= 0)
                        result.Error = "Неверная сумма";
                    else if (isRefund && kopecks > Sum(false) - Sum(true))
                        result.Error = "Сумма возврата больше суммы оплат за смену";
                }
                catch (OverflowException)
                {
                    result.Error = "Сбой драйвера терминала: сумма вне диапазона";
                    result.RestartRequired = true;
                }
                result.Approved = result.Error == null;
                if (result.Approved)
                {
                    result.Rrn = now.ToString("yyMMddHHmmss") + (++_Counter).ToString("D4");
                    // No card is read here: the hash is taken over the operation's reference number.
                    using (var sha = SHA1.Create())
                        result.CardHash = string.Concat(sha.ComputeHash(Encoding.ASCII.GetBytes(result.Rrn)).Select(b => b.ToString("x2")));
                    _Shift.Add(new Operation { IsRefund = isRefund, Kopecks = (long)result.Amount, Rrn = result.Rrn, Time = now });
                }
                result.Slip = string.Join("\n", new[]
                {
                    terminalName,
                    isRefund ? "ВОЗВРАТ" : "ОПЛАТА",
                    "СУММА: " + Rub(result.Amount) + " РУБ",
                    "RRN: " + (result.Rrn ?? "-"),
                    now.ToString("dd.MM.yyyy HH:mm:ss"),
                    result.Approved ? "ОДОБРЕНО" : "ОТКАЗ: " + result.Error
                });
                return result;
            }
        }

        /// <summary>Closes the shift: the slip with its totals; a new shift begins.</summary>
        public string CloseShift(string terminalName)
        {
            lock (_Lock)
            {
                var slip = Report(terminalName, "ЗАКРЫТИЕ СМЕНЫ", false);
                _Shift.Clear();
                _ShiftNumber++;
                return slip;
            }
        }

        /// <summary>The shift's totals without closing it; detailed: a line per operation as well.</summary>
        public string Statistics(string terminalName, bool detailed)
        {
            lock (_Lock)
                return Report(terminalName, detailed ? "ДЕТАЛЬНЫЙ ОТЧЕТ" : "КРАТКИЙ ОТЧЕТ", detailed);
        }

        /// <summary>What the terminal shows for its service menu.</summary>
        public string ServiceMenu(string terminalName)
        {
            lock (_Lock)
                return string.Join("\n", terminalName, "СЕРВИСНОЕ МЕНЮ", $"СМЕНА № {_ShiftNumber}, ОПЕРАЦИЙ: {_Shift.Count}",
                    "1. ОПЛАТА", "2. ВОЗВРАТ", "3. КРАТКИЙ ОТЧЕТ", "4. ДЕТАЛЬНЫЙ ОТЧЕТ", "5. ЗАКРЫТИЕ СМЕНЫ");
        }

        private string Report(string terminalName, string title, bool detailed)
        {
            var lines = new List<string> { terminalName, $"{title} № {_ShiftNumber}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") };
            if (detailed)
                lines.AddRange(_Shift.Select(o => $"{o.Time:HH:mm:ss} {(o.IsRefund ? "ВОЗВРАТ" : "ОПЛАТА")} {Rub(o.Kopecks)} RRN {o.Rrn}"));
            lines.Add($"ОПЛАТА: {_Shift.Count(o => !o.IsRefund)} НА СУММУ {Rub(Sum(false))} РУБ");
            lines.Add($"ВОЗВРАТ: {_Shift.Count(o => o.IsRefund)} НА СУММУ {Rub(Sum(true))} РУБ");
            lines.Add($"ИТОГО: {Rub(Sum(false) - Sum(true))} РУБ");
            return string.Join("\n", lines);
        }

        private decimal Sum(bool refunds) { return _Shift.Where(o => o.IsRefund == refunds).Sum(o => (decimal)o.Kopecks); }

        private static string Rub(decimal kopecks) { return (kopecks / 100m).ToString("0.00", CultureInfo.InvariantCulture); }
    }
}
