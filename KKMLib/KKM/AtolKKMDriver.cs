/*
 * Drives an Atol fiscal cash register through one shared `IFptr` object, implementing
 * `IKKMDriver`: it connects, opens and closes receipts, registers items and marking codes, records
 * payments, prints text and reports, and reads fiscal data. Almost every operation stages values
 * with `setParam` on that shared object and then runs one driver command that reads them. Many
 * commands go through `ExecuteCommand`, which reconnects once on connection errors and turns
 * driver error codes into typed exceptions for callers. Device identifiers are fetched lazily and
 * cached in fields for the life of the instance.
 */
using System;
using Atol.Drivers10.Fptr;
using System.Linq;
using NLog;
using KKMCommon;
using KKMCommon.Messages;
using KKMCommon.Models;
using System.Threading;
using System.Text;
using KKMLib.Logic;
using KKMAgent.KKM;
using System.Net.NetworkInformation;
namespace KKMLib.KKM
{
    /// <summary>
    /// Every public method works on the single `_Atol` object, so a receipt is built by a sequence
    /// of calls on one instance: cashier, open check, items and marking codes, totals, then close.
    /// Code that reads driver results depends on the parameters staged just before it.
    /// </summary>
    class AtolKKMDriver : IKKMDriver
    {
        /// <summary>
        /// Static NLog logger for this class. The methods shown log through `LoggerModel.Create`
        /// instead.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once in the constructor and shared by every method. It holds the staged
        /// parameters between a `setParam` and the command that consumes them.
        /// </summary>
        private readonly IFptr _Atol;

        /// <summary>
        /// Font numbers written to parameter 65539 by `GetCharLineLength` and `PrintString`.
        /// </summary>
        private const int FONT_NORMAL = 1;
        private const int FONT_LARGE = 2;

        /// <summary>
        /// Caches filled on first use by `GetRnKkm`, `GetKkmSerialNumber` and `GetFnSerialNumber`.
        /// Null means the value has not been queried yet.
        /// </summary>
        private string _RnKKm;
        private string _KkmSerialNumber;
        private string _FnSerialNumber;

        public AtolKKMDriver()
        {
            _Atol = new Fptr();
        }
        /// <summary>
        /// Applies the connection settings from `AppSettings.GlobalParameters` and opens the
        /// device. It either throws from `ExecuteCommand` or returns whether the driver reports an
        /// open connection.
        /// </summary>
        public bool TryConnect()
        {
            // The model setting is applied before the port settings, and all of them take effect
            // only at the `applySingleSettings` call below.
            _Atol.setSingleSetting("Model", "500");

            // A connection type other than USB or Ethernet sets no port, and the device opens with
            // whatever port setting the driver already holds.
            switch (AppSettings.GlobalParameters.KkmConnectionType)
            {
                case KKMDevice.CONNECTION_USB:
                    LoggerModel.Create(LogLevel.Debug, "Драйвер Atol - подключение к устройству через USB");
                    _Atol.setSingleSetting("Port", 1.ToString());
                    break;
                case KKMDevice.CONNECTION_ETHERNET:
                    _Atol.setSingleSetting("Port", 2.ToString());
                    string[] ipPort = AppSettings.GlobalParameters.KkmIpPort.Split(':');
                    LoggerModel.Create(LogLevel.Debug, "Драйвер Atol - подключение к устройству через TCP/IP: " + ipPort[0] + ", " + ipPort[1]);
                    _Atol.setSingleSetting("IPAddress", ipPort[0]);
                    _Atol.setSingleSetting("IPPort", ipPort[1]);
                    break;
            }
            _Atol.setSingleSetting("OfdChannel", 2.ToString());

            // `noRepeat` is true here because `ExecuteCommand`'s retry path calls `TryConnect`
            // itself. Retrying inside that path would recurse on every connection failure.
            ExecuteCommand(a => a.applySingleSettings(), "applySingleSettings", true);
            ExecuteCommand(a => a.open(), "open", true);
            // A failed `open` with a non-connection error code throws before this line, so false
            // is returned only when the commands report success but the port still is not open.
            return IsConnected();
        }

        public bool IsConnected()
        {
            return _Atol.isOpened();
        }

        /// <summary>
        /// Closes the port only if it is open, then always calls `destroy`. After that the `_Atol`
        /// handle is released, so `Close` belongs at the end of the instance's use.
        /// </summary>
        public void Close()
        {
            if (_Atol.isOpened())
            {
                _Atol.close();
            }
            _Atol.destroy();
        }

        /// <summary>
        /// Reads the status block directly, without `ExecuteCommand`, so a failed query is neither
        /// retried nor raised. A nonzero receipt type is read as an open receipt.
        /// </summary>
        public bool IsCheckOpen()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_STATUS);
            _Atol.queryData();
            return _Atol.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_TYPE) != 0;
        }

        /// <summary>
        /// Only `CloseReceiptInterruptedException` (driver error 177) triggers the open-then-cancel
        /// fallback. Any other exception from the first cancel goes to the caller.
        /// </summary>
        public void CancelCheck()
        {
            try
            {
                //сначала пробуем стандартную команду отмены документа
                ExecuteCommand(a => a.cancelReceipt(), "cancel check");
            }
            catch (CloseReceiptInterruptedException)
            {
                //в принципе это нормально, т.к. тут происходит чистка некорректно закрытого чека
                //но, так же приходится открывать новый, чтобы убрать его
                //иначе возникает исключение про открытый документ при последующей попытке открытия
                ExecuteCommand(a => a.openReceipt(), "open check for cancel");
                ExecuteCommand(a => a.cancelReceipt(), "cancel check for cancel");
            }
        }

        /// <summary>
        /// The electronic flag is true when an email is given or `IsElectronicCheck` is set. The
        /// email is written to 1008 only in that case, so a forced electronic check with an empty
        /// email still writes that empty value.
        /// </summary>
        public void OpenCheck(CheckType checkType, string email, bool IsElectronicCheck)
        {
            bool hasMail = !String.IsNullOrEmpty(email);

            //устанавливаем признак принудительной печати электронного варианта чека
            if (IsElectronicCheck)
                hasMail = true;

            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, hasMail);
            // Parameter 1008 receives the email text exactly as passed in.
            if (hasMail)
                _Atol.setParam(1008, email);

            // A sale (Income) opens receipt type 1, a return opens receipt type 2.
            int receiptType = (checkType == CheckType.Income) ? 1 : 2;
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, receiptType);

            ExecuteCommand(a => a.openReceipt(), "open check");
        }


        /// <summary>
        /// Must follow `OpenCheck`, item registration and `WriteCheckTotals`. If the device does
        /// not confirm the close, the receipt is cancelled and an exception is thrown, so the
        /// caller has to build the receipt again.
        /// </summary>
        public void CloseCheck()
        {
            ExecuteCommand(a => a.closeReceipt(), "close check");

            // The check is repeated once a second while the call itself reports an error; a
            // register that still does not answer after 5 tries counts as disconnected.
            int attempts = 0;
            // `checkDocumentClosed` returns a negative value only when the query itself fails.
            // With five failures there are four one-second sleeps before `DeviceIsNotConnected` is
            // thrown.
            while (_Atol.checkDocumentClosed() < 0)
            {
                LoggerModel.Create(LogLevel.Warn, "Драйвер Atol - не удалось закрыть чек: " + _Atol.errorDescription());
                if (++attempts >= 5)
                    throw new DeviceIsNotConnected();
                Thread.Sleep(1000);
            }

            // This flag comes from the last successful `checkDocumentClosed` call in the loop
            // above.
            if (!_Atol.getParamBool(Constants.LIBFPTR_PARAM_DOCUMENT_CLOSED))
            {
                // Документ не закрылся.
                // Необходимо сделать запрос к ККТ для повторной попытки закрытия документа
                // или отменить его
                _Atol.cancelReceipt();
                LoggerModel.Create(LogLevel.Warn, "Драйвер Atol - чек не закрыт, исходя из параметра закрытия документа");
                throw new Exception("Документ не закрылся");
            }
        }

        /// <summary>
        /// A null or empty name sends nothing, so the operator registered earlier on the device
        /// stays in effect.
        /// </summary>
        public void SetCachierName(string cashierName)
        {
            if (!String.IsNullOrEmpty(cashierName))
            {
                _Atol.setParam(1021, cashierName);
                // Parameter 1203 is set to an empty string together with the name before
                // `operatorLogin`.
                _Atol.setParam(1203, "");
                _Atol.operatorLogin();
            }
        }

        /// <summary>
        /// Registers a receipt total rounded down to whole units, but only when the amount has a
        /// fractional part. For example, 123.45 sends 123, while 123.00 sends nothing.
        /// </summary>
        public void SetRoundSum(decimal totalAmount)
        {
            // `Math.Floor` rounds toward negative infinity, so a negative amount such as -5.5
            // becomes -6, not -5.
            decimal roundedTotalAmount = Math.Floor(totalAmount); // вычитаем дробную часть, для указания округленной суммы       

            if (totalAmount != roundedTotalAmount)
            {
                // The rounded total is converted to float before it is sent; `receiptTotal` is
                // called directly, so its result is not checked.
                _Atol.setParam(Constants.LIBFPTR_PARAM_SUM, (float)roundedTotalAmount);
                _Atol.receiptTotal();
            }
        }

        /// <summary>
        /// Compares the amount calculated by the caller with the receipt sum held by the device and
        /// returns the device's figure.
        /// </summary>
        public decimal ValidateCheckSum(decimal amountCalc)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_RECEIPT_STATE);
            ExecuteCommand(a => a.queryData(), "queryData (ValidateCheckSum)");
            decimal amountAtol = (decimal)_Atol.getParamDouble(Constants.LIBFPTR_PARAM_RECEIPT_SUM);
            // The tolerance is one whole unit in either direction. Calculated 100.00 against a
            // device sum of 100.90 passes and returns 100.90; against 101.50 the difference is
            // 1.5, so an exception is thrown.
            if (Math.Abs(amountCalc - amountAtol) > 1)
            {
                LoggerModel.Create(LogLevel.Debug, string.Format("Драйвер Atol - расчетная сумма чека: {0}, отличается от расчета полученного из драйвера {1}", amountCalc, amountAtol));
                throw new Exception("Неверная сумма чека, повтор печати");
            }
            return amountAtol;
        }

        /// <summary>
        /// Prints `data` as a centred QR code at scale 5, without `ExecuteCommand`, so a printing
        /// error is not reported.
        /// </summary>
        public void PrintQrCode(string data)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_BARCODE, data);
            _Atol.setParam(Constants.LIBFPTR_PARAM_BARCODE_TYPE, Constants.LIBFPTR_BT_QR);
            _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_CENTER);
            _Atol.setParam(Constants.LIBFPTR_PARAM_SCALE, 5u);
            _Atol.printBarcode();
        }

        /// <summary>
        /// Uses `noRepeat`, so a connection error here throws `DeviceIsNotConnected` without a
        /// reconnect attempt.
        /// </summary>
        public void ClearMarkingCodesForTablesFN()
        {
            //очищаем таблицы на ККМ, сохраненные ранее результаты проверки кодов маркировки из ИС МП ЧЗ.
            ExecuteCommand(a => a.clearMarkingCodeValidationResult(), "clear marking codes for tables FN", true);
        }

        /// <summary>
        /// Stages one item line and registers it in the open receipt. `kkmInfo.FfdVersion` selects
        /// whether the measure unit is sent, and `nds` with `isFullPrepayment` selects the tax
        /// value.
        /// </summary>
        public void RegiesterCheckItem(KkmInfo kkmInfo, string name, decimal price, decimal itemCount, int? nds, bool IsExcisable = false, bool isFullPrepayment = false)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_COMMODITY_NAME, name);
            _Atol.setParam(Constants.LIBFPTR_PARAM_PRICE, (double)price);
            _Atol.setParam(Constants.LIBFPTR_PARAM_QUANTITY, (double)itemCount);
            // The unit parameter 2108 is sent only when `FfdVersion` is at least 120; lower
            // versions register the item without it.
            if (kkmInfo.FfdVersion >= 120u)
            {
                // A whole quantity such as 3.0 gives unit 0, while 0.75 leaves a remainder and
                // gives unit 11. The same rule is used in `BeginMarkingCodeValidation`.
                if (itemCount % 1 == 0)
                {
                    _Atol.setParam(2108, 0u); //штучный товар
                }
                else
                {
                    _Atol.setParam(2108, 11u); //дробный товар (килограмм)
                }
            }
            _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_TYPE, getNdsTaxEnumValue(nds, isFullPrepayment));
            // Full prepayment writes mode 1 to parameter 1214; any other item writes mode 4.
            int commodityPaymentMode = isFullPrepayment ? 1 : 4;
            _Atol.setParam(1214, commodityPaymentMode);
            // An excisable item sends 2 in parameter 1212, and any other item sends 1.
            if (IsExcisable)
            {
                _Atol.setParam(1212, 2u);
            }
            else
            {
                _Atol.setParam(1212, 1u); //"обычный товар"
            }
            // Registration uses `noRepeat`, so a connection error here fails at once instead of
            // reconnecting and registering again.
            ExecuteCommand(a => a.registration(), "register item", true);
        }

        /// <summary>
        /// Each amount greater than zero becomes its own payment command, in the order cash,
        /// cashless, prepaid. For example, cash 300, cashless 200 and prepaid 0 give two payments.
        /// Zero or negative amounts are skipped.
        /// </summary>
        public void WriteCheckTotals(decimal cashAmount, decimal cashlessAmount, decimal prepaymentAmount)
        {
            //первый вариант - оплата наличными
            if (cashAmount > 0)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_CASH);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, (double)cashAmount);
                ExecuteCommand(a => a.payment(), "payment cash");
            }

            //второй вариант - оплата картой
            if (cashlessAmount > 0)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_ELECTRONICALLY);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, (double)cashlessAmount);
                ExecuteCommand(a => a.payment(), "payment cashless");
            }

            //третий вариант - предоплата
            if (prepaymentAmount > 0)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_PREPAID);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, (double)prepaymentAmount);
                ExecuteCommand(a => a.payment(), "payment prepaid");
            }
        }

        /// <summary>
        /// Replaces the pictures stored in device memory with the file at `clicheFullPath` and
        /// writes device setting 189 so that the picture is printed. Setting 190 is cleared.
        /// </summary>
        public void LoadClicheImage(string clicheFullPath)
        {
            // Clearing first means the uploaded picture is the only one in memory when its number
            // is read back.
            ExecuteCommand(a => a.clearPictures(), "clearPictures");

            _Atol.setParam(65585, clicheFullPath);
            _Atol.setParam(65685, 100.0);
            ExecuteCommand(a => a.uploadPictureMemory(), "uploadPictureMemory");
            // The device assigns the picture number during the upload. It is read straight from
            // the result of `uploadPictureMemory`.
            uint pictureNumber = _Atol.getParamInt(Constants.LIBFPTR_PARAM_PICTURE_NUMBER);

            //печать изображения перед чеком
            _Atol.setParam(65650, 189u);
            // The setting text embeds that number; for picture 3 the value written is
            // "¶3,center¶".
            _Atol.setParam(65651, string.Format("¶{0},center¶", pictureNumber));
            ExecuteCommand(a => a.writeDeviceSetting(), "writeDeviceSetting");

            //печать изображения после чека
            _Atol.setParam(65650, 190u);
            _Atol.setParam(65651, "");
            ExecuteCommand(a => a.writeDeviceSetting(), "writeDeviceSetting");
        }

        /// <summary>
        /// Shorthand that allows one reconnect-and-retry on connection errors.
        /// </summary>
        private void ExecuteCommand(Func<IFptr, int> cmd, string cmdName)
        {
            ExecuteCommand(cmd, cmdName, false);
        }

        /// <summary>
        /// Runs a driver call and returns only on a non-negative result. On failure it reads
        /// `errorCode`, optionally reconnects once, and throws an exception chosen by that code.
        /// </summary>
        private void ExecuteCommand(Func<IFptr, int> cmd, string cmdName, bool noRepeat)
        {
            int result = cmd(_Atol);
            if (result < 0)
            {
                //при ошибках подключения пробуем заново подключиться
                //и еще раз выполнить команду
                int lastError = _Atol.errorCode();
                // Codes 1 to 4 are the only ones treated as connection errors; every other code
                // goes straight to the mapping below.
                bool retryOpen = lastError == 1 ||
                    lastError == 2 ||
                    lastError == 3 ||
                    lastError == 4;

                if (retryOpen && !noRepeat)
                {
                    LoggerModel.Create(LogLevel.Debug, "Драйвер Atol - ошибка подключения, попытка повтора выполнения команды: " + cmdName);
                    // Reconnecting reapplies the settings and reopens the port. If that fails,
                    // `TryConnect` throws from its own `noRepeat` commands, and that exception
                    // replaces the original one.
                    TryConnect();
                    // The same delegate is run again on the reopened connection. A success returns
                    // as if the first call had worked.
                    if (cmd(_Atol) >= 0)
                        return;
                    lastError = _Atol.errorCode();
                    // The error code is read again so that a different failure on the retry, such
                    // as out of paper (44), is mapped by its own code below.
                    retryOpen = lastError >= 1 && lastError <= 4;
                }

                // If the connection error persists after the retry, or retrying was disabled,
                // callers get DeviceIsNotConnected; another error from the retry is mapped below.
                if (retryOpen)
                {
                    throw new DeviceIsNotConnected();
                }

                // Each remaining code maps to one exception type, so callers can catch specific
                // cases. For example, `CancelCheck` catches 177, `PrintReport` catches 73, and
                // `WriteMarkingCodeNewFfd` catches 401.
                if (lastError == 68)
                {
                    throw new ToLongSessionException();
                }

                if (lastError == 44)
                {
                    throw new Exception("Драйвер Atol - В ККМ закончилась бумага. Замените бумагу для продолжения печати");
                }

                if (lastError == 12)
                {
                    throw new InvalidModeException(cmdName);
                }
                if (lastError == 67 ||
                    lastError == 69 ||
                    lastError == 82)
                {
                    throw new AnotherCheckOpenException(lastError);
                }

                if (lastError == 80)
                {
                    throw new ReturnInvaludSumException();
                }

                if (lastError == 27)
                {
                    //команда или аргументы некорректны
                    throw new InvalidCommandLengthException();
                }

                if (lastError == 177)
                {
                    //из-за прерывания при закрытии чека или неудачного закрытия
                    throw new CloseReceiptInterruptedException();
                }

                if (lastError == 73)
                {
                    //смена не открыта
                    throw new SessionNotOpenException();
                }

                //если пользователь не успел отсканировать код маркировки и ККМ находится в процессе ожидания валидации кода
                if (lastError == 401)
                    throw new MarkingCodeValidationInProcessException();

                // Any code not listed ends here, with the raw result, the error code, the driver's
                // description and the command name in the message.
                throw new Exception(string.Format("Драйвер Atol - ошибка {0} {1}: {2} ({3})", result, lastError, _Atol.errorDescription(), cmdName));
            }
        }


        //маркировка товаров в ФФД 1.2 отличается от ФФД 1.05 
        public void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo)
        {
            // The code is normalized by `KKMHelper.MarkCode` before either path uses it.
            string markNormalized = KKMHelper.MarkCode(item.MarkingCode);
            // 120 is the same threshold that `RegiesterCheckItem` uses to send the measure unit.
            if (kkmInfo.FfdVersion >= 120u)
            {
                WriteMarkingCodeNewFfd(item, markNormalized);
            }
            else
            {
                WriteMarkingCodeOldFfd(markNormalized);
            }
        }

        //ФФД 1.2
        private void WriteMarkingCodeNewFfd(OrderItem item, string mark)
        {
            // Status 2 is sent both when validation starts and in the final item parameters at the
            // end of the method.
            uint markingCodeStatus = 2u;
            LoggerModel.Create(LogLevel.Debug, string.Format("Драйвер Atol - (ФФД 1.2) запуск проверки кода маркированного товара: {0}, наименование товара: {1}, количество товара: {2}, цена товара: {3}"
                , mark, item.Name, (double)item.Count, (double)item.Price));
            // Error 401 means an earlier validation is still pending; that validation is cancelled
            // and this one is started once more. A second 401 goes to the caller.
            try
            {
                BeginMarkingCodeValidation(item, mark, markingCodeStatus);
            }
            catch (MarkingCodeValidationInProcessException)
            {
                //отменяем незавершенную проверку предыдущего кода маркировки и запускаем проверку заново
                ExecuteCommand(a => a.cancelMarkingCodeValidation(), "cancelMarkingCodeValidation");
                BeginMarkingCodeValidation(item, mark, markingCodeStatus);
            }

            bool isMarkingCodeResult = false;
            // Polls up to 100 times with 100 ms pauses, so it waits about ten seconds for the
            // result flag before giving up with an exception.
            for (int i = 0; i < 100; i++)
            {
                //проверка результата проверки кода маркировки
                ExecuteCommand(a => a.getMarkingCodeValidationStatus(), "getMarkingCodeValidationStatus");
                isMarkingCodeResult = _Atol.getParamBool(65850);
                if (isMarkingCodeResult) break;
                Thread.Sleep(100);
            }
            if (!isMarkingCodeResult)
                throw new Exception("Драйвер Atol - (ФФД 1.2) превышен таймаут ожидания данных из Честного знака по маркированному товару");

            // 15 is the only result treated as a pass. It is logged at Debug level and skips the
            // character-conversion path below.
            uint markingCodeValidationResult = _Atol.getParamInt(65886);
            if (markingCodeValidationResult != 15u)
            {
                LoggerModel.Create(LogLevel.Error, string.Format("Драйвер Atol - (ФФД 1.2) завершена проверка маркированного товара через Честный знак, код товара: {0}, результат проверки: {1}"
                     , mark, markingCodeValidationResult));
            }
            else
            {
                LoggerModel.Create(LogLevel.Debug, string.Format("Драйвер Atol - (ФФД 1.2) завершена проверка маркированного товара через Честный знак, код товара: {0}, результат проверки: {1}"
                     , mark, markingCodeValidationResult));
            }
            //на некоторых моделях сканеров производятся невидимые изменения марикровочных кодов
            //могут быть заменены латинские символы на кириллические и наоборот
            //чтобы избавится от этого нужно выбрать соответствующую раскладку клавиатуры при подключении сканера
            //но, когда сканер уже подключен, то замены не происходит
            //защиты от этого нет, можно лишь пробовать распознавать такую ситуацию и заменять одни символы на другие
            if (markingCodeValidationResult != 15u)
            {
                // The two `ContainsBothCyrillicAndLatin` checks choose one of three branches. The
                // first two only log what the converted code would be and keep the original mark
                // and result; only the third revalidates with the converted code.
                if (HttpServer.ContainsBothCyrillicAndLatin(mark, HttpServer.EnumLanguage.Latin))
                {
                    LoggerModel.Create(LogLevel.Error, "Драйвер Atol - (ФФД 1.2) SCANNER_BUG нет возможности заменить символы в маркированном коде, т.к. найдены символы кириллицы, результат после конвертирования: " + HttpServer.ReplaceCyrillicWithLatin(mark, HttpServer.CyrillicToLatinMap));
                }
                else if (!HttpServer.ContainsBothCyrillicAndLatin(mark, HttpServer.EnumLanguage.Cyrillic))
                {
                    LoggerModel.Create(LogLevel.Error, "Драйвер Atol - (ФФД 1.2) SCANNER_BUG нет возможности заменить символы в маркированном коде, т.к. не найдено ни одного русского символа, результат после конвертирования: " + HttpServer.ReplaceCyrillicWithLatin(mark, HttpServer.CyrillicToLatinMap));
                }
                else
                {
                    // The converted code goes through the same start, cancel-on-401 and polling
                    // steps as the original one.
                    string reformatMark = HttpServer.ReplaceCyrillicWithLatin(mark, HttpServer.CyrillicToLatinMap);
                    LoggerModel.Create(LogLevel.Debug, "Драйвер Atol - (ФФД 1.2) SCANNER_BUG попытка заменить код товара из-за проблем выбора раскладки клавиатуры, результат конвертирования: " + reformatMark);
                    try
                    {
                        BeginMarkingCodeValidation(item, reformatMark, markingCodeStatus);
                    }
                    catch (MarkingCodeValidationInProcessException)
                    {
                        //отменяем незавершенную проверку предыдущего кода маркировки и запускаем проверку заново
                        ExecuteCommand(a => a.cancelMarkingCodeValidation(), "cancelMarkingCodeValidation");
                        BeginMarkingCodeValidation(item, reformatMark, markingCodeStatus);
                    }

                    //проверка на доступность ответа по новому коду маркировки
                    for (int i = 0; i < 100; i++)
                    {
                        //проверка результата проверки кода маркировки
                        ExecuteCommand(a => a.getMarkingCodeValidationStatus(), "getMarkingCodeValidationStatus");
                        isMarkingCodeResult = _Atol.getParamBool(65850);
                        if (isMarkingCodeResult) break;
                        Thread.Sleep(100);
                    }
                    if (!isMarkingCodeResult)
                        throw new Exception("Драйвер Atol - (ФФД 1.2) SCANNER_BUG превышен таймаут ожидания данных из Честного знака по маркированному товару");

                    //получение результата проверки нового кода маркировки
                    markingCodeValidationResult = _Atol.getParamInt(65886);
                    //обновление кода маркировки
                    mark = reformatMark;
                    // After conversion the new mark and its result are used whatever the result
                    // is, even when it is still not 15.
                    LoggerModel.Create(LogLevel.Debug, string.Format("Драйвер Atol - (ФФД 1.2) SCANNER_BUG завершение проверки кода маркировки, результат: {0}", markingCodeValidationResult));
                }
            }

            //подтверждение использования кода маркировки
            ExecuteCommand(a => a.acceptMarkingCode(), "acceptMarkingCode");

            //передача кода маркировки в чек
            _Atol.setParam(65760, mark);

            //проверенный код маркировки для передачи в чек
            _Atol.setParam(65852, 0u);

            // The mark, status and validation result staged here are left on `_Atol` for the item
            // registration that follows.
            _Atol.setParam(65846, markingCodeStatus);
            _Atol.setParam(65886, markingCodeValidationResult);
        }

        //ФФД <= 1.1
        private void WriteMarkingCodeOldFfd(string mark)
        {
            // Keeps only the low byte of each UTF-16 code unit. For example, "A1" encodes as 41 00
            // 31 00 and becomes 41 31. A character above U+00FF loses its high byte.
            byte[] unicodeBytes = Encoding.Unicode.GetBytes(mark);
            // The result has one byte per UTF-16 code unit, because `Encoding.Unicode` always
            // produces two bytes per unit.
            byte[] markBytes = new byte[unicodeBytes.Length / 2];
            for (int i = 0; i < unicodeBytes.Length / 2; i++)
            {
                markBytes[i] = unicodeBytes[i * 2];
            }
            LoggerModel.Create(LogLevel.Debug, string.Format("Драйвер Atol - (ФФД <= 1.1) маркированный товар, код товара: {0}, длинна кода: {1}", mark, markBytes.Length));
            // The old format sends the mark as a byte array, unlike the newer path, which sends it
            // as a string; mode 0 then replaces the validation mode 256 used there.
            _Atol.setParam(65760, markBytes);
            _Atol.setParam(65826, 0u);
        }

        //запуск начала проверки кода маркировки на ККМ
        private void BeginMarkingCodeValidation(OrderItem item, string mark, uint status)
        {
            //режим обработки кода маркировки
            _Atol.setParam(65826, 256u); //0x00000100
            //код маркировки
            _Atol.setParam(65760, mark);
            //значение, указывающее на статус кода маркировки: кодом маркировки подлежит проверке
            _Atol.setParam(65846, status); //0x00000002
            //количество проверяемой товарной позиции
            _Atol.setParam(Constants.LIBFPTR_PARAM_QUANTITY, (double)item.Count);
            // This uses the same whole-versus-fractional test as `RegiesterCheckItem`, applied to
            // the item's `Count`: 2.0 gives 0 and 1.25 gives 11.
            if (item.Count % 1 == 0)
            {
                _Atol.setParam(65851, 0u); //указывает способ измерения предмета расчета: штука
            }
            else
            {
                _Atol.setParam(65851, 11u); //указывает способ измерения предмета расчета: килограмм
            }
            //дополнительная проверка товара
            _Atol.setParam(65845, true);
            //значение, указывающее на статус товара
            _Atol.setParam(65852, 0u);

            //начать проверку нового кода маркировки
            ExecuteCommand((a) => a.beginMarkingCodeValidation(), "beginMarkingCodeValidation");
        }

        /// <summary>
        /// Wraps the cut in its own non-fiscal document. None of the three calls goes through
        /// `ExecuteCommand`, so failures are not raised.
        /// </summary>
        public void CutCheck()
        {
            // Полная отрезка чека
            _Atol.beginNonfiscalDocument();
            _Atol.setParam(65552, 0u);
            _Atol.cut();
            _Atol.endNonfiscalDocument();
        }

        /// <summary>
        /// Reads the shift number from the status block; a failed `queryData` is not checked.
        /// </summary>
        public int GetSessionNumber()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_STATUS);
            _Atol.queryData();

            return (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER);
        }

        /// <summary>
        /// `closeSession` true selects report type 0 and false selects type 1.
        /// `checkDocumentClosed` runs only after the report command has succeeded.
        /// </summary>
        public void PrintReport(bool closeSession, bool isElectronically)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_REPORT_ELECTRONICALLY, isElectronically);
            _Atol.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, closeSession ? 0 : 1);
            try
            {
                ExecuteCommand(a => a.report(), "report");
                ExecuteCommand(a => a.checkDocumentClosed(), "checkDocumentClosed");
            }
            catch (SessionNotOpenException)
            {
                //если попытаться напечатать отчет, когда смена не открыта, то возникнет исключение и подключение к устройству сбросится
                AppSettings.QueueNotifyHandler("Смена закрыта, снятие отчёта невозможно");
                // The session-not-open case is reported to the user through the notify handler and
                // then swallowed; any other exception reaches the caller.
                LoggerModel.Create(LogLevel.Debug, "Драйвер Atol - смена уже закрыта (нет открытой смены)");
            }
        }

        /// <summary>
        /// Asks the device to print report type 7 for fiscal document number `fd`. Every exception
        /// is logged and turned into false, so the caller only learns whether it worked.
        /// </summary>
        public bool RepeatCheckByNumber(int fd)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, 7u);
            _Atol.setParam(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, fd);
            try
            {
                ExecuteCommand(a => a.report(), "report");
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, "Драйвер Atol - ошибка печати чека: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The value is queried once per instance and then served from `_RnKKm`, even after a
        /// reconnect.
        /// </summary>
        private string GetRnKkm()
        {
            if (_RnKKm == null)
            {
                // Запрашиваем Регистрационный номер ККТ
                _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 9u);
                _Atol.fnQueryData();
                // The result is read from parameter 1037 of FN data type 9; `DeviceInfo` uses the
                // same data type for the FFD version.
                _RnKKm = _Atol.getParamString(1037);
            }
            return _RnKKm;
        }

        /// <summary>
        /// Cached like `GetRnKkm`, but it reads the device serial number through `queryData`
        /// instead of `fnQueryData`.
        /// </summary>
        private string GetKkmSerialNumber()
        {
            if (_KkmSerialNumber == null)
            {
                // Запрашиваем Заводской номер ККТ
                _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_SERIAL_NUMBER);
                _Atol.queryData();
                _KkmSerialNumber = _Atol.getParamString(Constants.LIBFPTR_PARAM_SERIAL_NUMBER);
            }
            return _KkmSerialNumber;
        }

        /// <summary>
        /// This also reads `LIBFPTR_PARAM_SERIAL_NUMBER`, but after `fnQueryData` with FN data type
        /// 2, so it yields the FN serial number, not the device one.
        /// </summary>
        private string GetFnSerialNumber()
        {
            if (_FnSerialNumber == null)
            {
                // Запрашиваем Серийный номер ФН
                _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 2u);
                _Atol.fnQueryData();
                _FnSerialNumber = _Atol.getParamString(Constants.LIBFPTR_PARAM_SERIAL_NUMBER);
            }
            return _FnSerialNumber;
        }

        /// <summary>
        /// безопасное чтение следующей записи
        /// </summary>
        private int readNextRecord(IFptr fptr, string recordsID)
        {
            // Sets the record set id on the `fptr` passed in, not on `_Atol`.
            try
            {
                fptr.setParam(65764, recordsID);
                return fptr.readNextRecord();
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, String.Format("test> Драйвер Atol - критическая ошибка, невозможно считать следующую строку: {0}", ex));
                // A thrown exception becomes -1, the same negative sign that driver calls use for
                // failure, so callers need only check for a negative result.
                return -1;
            }
        }

        // Последняя проведённая фискальная операция

        public CheckFiscalData CollectFiscalData()
        {
            // Gathers the register identifiers from the caches, then two FN queries about the last
            // document. None of the queries checks for errors.
            CheckFiscalData fdd = new CheckFiscalData();
            // Запрашиваем Регистрационный номер ККТ
            fdd.RnKkm = GetRnKkm();
            fdd.ZN = GetKkmSerialNumber();
            fdd.FN = GetFnSerialNumber();

            // Запрашиваем фискальный признак документа
            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 4u);
            _Atol.fnQueryData();
            // The number, fiscal sign and date-time all come from the same type 4 query and must
            // be read before the next `fnQueryData` changes the results.
            fdd.FD = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
            fdd.FP = _Atol.getParamString(Constants.LIBFPTR_PARAM_FISCAL_SIGN);
            fdd.DateTime = _Atol.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);

            // Запрашиваем Номер чека
            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 6u);
            _Atol.fnQueryData();

            // The receipt number and the shift number both come from the type 6 query.
            fdd.CheckNo = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_NUMBER);
            fdd.SessionNo = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER);

            return fdd;
        }

        public void OpenDrawer()
        {
            ExecuteCommand(a => a.openDrawer(), "open drawer");
        }

        public void OpenNonFiscal()
        {
            // The electronic flag is cleared first, so a value left over from `OpenCheck` does not
            // affect the non-fiscal document.
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, false);
            ExecuteCommand(a => a.beginNonfiscalDocument(), "begin doc");
        }

        public void CloseNonFiscal()
        {
            ExecuteCommand(a => a.endNonfiscalDocument(), "end doc");
        }

        /// <summary>
        /// Queries the characters per line for the normal font. A reported 0 falls back to 36.
        /// </summary>
        public int GetCharLineLength()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 47u);
            _Atol.setParam(65539, FONT_NORMAL);
            _Atol.queryData();

            int chars = (int)_Atol.getParamInt(65601);
            if (chars == 0)
                chars = 36;

            return chars;
        }

        /// <summary>
        /// Prints one line, with alignment from `align` and font size from `isLarge`. The `bold`
        /// argument is not sent to the device.
        /// </summary>
        public void PrintString(string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_TEXT, caption);

            switch (align)
            {
                case KKmPrintStringAlign.Center:
                    _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_CENTER);
                    break;
                case KKmPrintStringAlign.Right:
                    // Right alignment is sent as the raw value 2, left and any other value as 0,
                    // and centre as the library constant.
                    _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, 2u);
                    break;
                default:
                    _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, 0u);
                    break;
            }

            // A large line sets the font to 2 and sets both flags 65540 and 65541 to true; a
            // normal line sets font 1 and both flags to false.
            _Atol.setParam(65539, isLarge ? FONT_LARGE : FONT_NORMAL);
            _Atol.setParam(65540, isLarge);
            _Atol.setParam(65541, isLarge);
            _Atol.setParam(65537, 1u);
            ExecuteCommand(a => a.printText(), "print text");
        }

        /// <summary>
        /// Prints a correction receipt for `amount`. The sign of the amount chooses the receipt
        /// type, and the absolute value is the sum.
        /// </summary>
        public void PrintCheckCorrection(decimal amount, DateTime checkDate, string cashierName, bool isCash)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, false);
            if (!String.IsNullOrEmpty(cashierName))
                SetCachierName(cashierName);

            _Atol.setParam(1177, "самостоятельная операция");
            // The date becomes whole seconds since the Unix epoch, truncated toward zero by the
            // int cast; one day past the epoch gives 86400. `DateTime.Kind` is ignored by the
            // subtraction.
            _Atol.setParam(1178, (int)(checkDate - new DateTime(1970, 1, 1)).TotalSeconds);
            _Atol.setParam(1179, "1");

            // `utilFormTlv` packs the three values staged above into one byte array, read back
            // from 65624 and attached to the receipt as 1174.
            ExecuteCommand(a => a.utilFormTlv(), "utilFormTlv");
            byte[] btArray = _Atol.getParamByteArray(65624);

            // A positive amount opens type 7. Zero or a negative amount opens type 9, and
            // `Math.Abs` below makes the sum positive in both cases.
            if (amount > 0) 
                _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, 7u);
            else 
                _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, 9u);

            _Atol.setParam(1173, 0u);
            _Atol.setParam(1174, btArray);

            ExecuteCommand(a => a.openReceipt(), "openReceipt");

            _Atol.setParam(Constants.LIBFPTR_PARAM_SUM, Math.Abs((double)amount));

            ExecuteCommand(a => a.receiptTotal(), "receiptTotal");

            // Tax type 6 is the same value that `getNdsTaxEnumValue` returns when no rate matches,
            // sent here with a tax sum of 0.
            _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_TYPE, 6u);
            _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_SUM, 0u);

            ExecuteCommand(a => a.receiptTax(), "receiptTax");

            // The payment type is staged before `closeReceipt`, with no separate `payment`
            // command.
            _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, isCash ? Constants.LIBFPTR_PT_CASH : Constants.LIBFPTR_PT_ELECTRONICALLY);
            ExecuteCommand(a => a.closeReceipt(), "closeReceipt");
        }

        /// <summary>
        /// Collects the firmware version, configuration version and FFD version for the `KkmInfo`
        /// that other methods use to choose FFD-specific paths.
        /// </summary>
        public KkmInfo DeviceInfo()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 2u);
            _Atol.setParam(65609, 0u);
            _Atol.queryData();
            string firmware = _Atol.getParamString(65604);

            // This repeats the data type 2 query with 65609 set to 1 instead of 0; that selector
            // is the only difference between the firmware and configuration reads.
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 2u);
            _Atol.setParam(65609, 1u);
            _Atol.queryData();
            string confVersion = _Atol.getParamString(65604);

            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 9u);
            _Atol.fnQueryData();
            // The number read here is compared with 120 in `RegiesterCheckItem` and
            // `WriteMarkingCode`.
            uint ffdVersion = _Atol.getParamInt(1209);

            LoggerModel.Create(LogLevel.Debug, string.Format("Драйвер Atol - версия прошивки: {0}, версия ФФД: {1}, версия конфигурации: {2}"
                , firmware, ffdVersion, confVersion));

            return new KkmInfo
            {
                FirmwareVersion = firmware,
                ConfigurationVersion = confVersion,
                FfdVersion = ffdVersion,
                AtolVersion = _Atol.version()
            };
        }

        public void cashOutcome(decimal paymentAmount)
        {
            // `Convert.ToInt32` rounds the decimal to the nearest whole number, with halves going
            // to the even value: 100.5 becomes 100 and 101.5 becomes 102. The command result is
            // not checked.
            _Atol.setParam(Constants.LIBFPTR_PARAM_SUM, Convert.ToInt32(paymentAmount));
            _Atol.cashOutcome();
        }

        public void cashIncome(decimal paymentAmount)
        {
            // Same rounding as `cashOutcome`, and the result of `cashIncome` is not checked
            // either.
            _Atol.setParam(Constants.LIBFPTR_PARAM_SUM, Convert.ToInt32(paymentAmount));
            _Atol.cashIncome();
        }

        /// <summary>
        /// Maps a VAT rate to the driver's tax value. Each listed rate has one value for full
        /// prepayment and another otherwise; for example, 20 gives 7, or 8 with full prepayment.
        /// </summary>
        private int getNdsTaxEnumValue(int? nds, bool isFullPrepayment)
        {
            if (nds != null)
            {
                switch (nds)
                {
                    case 5:
                        return isFullPrepayment ? 11 : 9;
                    case 7:
                        return isFullPrepayment ? 12 : 10;
                    case 10:
                        return isFullPrepayment ? 4 : 2;
                    case 20:
                        return isFullPrepayment ? 8 : 7;
                    // Rate 0 gives 5 whether or not the item is fully prepaid.
                    case 0:
                        return 5;
                }
            }
            // Reached when `nds` is null or is not one of 0, 5, 7, 10 or 20. For example, 18 gives
            // 6.
            return 6;
        }
    }
}
