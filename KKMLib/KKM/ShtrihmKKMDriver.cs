/*
 * Implements IKKMDriver over a DrvFR COM object created from a fixed CLSID. Each operation works
 * the same way: it assigns input properties on that object, invokes a method, and then reads
 * output properties from it. Those properties keep their values between calls, so later calls
 * depend on what earlier calls left behind. Commands sent through ExecuteCommand have their result
 * codes retried once or turned into exceptions. A receipt runs through OpenCheck,
 * RegiesterCheckItem and WriteCheckTotals to CloseCheck, and CollectFiscalData then reads the
 * document's data, including the total stored by WriteCheckTotals. Device serial and registration
 * numbers are cached per instance after the first read.
 */
using DrvFRLib;
using KKMAgent.KKM;
using KKMCommon.Messages;
using KKMCommon.Models;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace KKMLib.KKM
{
    class ShtrihmKKMDriver : IKKMDriver
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly DrvFR _driver = (DrvFR)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("E187099F-8C5C-4723-8866-D8DBB6353ADE")));

        /// <summary>
        /// Set by WriteCheckTotals and read back as the Amount in CollectFiscalData.
        /// </summary>
        private decimal _checkTotal;

        /// <summary>
        /// Null means the value has not been read from the device yet. Each value is fetched once
        /// per driver instance.
        /// </summary>
        string _KkmRegNumber = null;
        string _KkmSerialNumber = null;
        string _FnSerialNumber = null;

        public bool TryConnect()
        {
            // A non-positive configured port leaves the driver's existing ComNumber unchanged.
            if (AppSettings.GlobalParameters.ComPortNumber > 0)
            {
                _driver.ComNumber = AppSettings.GlobalParameters.ComPortNumber;
            }
            LoggerModel.Create(NLog.LogLevel.Debug, $"Драйвер ShtrihM - попытка подключиться к устройству: {_driver.ComNumber}", "");

            // Connect reports success with a result of zero.
            return _driver.Connect() == 0;
        }

        public bool IsConnected()
        {
            return _driver.Connected;
        }

        public void Close()
        {
            _driver.Disconnect();
        }

        public bool IsCheckOpen()
        {
            // Two probes are made in turn. A matching ECR mode answers true without the fiscal
            // storage query, otherwise a non-zero current fiscal document also counts as open.
            // Both queries go through ExecuteCommand, so a failing query throws instead of
            // returning false.
            ExecuteCommand(x => x.GetShortECRStatus(), "получения статуса чека");
            if (_driver.ECRMode == 8)
            {
                return true;
            }

            ExecuteCommand(x => x.FNGetStatus(), "получения статуса фискального документа");
            if (_driver.FNCurrentDocument != 0)
            {
                return true;
            }

            return false;
        }

        public void CancelCheck()
        {
            // Both cancellations are issued without checking their results.
            _driver.CancelCheck();
            _driver.FNCancelDocument();
        }

        public void OpenCheck(CheckType checkType, string email, bool IsElectronicCheck)
        {
            switch (checkType)
            {
                // Only Income and Return assign a type. For any other value nothing is assigned
                // here.
                case CheckType.Income: _driver.CheckType = 0; break;
                case CheckType.Return: _driver.CheckType = 2; break;
            }

            bool hasEmail = !string.IsNullOrEmpty(email);
            // The email is sent when one is given or when the check is electronic, even if the
            // address is then empty.
            if (IsElectronicCheck || hasEmail)
            {
                _driver.CustomerEmail = email;
                _driver.FNSendCustomerEmail();
            }
        }

        public void CloseCheck()
        {
            // StringForPrinting and the tax fields are reset because item registration and text
            // printing write to the same COM properties, and their values would otherwise reach
            // the closing command.
            _driver.TaxValue1 = 0m;
            _driver.TaxValue2 = 0m;
            _driver.TaxValue3 = 0m;
            _driver.TaxValue4 = 0m;
            _driver.TaxValue5 = 0m;
            _driver.TaxValue6 = 0m;
            _driver.TaxType = 0;
            _driver.StringForPrinting = "";

            ExecuteCommand(x => x.FNCloseCheckEx(), "закрытия чека");
            _driver.CutCheck();

            // The three-second pause follows the cut before control returns.
            Thread.Sleep(3000);
        }

        public void ClearMarkingCodesForTablesFN()
        {
        }

        public void RegiesterCheckItem(KKMCommon.Messages.KkmInfo kkmInfo, string name, decimal price, decimal count, int? nds, bool excisable = false, bool isFullPrepayment = false)
        {
            _driver.StringForPrinting = name;
            _driver.Price = price;
            // The COM Quantity property is a double, so the decimal count is converted here.
            _driver.Quantity = (double)count;
            _driver.Summ1Enabled = false;
            _driver.TaxValueEnabled = false;
            // Ставка НДС
            var paymentTypeSign = isFullPrepayment ? 1 : 4; // 1 – предоплата 100%, 4 – полный расчет
            _driver.PaymentTypeSign = paymentTypeSign;
            _driver.Tax1 = getNdsTaxEnumValue(nds, isFullPrepayment);
            // Признак предмета расчета
            var paymentItemSign = excisable ? 2 : 1; // 1 - товар, 2 - подакцизный товар
            _driver.PaymentItemSign = paymentItemSign;
            // The unit of measure is set only when FfdVersion is at least 120. A fractional count
            // such as 1.5 gets 11, while a whole count such as 2 gets 0.
            if (kkmInfo.FfdVersion >= 120)
            {
                if (count % 1 != 0)
                {
                    _driver.MeasureUnit = 11;
                }
                else
                {
                    _driver.MeasureUnit = 0;
                }
            }

            ExecuteCommand(x => x.FNOperation(), "регистрации позиции");
        }

        public void WriteCheckTotals(decimal cash, decimal cashless, decimal prepaymentAmount)
        {
            // Only the first three payment sums carry values. The rest are zeroed so that no
            // amount left from an earlier receipt is sent.
            _driver.Summ1 = cash;
            _driver.Summ2 = cashless;
            _driver.Summ3 = prepaymentAmount;
            _driver.Summ4 = 0;
            _driver.Summ5 = 0;
            _driver.Summ6 = 0;
            _driver.Summ7 = 0;
            _driver.Summ8 = 0;
            _driver.Summ8 = 0;
            _driver.Summ9 = 0;
            _driver.Summ10 = 0;
            _driver.Summ11 = 0;
            _driver.Summ12 = 0;
            _driver.Summ13 = 0;
            _driver.Summ14 = 0;
            _driver.Summ15 = 0;
            _driver.Summ16 = 0;

            // The prepayment is left out of the stored total, and the kopecks are dropped: 100.40
            // cash plus 50.30 cashless is stored as 150.
            _checkTotal = Math.Floor(cash + cashless);
        }

        public void SetRoundSum(decimal totalAmount)
        {
            // The fractional part is sent in kopecks: 150.75 gives 75. The int cast truncates, so
            // 150.755 also gives 75.
            var roundAmount = totalAmount - Math.Floor(totalAmount);
            var roundValue = (int)(100 * roundAmount);
            _driver.RoundingSumm = roundValue;
        }

        private void ExecuteCommand(Func<DrvFR, int> fn, string cmdName)
        {
            // A negative code is logged and retried once after three seconds, and success on that
            // retry ends the call. If the retry fails too, the original negative code is kept and
            // reaches the final throw, which reports the retry's ResultCode.
            var res = fn(_driver);
            if (res < 0)
            {
                LoggerModel.Create(NLog.LogLevel.Debug, $"Драйвер ShtrihM - ошибка при выполнении команды, код ошибки: {res}, описание: {_driver.ResultCodeDescription}", "");

                Thread.Sleep(3000);
                var res2 = fn(_driver);
                if (res2 == 0)
                {
                    return;
                }
            }

            // This code triggers ContinuePrint, a three-second wait and one retry. The retry's
            // code then goes through the checks below.
            if (res == 0x58)
            {
                _driver.ContinuePrint();
                Thread.Sleep(3000);

                res = fn(_driver);
            }

            // This code becomes a ReturnInvaludSumException. Every other non-zero code becomes a
            // KkmDriverException, which CloseShift inspects.
            if (res == 0x46)
            {
                throw new ReturnInvaludSumException();
            }

            if (res != 0)
            {
                throw new KkmDriverException(_driver.ResultCode, "Ошибка " + cmdName + ": " + _driver.ResultCodeDescription);
            }
        }
        public void SetCachierName(string cashierName)
        {
            // An empty name leaves the device tables untouched.
            if (string.IsNullOrEmpty(cashierName))
                return;

            var tableNum = GetNumberOfTableByName("ПАРОЛИ КАССИРОВ И АДМИНИСТРАТОРОВ");

            _driver.TableNumber = tableNum;
            _driver.FieldNumber = 2;
            // Field 2 is overwritten in rows 1 and 30 of the table found by name. Each row's
            // structure and current value are read before the write. None of these calls goes
            // through ExecuteCommand, so their results are not checked.
            foreach (var row in new[] { 1, 30 })
            {
                _driver.RowNumber = row;
                _driver.GetFieldStruct();
                _driver.ReadTable();
                _driver.ValueOfFieldString = cashierName;
                _driver.WriteTable();
            }
        }

        private int GetNumberOfTableByName(string TableName)
        {
            var maxNum = 15;
            // Tables 1 to 14 are scanned with a case-insensitive comparison in the current
            // culture. Zero is returned when no name matches.
            for (int i = 1; i < maxNum; i++)
            {
                _driver.TableNumber = i;
                _driver.GetTableStruct();
                if (_driver.TableName.Equals(TableName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return i;
                }
            }

            return 0;
        }

        public decimal ValidateCheckSum(decimal amountCalc)
        {
            // The computed amount is returned unchanged.
            return amountCalc;
        }

        public void PrintQrCode(string data)
        {
            _driver.BarCode = data;
            _driver.BarcodeType = 3;
            _driver.BarcodeParameter1 = 0;
            _driver.BarcodeParameter3 = 8;
            _driver.BarcodeParameter5 = 0;
            _driver.BarcodeAlignment = TBarcodeAlignment.baCenter;
            _driver.LoadAndPrint2DBarcode();
        }

        public void LoadClicheImage(string clicheFullPath)
        {
        }

        public void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo)
        {
            // The raw marking code is passed through KKMHelper.MarkCode before it is sent.
            var mark = KKMHelper.MarkCode(item.MarkingCode);
            WriteMarkingCodeNewFfd(item, mark);
        }

        private void WriteMarkingCodeNewFfd(OrderItem item, string mark)
        {
            LoggerModel.Create(NLog.LogLevel.Debug, $"Драйвер ShtrihM - (ФФД 1.2) старт проверки маркированного кода: {mark}, товар: {item.Name}, количество: {item.Count}, цена: {item.Price}", "");

            _driver.BarCode = mark;
            _driver.ItemStatus = 1;
            _driver.CheckItemMode = 0;
            // The status is cleared before the check so that the value read afterwards comes from
            // this command.
            _driver.KMServerCheckingStatus = 0;
            // The unit follows the same rule as item registration: fractional counts get 11, whole
            // counts get 0.
            if (item.Count % 1 != 0)
            {
                _driver.MeasureUnit = 11;
            }
            else
            {
                _driver.MeasureUnit = 0;
            }

            ExecuteCommand(x => x.FNCheckItemBarcode2(), "проверка маркированного товара");

            var KMServerCheckingStatus = _driver.KMServerCheckingStatus;
            // A status other than 15 is only logged. The code is still accepted into the receipt
            // below.
            if (KMServerCheckingStatus != 15)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"Драйвер ShtrihM - (ФФД 1.2) ошибка при проверке маркированного товара, статус: {KMServerCheckingStatus}", "");
            }
            else
            {
                LoggerModel.Create(NLog.LogLevel.Debug, $"Драйвер ShtrihM - (ФФД 1.2) успешная проверка маркированного товара, статус: {KMServerCheckingStatus}", "");
            }

            ExecuteCommand(x => x.FNAcceptMakringCode(), "установка тега у маркированного товара в чеке");
        }

        public void CutCheck()
        {
            _driver.CutCheck();
        }

        public int GetSessionNumber()
        {
            return 0;
        }

        public void PrintReport(bool closeShift, bool isElectronically)
        {
            // Shift closing goes through CloseShift, while any other report is printed without
            // clearing.
            if (closeShift)
            {
                CloseShift();
            }
            else
            {
                ExecuteCommand(x => x.PrintReportWithoutCleaning(), "снятия X-отчёта");
            }
        }

        private void CloseShift()
        {
            ExecuteCommand(x => x.FNGetStatus(), "получения статуса смены");
            // With a session state of 0 a warning is logged and no report is printed.
            if (_driver.FNSessionState == 0)
            {
                LoggerModel.Create(NLog.LogLevel.Warn, "Драйвер ShtrihM - смена не открыта", "");
                return;
            }

            try
            {
                ExecuteCommand(x => x.PrintReportWithCleaning(), "снятия Z-отчёта");
            }
            catch (KkmDriverException ex)
            {
                // On error code 0x33 the cashier name is written into the password table and the
                // report is retried once. Any other driver error is rethrown with its stack trace.
                if (ex.ErrorCode == 0x33)
                {
                    SetCachierName("КАССИР 1");
                    ExecuteCommand(x => x.PrintReportWithCleaning(), "снятия Z-отчёта");
                }
                else
                {
                    throw;
                }
            }
        }

        public bool RepeatCheckByNumber(int fd)
        {
            throw new NotImplementedException();
        }

        private string GetKkmRegNumber()
        {
            if (_KkmRegNumber == null)
            {
                // The same SerialNumber property holds whichever number the last command loaded.
                // The device serial is read right after its own query and the fiscal storage
                // serial right after FNGetStatus, so each value depends on that pairing. Only the
                // device serial is trimmed.
                _driver.FNGetFiscalizationResult();
                _KkmRegNumber = _driver.KKTRegistrationNumber;
            }

            return _KkmRegNumber;
        }

        private string GetKkmSerialNumber()
        {
            if (_KkmSerialNumber == null)
            {
                _driver.GetLongSerialNumberAndLongRNM();
                _KkmSerialNumber = _driver.SerialNumber.Trim();
            }

            return _KkmSerialNumber;
        }

        private string GetFnSerialNumber()
        {
            if (_FnSerialNumber == null)
            {
                _driver.FNGetStatus();
                _FnSerialNumber = _driver.SerialNumber;
            }

            return _FnSerialNumber;
        }

        public CheckFiscalData CollectFiscalData()
        {
            // The document number and fiscal sign are read from the COM object before the session
            // and status commands below are sent. None of these queries has its result checked.
            CheckFiscalData fiscalData = new CheckFiscalData
            {
                Amount = _checkTotal,
                FD = _driver.DocumentNumber,
                FP = _driver.FiscalSignAsString,
            };

            _driver.FNGetCurrentSessionParams();
            fiscalData.CheckNo = _driver.ReceiptNumber;
            fiscalData.SessionNo = _driver.SessionNumber;

            _driver.FNGetStatus();

            // The status command returns the date and the time separately. The time's hours,
            // minutes and seconds are added to the date, so a time of 14:05:30 becomes that moment
            // on the returned date.
            fiscalData.DateTime = _driver.Date.AddHours(_driver.Time.Hour).AddMinutes(_driver.Time.Minute).AddSeconds(_driver.Time.Second);
            fiscalData.ZN = GetKkmSerialNumber();
            fiscalData.FN = GetFnSerialNumber();
            fiscalData.RnKkm = GetKkmRegNumber();

            return fiscalData;
        }

        public void OpenDrawer()
        {
        }

        public void OpenNonFiscal()
        {
        }

        public void CloseNonFiscal()
        {
        }

        public int GetCharLineLength()
        {
            // A fixed width of 50 characters, which KKMTextPrinter uses for every layout.
            return 50;
        }

        public void PrintString(string caption, KKMCommon.Messages.KKmPrintStringAlign align, bool bold, bool isLarge = false)
        {
            _driver.StringForPrinting = caption;
            // Bold and large text are both printed through the wide-string command.
            if (bold || isLarge)
            {
                _driver.PrintWideString();
            }
            else
            {
                _driver.PrintString();
            }
        }

        public void PrintCheckCorrection(decimal amount, DateTime checkDate, string cashierName, bool isCash)
        {
            throw new NotImplementedException();
        }

        public KkmInfo DeviceInfo()
        {
            return new KkmInfo();
        }
        //Служебное изъятие: Команда AZO-AII - Для возможности проведения чеков коррекции
        public void cashOutcome(decimal paymentAmount)
        {
            // The amount is passed in Summ1 and the command's result is not checked. cashIncome
            // works the same way.
            _driver.Summ1 = paymentAmount;
            _driver.CashOutcome();
        }
        //Служебное внесение: Команда AZI-AIJ - Для возможности проведения чеков коррекции
        public void cashIncome(decimal paymentAmount)
        {
            _driver.Summ1 = paymentAmount;
            _driver.CashIncome();
        }

        private int getNdsTaxEnumValue(int? nds, bool isFullPrepayment)
        {
            // Maps a VAT rate to the device's tax code, with a separate code under full
            // prepayment: 20 gives 1, or 5 with full prepayment. Zero gives 3 whatever the
            // prepayment flag, and null or any other rate gives 0.
            if (nds == 5) return isFullPrepayment ? 9 : 7; // НДС 5%
            if (nds == 7) return isFullPrepayment ? 10 : 8; // НДС 7%
            if (nds == 10) return isFullPrepayment ? 6 : 2; // НДС 10%
            if (nds == 20) return isFullPrepayment ? 5 : 1; // НДС 20%
            if (nds == 0) return 3; // Без НДС

            return 0;
        }
    }
}
