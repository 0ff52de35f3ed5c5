// Stand-in for the fiscal register's driver (a device that cannot be had here), written from the
// calls AtolKKMDriver makes. It keeps the register's state in memory and prints everything the
// register would print to standard output, each line prefixed with "[ККТ]".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using static Atol.Drivers10.Fptr.Constants;

namespace Atol.Drivers10.Fptr
{
    /// <summary>
    /// Connection settings are stored by applySingleSettings and only logged by open, which
    /// succeeds or fails on the static CableConnected flag alone, whereas the library's open uses
    /// those settings to reach a register over its port or network; all handles share one in-memory
    /// register, so state survives destroy and a new Fptr.
    /// </summary>
    public class Fptr : IFptr
    {
        // --- The register itself: one per process, it outlives driver handles as a device would.
        private static readonly object Kkt = new object();
        private const string KktSerial = "00000000000001", FnSerial = "9999000000000001", RegNumber = "0000000001000001";
        private const int LineWidth = 48;
        private static uint _docNumber, _shiftNumber, _receiptNumber;
        private static bool _shiftOpen;
        private static DateTime _shiftOpenedAt, _lastDocTime;
        private static string _lastDocSign = "", _operator = "";
        private static Receipt _receipt;
        private static string _markingCode;          // code under validation, null when none
        private static List<string> _docLines;       // lines of the fiscal document being printed
        private static readonly Dictionary<uint, List<string>> Documents = new Dictionary<uint, List<string>>();
        private static readonly Dictionary<int, int> ShiftCounts = new Dictionary<int, int>();
        private static readonly Dictionary<int, decimal> ShiftSums = new Dictionary<int, decimal>();
        private static decimal _cashIn, _cashOut;
        private static readonly List<string> Pictures = new List<string>();

        // --- Physical conditions a test can put the register in.
        /// <summary>False while the register's cable is pulled: open and every command fail with "no connection" (2).</summary>
        public static volatile bool CableConnected = true;
        /// <summary>When set, another program opens a receipt on the register just before our next openReceipt.</summary>
        public static volatile bool ReceiptOpenedElsewhere;
        /// <summary>Moves the start of the open shift back by the given time (a shift left open for days).</summary>
        public static void AgeShift(TimeSpan by) { lock (Kkt) _shiftOpenedAt -= by; }

        private class Receipt { public int Type; public decimal Sum; public decimal? Total; public decimal Paid; }

        private static readonly Dictionary<int, string> ReceiptNames = new Dictionary<int, string>
        {
            { 1, "ПРИХОД" }, { 2, "ВОЗВРАТ ПРИХОДА" }, { 7, "ЧЕК КОРРЕКЦИИ (тип 7)" }, { 9, "ЧЕК КОРРЕКЦИИ (тип 9)" }
        };

        // --- The driver handle.
        private readonly Dictionary<string, string> _pendingSettings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private readonly Dictionary<int, object> _in = new Dictionary<int, object>();   // set since the last command
        private readonly Dictionary<int, object> _res = new Dictionary<int, object>();  // written by the last command
        private bool _opened;
        private int _error;
        private string _errorText = "Ошибок нет";

        public void setParam(int paramId, int value) { _in[paramId] = value; }
        public void setParam(int paramId, uint value) { _in[paramId] = value; }
        public void setParam(int paramId, bool value) { _in[paramId] = value; }
        public void setParam(int paramId, string value) { _in[paramId] = value ?? ""; }
        public void setParam(int paramId, double value) { _in[paramId] = value; }
        public void setParam(int paramId, float value) { _in[paramId] = value; }
        public void setParam(int paramId, byte[] value) { _in[paramId] = value ?? new byte[0]; }

        public uint getParamInt(int paramId) { object v = Res(paramId); return v == null ? 0u : Convert.ToUInt32(v); }
        public bool getParamBool(int paramId) { object v = Res(paramId); return v != null && Convert.ToBoolean(v); }
        public string getParamString(int paramId) { return Res(paramId)?.ToString() ?? ""; }
        public double getParamDouble(int paramId) { object v = Res(paramId); return v == null ? 0 : Convert.ToDouble(v); }
        public DateTime getParamDateTime(int paramId) { object v = Res(paramId); return v is DateTime ? (DateTime)v : default(DateTime); }
        public byte[] getParamByteArray(int paramId) { return Res(paramId) as byte[] ?? new byte[0]; }

        public void setSingleSetting(string key, string value) { _pendingSettings[key] = value; }
        public bool isOpened() { return _opened; }
        public int errorCode() { return _error; }
        public string errorDescription() { return _errorText; }
        /// <summary>
        /// This returns a fixed text, while the library's version() gives the version of the driver
        /// library that is loaded.
        /// </summary>
        public string version() { return "stand-in 1.0"; }

        public int applySingleSettings() => Run(false, () =>
        {
            foreach (var s in _pendingSettings) _settings[s.Key] = s.Value;
            _pendingSettings.Clear();
            return 0;
        });

        public int open() => Run(false, () =>
        {
            if (!CableConnected) return Fail(2, "Нет связи с ККТ");
            _opened = true;
            Print("соединение: " + string.Join(", ", _settings.Select(s => s.Key + "=" + s.Value)));
            return 0;
        });

        public int close() => Run(false, () => { _opened = false; return 0; });
        public int destroy() => Run(false, () => { _opened = false; _settings.Clear(); _pendingSettings.Clear(); return 0; });

        public int queryData() => Run(true, () =>
        {
            switch (Int(LIBFPTR_PARAM_DATA_TYPE))
            {
                case LIBFPTR_DT_STATUS:
                    _res[LIBFPTR_PARAM_RECEIPT_TYPE] = _receipt == null ? 0 : _receipt.Type;
                    _res[LIBFPTR_PARAM_SHIFT_NUMBER] = _shiftNumber;
                    return 0;
                case LIBFPTR_DT_RECEIPT_STATE:
                    _res[LIBFPTR_PARAM_RECEIPT_TYPE] = _receipt == null ? 0 : _receipt.Type;
                    _res[LIBFPTR_PARAM_RECEIPT_SUM] = (double)(_receipt == null ? 0 : _receipt.Total ?? _receipt.Sum);
                    return 0;
                case LIBFPTR_DT_SERIAL_NUMBER:
                    _res[LIBFPTR_PARAM_SERIAL_NUMBER] = KktSerial;
                    return 0;
                case 47: // characters per line for the font in 65539
                    _res[65601] = (uint)(Int(65539) == 2 ? LineWidth / 2 : LineWidth);
                    return 0;
                case 2: // unit versions: 65609 = 0 firmware, 1 configuration
                    if (Int(65609) > 1) return Fail(27, "Неверный номер модуля");
                    _res[65604] = "1.0";
                    return 0;
            }
            // Only the data types handled above are answered; the library's queryData supports
            // many more, and any of those fails here with code 27.
            return Fail(27, "Неверный тип запроса");
        });

        public int fnQueryData() => Run(true, () =>
        {
            switch (Int(LIBFPTR_PARAM_FN_DATA_TYPE))
            {
                case 9: _res[1037] = RegNumber; _res[1209] = 120u; return 0;
                case 2: _res[LIBFPTR_PARAM_SERIAL_NUMBER] = FnSerial; return 0;
                case 4:
                    _res[LIBFPTR_PARAM_DOCUMENT_NUMBER] = _docNumber;
                    _res[LIBFPTR_PARAM_FISCAL_SIGN] = _lastDocSign;
                    _res[LIBFPTR_PARAM_DATE_TIME] = _lastDocTime;
                    return 0;
                case 6: _res[LIBFPTR_PARAM_RECEIPT_NUMBER] = _receiptNumber; _res[LIBFPTR_PARAM_SHIFT_NUMBER] = _shiftNumber; return 0;
            }
            // As in queryData, only the listed fiscal-storage data types are answered here, far
            // fewer than the library's fnQueryData knows; the rest fail with code 27.
            return Fail(27, "Неверный тип запроса к ФН");
        });

        public int operatorLogin() => Run(true, () => { _operator = Str(1021); return 0; });

        public int openReceipt() => Run(true, () =>
        {
            if (ReceiptOpenedElsewhere)
            {
                ReceiptOpenedElsewhere = false;
                _receipt = new Receipt { Type = 1 };
                Print("==== ЧЕК: ПРИХОД, открыт другой программой");
            }
            if (_receipt != null) return Fail(67, "Чек уже открыт");
            if (_shiftOpen && DateTime.Now - _shiftOpenedAt > TimeSpan.FromHours(24)) return Fail(68, "Смена превысила 24 часа");
            int type = Int(LIBFPTR_PARAM_RECEIPT_TYPE);
            if (!ReceiptNames.ContainsKey(type)) return Fail(27, "Неверный тип чека");
            if (!_shiftOpen) OpenShift();
            _receipt = new Receipt { Type = type };
            _docLines = new List<string>();
            Print("==== ЧЕК: " + ReceiptNames[type] + ", кассир: " + _operator);
            if (Bool(LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY)) Print("  электронный чек, адрес покупателя: " + Str(1008));
            if (_in.ContainsKey(1174)) Print("  основание коррекции (1174): " + BitConverter.ToString(Bytes(1174)));
            return 0;
        });

        public int registration() => InReceipt(() =>
        {
            decimal price = Dec(LIBFPTR_PARAM_PRICE), qty = Dec(LIBFPTR_PARAM_QUANTITY);
            decimal sum = Math.Round(price * qty, 2, MidpointRounding.AwayFromZero);
            _receipt.Sum += sum;
            Print(string.Format("  {0}: {1} x {2} = {3}, НДС тип {4}", Str(LIBFPTR_PARAM_COMMODITY_NAME), M(price),
                qty.ToString("0.###", CultureInfo.InvariantCulture), M(sum), Int(LIBFPTR_PARAM_TAX_TYPE)));
            object mark = In(65760);
            if (mark != null) Print("    код маркировки: " + (mark is byte[] ? Encoding.ASCII.GetString((byte[])mark) : mark));
            return 0;
        });

        public int payment() => InReceipt(() =>
        {
            decimal sum = Dec(LIBFPTR_PARAM_PAYMENT_SUM);
            _receipt.Paid += sum;
            Print("  оплата " + PaymentName(Int(LIBFPTR_PARAM_PAYMENT_TYPE)) + ": " + M(sum));
            return 0;
        });

        public int receiptTotal() => InReceipt(() => { _receipt.Total = Dec(LIBFPTR_PARAM_SUM); Print("  итог чека установлен: " + M(_receipt.Total.Value)); return 0; });

        public int receiptTax() => InReceipt(() => { Print("  налог на чек: НДС тип " + Int(LIBFPTR_PARAM_TAX_TYPE) + ", сумма " + M(Dec(LIBFPTR_PARAM_TAX_SUM))); return 0; });

        public int closeReceipt() => InReceipt(() =>
        {
            decimal total = _receipt.Total ?? _receipt.Sum;
            if (_receipt.Paid < total) // the rest is paid by the payment type given with the close
            {
                Print("  оплата " + PaymentName(Int(LIBFPTR_PARAM_PAYMENT_TYPE)) + ": " + M(total - _receipt.Paid));
                _receipt.Paid = total;
            }
            Print("  ИТОГ: " + M(total) + (_receipt.Paid > total ? ", сдача: " + M(_receipt.Paid - total) : ""));
            _receiptNumber++;
            int count; ShiftCounts[_receipt.Type] = (ShiftCounts.TryGetValue(_receipt.Type, out count) ? count : 0) + 1;
            decimal sum; ShiftSums[_receipt.Type] = (ShiftSums.TryGetValue(_receipt.Type, out sum) ? sum : 0) + total;
            Print("  чек №" + _receiptNumber + ", смена №" + _shiftNumber);
            CloseDocument(total);
            _receipt = null;
            return 0;
        });

        public int cancelReceipt() => InReceipt(() => { Print("==== ЧЕК АННУЛИРОВАН"); _receipt = null; _docLines = null; return 0; });

        public int checkDocumentClosed() => Run(true, () => { _res[LIBFPTR_PARAM_DOCUMENT_CLOSED] = _receipt == null; return 0; });

        public int report() => Run(true, () =>
        {
            int type = Int(LIBFPTR_PARAM_REPORT_TYPE);
            if (type == 7)
            {
                List<string> lines;
                if (!Documents.TryGetValue((uint)Int(LIBFPTR_PARAM_DOCUMENT_NUMBER), out lines)) return Fail(27, "Документ не найден");
                Print("==== КОПИЯ ФД №" + Int(LIBFPTR_PARAM_DOCUMENT_NUMBER));
                foreach (string line in lines) Print(line);
                return 0;
            }
            if (type != 0 && type != 1) return Fail(27, "Неверный тип отчёта");
            if (_receipt != null) return Fail(67, "Открыт чек");
            if (type == 0 && !_shiftOpen) return Fail(73, "Смена не открыта");
            if (type == 0) _docLines = new List<string>();
            Print("==== " + (type == 0 ? "Z-ОТЧЁТ (закрытие смены)" : "X-ОТЧЁТ") + ", смена №" + _shiftNumber + (_shiftOpen ? "" : " (закрыта)") + ", кассир: " + _operator
                + (Bool(LIBFPTR_PARAM_REPORT_ELECTRONICALLY) ? ", электронно" : ""));
            foreach (var c in ShiftCounts) Print("  " + ReceiptNames[c.Key] + ": чеков " + c.Value + ", сумма " + M(ShiftSums[c.Key]));
            Print("  чеков в смене: " + _receiptNumber + ", внесено: " + M(_cashIn) + ", выплачено: " + M(_cashOut));
            if (type == 0)
            {
                _shiftOpen = false;
                CloseDocument(0);
            }
            return 0;
        });

        public int printText() => Run(true, () =>
        {
            bool large = Int(65539) == 2 || Bool(65540);
            int width = large ? LineWidth / 2 : LineWidth, align = Int(LIBFPTR_PARAM_ALIGNMENT);
            string text = Str(LIBFPTR_PARAM_TEXT);
            for (int i = 0; i == 0 || i < text.Length; i += width)
            {
                string part = text.Substring(i, Math.Min(width, text.Length - i));
                int pad = width - part.Length, left = align == 1 ? pad / 2 : align == 2 ? pad : 0;
                Print("|" + new string(' ', left) + part + new string(' ', pad - left) + "|" + (large ? " (крупно)" : ""));
            }
            return 0;
        });

        public int printBarcode() => Run(true, () =>
        {
            int type = Int(LIBFPTR_PARAM_BARCODE_TYPE);
            Print("[" + (type == LIBFPTR_BT_QR ? "QR" : "штрихкод тип " + type) + ", масштаб " + Int(LIBFPTR_PARAM_SCALE) + "] " + Str(LIBFPTR_PARAM_BARCODE));
            return 0;
        });

        public int beginNonfiscalDocument() => Run(true, () => { Print("---- нефискальный документ ----"); return 0; });
        public int endNonfiscalDocument() => Run(true, () => { Print("---- конец нефискального документа ----"); return 0; });
        public int cut() => Run(true, () => { Print("-------- отрез --------"); return 0; });
        public int openDrawer() => Run(true, () => { Print("денежный ящик открыт"); return 0; });

        public int cashIncome() => CashOperation(true);
        public int cashOutcome() => CashOperation(false);

        private int CashOperation(bool income) => Run(true, () =>
        {
            if (_receipt != null) return Fail(67, "Открыт чек");
            if (!_shiftOpen) OpenShift();
            decimal sum = Dec(LIBFPTR_PARAM_SUM);
            if (income) _cashIn += sum; else _cashOut += sum;
            Print((income ? "ВНЕСЕНИЕ: " : "ВЫПЛАТА: ") + M(sum) + ", смена №" + _shiftNumber);
            return 0;
        });

        public int clearPictures() => Run(true, () => { Pictures.Clear(); return 0; });

        /// <summary>
        /// This stub only checks that the file exists and records its path, numbering pictures from
        /// the list's length, while the library loads the image itself into the register's memory.
        /// </summary>
        public int uploadPictureMemory() => Run(true, () =>
        {
            string path = Str(65585);
            if (!File.Exists(path)) return Fail(27, "Файл картинки не найден");
            Pictures.Add(path);
            _res[LIBFPTR_PARAM_PICTURE_NUMBER] = (uint)Pictures.Count;
            Print("картинка №" + Pictures.Count + " загружена: " + path);
            return 0;
        });

        /// <summary>
        /// Any setting is accepted and nothing is stored, whereas the library writes the given
        /// setting into the register.
        /// </summary>
        public int writeDeviceSetting() => Run(true, () => 0);

        public int utilFormTlv() => Run(true, () =>
        {
            var tlv = new List<byte>();
            foreach (var p in _in.Where(p => p.Key < 65536).OrderBy(p => p.Key))
            {
                byte[] value = p.Value is string ? Encoding.UTF8.GetBytes((string)p.Value)
                    : p.Value is byte[] ? (byte[])p.Value
                    : p.Value is bool ? new[] { (byte)((bool)p.Value ? 1 : 0) }
                    : BitConverter.GetBytes(Convert.ToUInt32(p.Value));
                tlv.AddRange(BitConverter.GetBytes((ushort)p.Key));
                tlv.AddRange(BitConverter.GetBytes((ushort)value.Length));
                tlv.AddRange(value);
            }
            _res[65624] = tlv.ToArray();
            return 0;
        });

        /// <summary>
        /// Reading records always fails here with code 27, while the library returns the next
        /// record of a read begun beforehand.
        /// </summary>
        public int readNextRecord() => Run(true, () => Fail(27, "Нет записей для чтения"));

        public int beginMarkingCodeValidation() => Run(true, () =>
        {
            if (_markingCode != null) return Fail(401, "Проверка кода маркировки уже выполняется");
            _markingCode = Str(65760);
            return 0;
        });

        public int getMarkingCodeValidationStatus() => Run(true, () =>
        {
            _res[65850] = _markingCode != null;
            // A check service would not recognise a code mangled into Cyrillic by the scanner.
            if (_markingCode != null) _res[65886] = _markingCode.Any(c => c >= '\u0400' && c <= '\u04FF') ? 0u : 15u;
            return 0;
        });

        public int acceptMarkingCode() => Run(true, () => { _markingCode = null; return 0; });
        public int cancelMarkingCodeValidation() => Run(true, () => { _markingCode = null; return 0; });
        public int clearMarkingCodeValidationResult() => Run(true, () => { _markingCode = null; return 0; });

        // Runs one command: clears the last command's results and errors, then its input params.
        private int Run(bool needsConnection, Func<int> command)
        {
            lock (Kkt)
            {
                _res.Clear();
                _error = 0;
                _errorText = "Ошибок нет";
                try { return needsConnection && (!_opened || !CableConnected) ? Fail(2, "Нет связи с ККТ") : command(); }
                finally { _in.Clear(); }
            }
        }

        private int InReceipt(Func<int> command) => Run(true, () => _receipt == null ? Fail(12, "Чек не открыт") : command());

        private int Fail(int code, string text) { _error = code; _errorText = text; return -1; }

        private static void OpenShift()
        {
            _shiftNumber++;
            _receiptNumber = 0;
            _shiftOpen = true;
            _shiftOpenedAt = DateTime.Now;
            ShiftCounts.Clear(); ShiftSums.Clear();
            _cashIn = _cashOut = 0;
            _docLines = new List<string>();
            Print("==== ОТКРЫТИЕ СМЕНЫ №" + _shiftNumber + ", кассир: " + _operator);
            CloseDocument(0);
        }

        // Closes the fiscal document being printed: next FD number, time and a fiscal sign from its data.
        private static void CloseDocument(decimal sum)
        {
            // The fiscal sign made below is a SHA-256 hash of the storage serial, document number,
            // sum and time computed in this process, whereas a real register gets each document's
            // fiscal sign from its fiscal storage.
            _docNumber++;
            _lastDocTime = DateTime.Now;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(FnSerial + "|" + _docNumber + "|" + M(sum) + "|" + _lastDocTime.ToString("o")));
                _lastDocSign = BitConverter.ToUInt32(hash, 0).ToString("D10");
            }
            Print("  ФД №" + _docNumber + "  ФП " + _lastDocSign + "  " + _lastDocTime.ToString("dd.MM.yyyy HH:mm:ss") + "  ФН " + FnSerial);
            Documents[_docNumber] = _docLines;
            _docLines = null;
        }

        private static void Print(string line)
        {
            Console.WriteLine("[ККТ] " + line);
            if (_docLines != null) _docLines.Add(line);
        }

        private static string M(decimal sum) { return sum.ToString("0.00", CultureInfo.InvariantCulture); }

        private static string PaymentName(int type)
        {
            return type == LIBFPTR_PT_CASH ? "наличными" : type == LIBFPTR_PT_ELECTRONICALLY ? "электронно" : type == LIBFPTR_PT_PREPAID ? "предоплатой" : "тип " + type;
        }

        private object Res(int id) { object v; return _res.TryGetValue(id, out v) ? v : null; }
        private object In(int id) { object v; return _in.TryGetValue(id, out v) ? v : null; }
        private int Int(int id) { object v = In(id); return v == null ? 0 : Convert.ToInt32(v); }
        private bool Bool(int id) { object v = In(id); return v != null && Convert.ToBoolean(v); }
        private decimal Dec(int id) { object v = In(id); return v == null ? 0 : Convert.ToDecimal(v); }
        private string Str(int id) { return In(id)?.ToString() ?? ""; }
        private byte[] Bytes(int id) { return In(id) as byte[] ?? new byte[0]; }
    }
}
