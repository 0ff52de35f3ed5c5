/*
 * Drives one fiscal register through a driver chosen from settings, turning order print tasks into
 * fiscal sale and return checks, X/Z reports and non-fiscal text slips printed through
 * TextPrinter. The constructor connects, reads the device info once and cancels any check left
 * open; Dispose closes the connection. A fiscal check runs OpenCheck, which cancels any open check
 * and sets the cashier, then RegisterCheckItems, which folds the order discount into item prices,
 * then CloseCheck, which writes totals and footer lines and closes the check, then
 * FiscalOrderPrinted, which collects fiscal data and raises CheckPrintComplete. Drawer control and
 * the drawer port are read from AppSettings.GlobalParameters on every use, and the drawer opens
 * through the driver, an installed printer or a serial port.
 */
using KKMCommon;
using KKMCommon.Messages;
using KKMCommon.Models;
using KKMLib.Logic;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using static KKMCommon.Helpers;
using static System.Math;

namespace KKMLib.KKM
{
    public class KKMDevice : IDisposable
    {
        private readonly static Logger Logger = LogManager.GetCurrentClassLogger();
        public const int CONNECTION_USB = 0;
        public const int CONNECTION_ETHERNET = 1;
        /// <summary>
        /// Read once in the constructor and passed to the driver for every item registration and
        /// marking code write.
        /// </summary>
        private readonly KkmInfo KkmInfo;
        /// <summary>
        /// The one driver that every device operation goes through; it is created and connected in
        /// the constructor and closed by Dispose.
        /// </summary>
        private readonly IKKMDriver _Driver;
        private readonly Random _Rnd = new Random();

        /// <summary>
        /// Raised by FiscalOrderPrinted after a sale or return check has been closed and its fiscal
        /// data collected.
        /// </summary>
        public event EventHandler<PrintArgs> CheckPrintComplete;


        public KKMDevice()
        {
            // Создаём драйвер
            _Driver = CreateKKMDriver();
            // Connecting must come before DeviceInfo and CancelCurrentCheck, which both talk to
            // the device; a failed connect throws before anything else is built.
            FindPort();
            // The text printer gets CancelCurrentCheck as a callback, so it shares this object's
            // way of clearing a check left open on the device.
            TextPrinter = new KKMTextPrinter(_Driver, CancelCurrentCheck);

            // A failure after the connect closes it again, since no caller gets this object to
            // dispose.
            try
            {
                KkmInfo = DeviceInfo();

                // Clears any check left open on the device, so the first OpenCheck starts from a
                // clean state.
                CancelCurrentCheck();
            }
            catch
            {
                _Driver.Close();
                throw;
            }
        }

        // Создаём драйвер на основе конфигурации
        private static IKKMDriver CreateKKMDriver()
        {
            // The numeric setting is cast to the enum without a check, so any value outside the
            // three known cases reaches the default branch and throws.
            KKMDriverType driver = (KKMDriverType)AppSettings.GlobalParameters.KkmDriver;

            switch (driver)
            {
                case KKMDriverType.Atol:
                    return new AtolKKMDriver();
                case KKMDriverType.ShtrihM:
                    return new ShtrihmKKMDriver();
                case KKMDriverType.Termoprinter:
                    return new TermoprinterKKMDriver();
                default:
                    throw new Exception("Invalid driver type");
            }
        }

        // Поиск устройства
        private void FindPort()
        {
            // TryConnect reports failure by returning false, which is turned here into an
            // exception so that construction stops.
            if (!_Driver.TryConnect())
            {
                throw new Exception("Фискальный регистратор не подключен");
            }
        }

        public bool IsConnected()
        {
            return _Driver.IsConnected();
        }

        public void CancelCurrentCheck()
        {
            // Cancelling only when a check is open lets this be called before every new check and
            // report whatever state the device is in.
            if (_Driver.IsCheckOpen())
            {
                _Driver.CancelCheck();
            }
        }

        public void Dispose()
        {
            _Driver.Close();
        }

        public void PrintTermoprinterOrderProcess(KkmPrint task)
        {
            // Only opens the drawer; nothing is printed for this task.
            if (CashDrawerControl && task.HasCash)
                CaseOpenDrawer();
        }

        public KkmPrint CheckCountMarkingCode(KkmPrint task)
        {
            // Tasks with null or empty Items are returned unchanged.
            if ((task.Items != null) && (Enumerable.Count(task.Items) > 0))
            {
                int countExciseCodes = Enumerable.Count(Enumerable.Where(
                         Enumerable.Select(task.Items, x => x.MarkingCode)
                         , x => !string.IsNullOrEmpty(x)));//если код задан.

                // Strictly more than 128 codes triggers the split, so a task with exactly 128
                // codes is printed as a single check.
                if (countExciseCodes > 128)
                {

                    LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - разбиение чека из-за большого количества кодов маркировки: {countExciseCodes}"); //записываем событие в logs_kkm
                    LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - вызов функции очистки данных кодов маркировки"); //записываем событие в logs_kkm

                    // Clears the marking-code data held for the fiscal storage tables before the
                    // sub-checks are printed.
                    _Driver.ClearMarkingCodesForTablesFN();

                    // This copy has every marking code blanked and is what the caller prints as
                    // the real check, with its full amounts.
                    var newTask = task.Clone();

                    //делаем чек в нуль
                    foreach (var item in newTask.Items)
                    {
                        item.MarkingCode = "";
                    }

                    // This copy has its amounts zeroed and supplies the coded items for the
                    // zero-price sub-checks.
                    var currentTask = task.Clone();
                    currentTask.DiscountAmount = 0;
                    currentTask.TotalAmount = 0;
                    currentTask.CashlessAmount = 0;
                    currentTask.TenderedAmount = 0;

                    ///формируем новую очередь
                    List<KkmPrint> fiscals = new List<KkmPrint>();

                    var currentItems = new List<OrderItem>();
                    foreach (var orderItem in currentTask.Items)
                    {
                        // Only items that carry a marking code go into sub-checks; each is
                        // registered at price 0 without VAT and not as excisable, so the
                        // sub-checks carry no money.
                        if (!string.IsNullOrEmpty(orderItem.MarkingCode))
                        {
                            orderItem.IsExcisable = false;
                            orderItem.Nds = null;
                            orderItem.Price = 0;

                            currentItems.Add(orderItem);

                            // Batches of 128: for 300 coded items the loop emits two full batches
                            // and leaves 44 items, which the block below flushes as a third
                            // sub-check.
                            if (currentItems.Count >= 128)
                            {
                                // Each sub-check is a fresh KkmPrint with only Items set, so the
                                // email, cashier and amount fields it passes on are whatever
                                // KkmPrint defaults to.
                                fiscals.Add(new KkmPrint { Items = currentItems.ToArray() });
                                currentItems = new List<OrderItem>();
                            }
                        }
                    }

                    if (Enumerable.Count(currentItems) > 0)
                    {
                        fiscals.Add(new KkmPrint { Items = currentItems.ToArray() });
                        currentItems = new List<OrderItem>();
                    }

                    int index = 1;
                    foreach (var fiscal in fiscals)
                    {
                        decimal totalAmount;

                        try
                        {
                            // Serialization is only for the debug log, and its failures are
                            // swallowed so that logging can never stop printing.
                            string jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(fiscal, Newtonsoft.Json.Formatting.Indented);
                            LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - пробитие субчека чека #{index}. Данные: {jsonData}"); //записываем событие в logs_kkm
                        }
                        catch (Exception)
                        {
                        }

                        //печатаем чек
                        OpenCheck(CheckType.Income, fiscal.Email, fiscal.CashierName, false);
                        RegisterCheckItems(fiscal, "Registration", out totalAmount);
                        CloseCheck(fiscal, totalAmount);

                        index++;
                    }

                    return newTask;
                }
            }

            return task;
        }

        public CheckFiscalData PrintFiscalOrder(KkmPrint task)
        {
            // An explicit IsElectronicCheck value wins; when it is null the check is electronic
            // exactly when an email is present.
            bool isElectronicCheck = task.IsElectronicCheck ?? !string.IsNullOrEmpty(task.Email);

            LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - электронный чек: {isElectronicCheck}"); //записываем событие в logs_kkm

            // May print zero-price sub-checks for the marking codes first and swap in a task whose
            // codes are blanked.
            task = CheckCountMarkingCode(task);

            OpenCheck(CheckType.Income, task.Email, task.CashierName, isElectronicCheck);

            // The large order number is printed inside the fiscal check, after it is opened and
            // before the items.
            if (task.IsZal)
                PrintLargeOrderNo(task);

            decimal totalAmount;
            RegisterCheckItems(task, "Registration", out totalAmount);
            CloseCheck(task, totalAmount);

            LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - закрытие чека: {task.OrderId}"); //записываем событие в logs_kkm

            return FiscalOrderPrinted(task);
        }

        private CheckFiscalData FiscalOrderPrinted(KkmPrint task)
        {
            CheckFiscalData fd = _Driver.CollectFiscalData();
            // The amount reported with the fiscal data is the task total less its discount, e.g.
            // 300 - 50 = 250, whatever the driver validated or rounded.
            fd.Amount = task.TotalAmount - task.DiscountAmount;

            if (CheckPrintComplete != null)
            {
                PrintArgs printArgs = new PrintArgs { Order = task, FD = fd };

                // Handlers run on the printing thread, after the check is already closed on the
                // device.
                CheckPrintComplete(this, printArgs);
            }

            return fd;
        }

        public CheckFiscalData ReturnOrder(KkmPrint task)
        {
            // Same electronic-check rule as for a sale: an explicit flag, otherwise the presence
            // of an email.
            var isElectronicCheck = task.IsElectronicCheck ?? !string.IsNullOrEmpty(task.Email);
            LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - электронный чек (возврат): {isElectronicCheck}"); //записываем событие в logs_kkm

            OpenCheck(CheckType.Return, task.Email, task.CashierName, isElectronicCheck);
            decimal totalAmount;
            RegisterCheckItems(task, "Return", out totalAmount);
            CloseCheck(task, totalAmount);

            LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - закрытие чека (возврат): {task.OrderId}"); //записываем событие в logs_kkm

            return FiscalOrderPrinted(task);
        }

        private void CloseCheck(KkmPrint task, decimal totalAmount)
        {
            // The driver may adjust the sum it was given, and the adjusted value is used both for
            // rounding and for the payment split.
            totalAmount = _Driver.ValidateCheckSum(totalAmount);
            _Driver.SetRoundSum(totalAmount);

            // Totals, courier, order number, bonus, card slip and QR lines are all printed before
            // the driver closes the check, so they appear inside the fiscal check.
            PrintOrderTotals(task, totalAmount);

            PrintCourier(task);
            PrintFullOrderNo(task);

            PrintBonusInfo(task);

            if (!string.IsNullOrEmpty(task.CashlessPaymentCheck))
            {
                // The card terminal slip text is trimmed and printed line by line inside the
                // check.
                TextPrinter.PrintTextMultiline(task.CashlessPaymentCheck.Trim());
            }

            PrintCustomQrCode(task);

            _Driver.CloseCheck();

            // The drawer opens only after the check is closed, and only when drawer control is on
            // and the task has cash.
            if (CashDrawerControl && task.HasCash)
                CaseOpenDrawer();
        }

        private void OpenDrawerCOMSignal()
        {
            var cashDrawerPort = CashDrawerPort();

            LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - запуск процесса открытия денежного ящика, имя порта: {cashDrawerPort}"); //записываем событие в logs_kkm

            // The configured drawer setting is used directly as the serial port name.
            var serialPort = new SerialPort(cashDrawerPort);
            try
            {
                serialPort.Open();
                serialPort.Write(new byte[] { 0xff }, 0, 1);

            }
            catch (Exception ex)
            {
                // A failed drawer signal is only logged; it never fails the check that was already
                // closed.
                LoggerModel.Create(LogLevel.Error, $"ККМ устройство - возникла проблема при отправке сигнала на открытие денежного ящика, имя порта: {cashDrawerPort}, ошибка: {ex.Message}"); //записываем событие в logs_kkm
            }
            finally

            {
                // The port is closed only if Open succeeded, so a failed Open does not cause a
                // second exception here.
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
            }


        }

        private void PrintCustomQrCode(KkmPrint task)
        {

            // Nothing is printed when QR is null or both its data and text are empty; past this
            // point QR is known to be non-null.
            if (string.IsNullOrEmpty(task.QR?.Data) && string.IsNullOrEmpty(task.QR?.Text))
                return;

            TextPrinter.PrintLargeText("");
            TextPrinter.PrintTextMultiline("\n" + task.QR.Text + "\n", KKMCommon.Messages.KKmPrintStringAlign.Center);
            TextPrinter.PrintLargeText("");
            PrintQrCode(task.QR.Data);
            TextPrinter.PrintLargeText("");
        }

        public void PrintQrCode(string qr)
        {
            _Driver.PrintQrCode(qr);
        }

        private void PrintOrderTotals(KkmPrint task, decimal totalAmount)
        {
            // Kopecks are dropped first, then the floored sum is spent on cashless, then
            // prepayment, and whatever is left is cash; e.g. 250.70 with 100 cashless and 200
            // prepayment gives 100 cashless, 150 prepayment and 0 cash.
            totalAmount = Floor(totalAmount);

            decimal cashAmount = 0;
            decimal cashlessAmount = 0;
            decimal PrepaymentAmount = 0;

            if (task.CashlessAmount > 0)
            {
                // Capped at the check sum, so an overpaid card amount can never exceed what is
                // due.
                cashlessAmount = Min(task.CashlessAmount, totalAmount);
                totalAmount = totalAmount - cashlessAmount;
            }

            if (task.PrepaymentAmount > 0)
            {
                PrepaymentAmount = Min(task.PrepaymentAmount, totalAmount);
                totalAmount = totalAmount - PrepaymentAmount;
            }

            // Cash stays 0 when cashless and prepayment already cover the sum.
            if (totalAmount > 0)
            {
                cashAmount = totalAmount;
            }

            _Driver.WriteCheckTotals(cashAmount, cashlessAmount, PrepaymentAmount);
        }

        public void LoadClicheImage(string clicheFullPath)
        {
            _Driver.LoadClicheImage(clicheFullPath);
        }

        /// <summary>
        /// Функция: Внесение (служебное)
        /// Добавляем в ККМ денежные средства (учитывается в выручке (наличных))
        /// </summary>
        /// <param name="paymentAmount"></param>
        /// <returns></returns>
        public void cashOutcome(decimal paymentAmount)
        {
            _Driver.cashOutcome(paymentAmount);
        }

        /// <summary>
        /// Функция: Выдача (служебное)
        /// Изымаем из ККМ денежные средства (учитывается в выручке (наличных))
        /// </summary>
        /// <param name="paymentAmount"></param>
        /// <returns></returns>
        public void cashIncome(decimal paymentAmount)
        {
            _Driver.cashIncome(paymentAmount);
        }


        private void RegisterCheckItems(KkmPrint task, string cmd, out decimal totalAmount)
        {
            // The discount is capped at the order total and floored to whole units before it is
            // spread over the items.
            decimal discountAmount = task.DiscountAmount;
            if (discountAmount > task.TotalAmount)
                discountAmount = task.TotalAmount;

            discountAmount = Floor(discountAmount);

            // The discount share, rounded up to five decimals: 50 off 300 gives
            // ceiling(16666.67)/100000 = 0.16667.
            decimal discountRate = task.TotalAmount > 0 ? Ceiling(100000 * discountAmount / task.TotalAmount) / 100000 : 0;

            // The sum the registered lines must add up to; for total 300 and discount 50 that is
            // 250, and the two caps below keep the running total from passing it.
            decimal lastPrice = Floor(task.TotalAmount) - discountAmount;

            totalAmount = 0;


            for (int itemIdx = 0; itemIdx < task.Items.Length; itemIdx++)
            {
                OrderItem item = task.Items[itemIdx];

                decimal price = item.Price;
                decimal count = item.Count;

                // Zero-quantity lines are skipped entirely and never registered.
                if (count == 0) continue;

                if (discountAmount > 0)
                {
                    // For the last item, or when every later item is free, the whole remaining
                    // discount must land here, so the check is forced true; otherwise the
                    // remaining discount is used whole only if it is smaller than what the rate
                    // would take off this line.
                    bool isProperDiscount =
                        itemIdx != task.Items.Length - 1 &&
                        !task.Items.Skip(itemIdx + 1).All(x => x.Price == 0) ?
                            discountAmount < price * count - RoundMoney(price * (1 - discountRate) * count) : // получает допустимую сумму скидки для расчетов либо на строку либо на единицу товара и сумму строки
                            true;

                    // Either the remaining discount per unit or the rate-based share of the unit
                    // price; in the 300/50 example, item A (100 x 2) is not last, and 50 is not
                    // below 200 minus RoundMoney(166.666...), roughly 33.33, so A takes 100 x
                    // 0.16667 = 16.667.
                    decimal itemDiscount = (isProperDiscount ? discountAmount / count : price * discountRate); // расчет пропорции скидки

                    // Truncated to whole kopecks: 16.667 becomes 16.66.
                    decimal cpItemDiscount = Floor(itemDiscount * 100) * 0.01m; // расчет копеек из получившегося результата по строке

                    if (isProperDiscount && cpItemDiscount != itemDiscount)
                    {
                        // When the per-unit discount is not whole kopecks, the line is collapsed
                        // to one unit at the discounted line sum; e.g. 3 x 10 with 5 off gives 5/3
                        // = 1.666..., so the line becomes "Name x 3", count 1, price RoundMoney(30
                        // - 5) = 25.
                        price = RoundMoney(count * item.Price - discountAmount); // в случае если получившийся результат копеек не сходится с расчетами по строке - бъет товар на несколько позиций
                        item.Name = String.Format("{0} x {1}", item.Name, count);
                        count = 1;
                        discountAmount = 0;
                    }
                    else
                    {
                        // For A the unit price becomes 100 - 16.66 = 83.34, and the discount left
                        // to spread becomes 50 - (200 - 166.68) = 16.68.
                        price = price - cpItemDiscount;// если все пучком - бъет цену товара на сумму копеек для упрощения расчетов

                        // For the last item B (100 x 1) this leaves 16.68 off, giving price 83.32,
                        // so 166.68 + 83.32 = 250 matches lastPrice.
                        discountAmount = discountAmount - (item.Price * item.Count - RoundMoney(price * count));
                    }
                }

                // If this line would push the total past lastPrice, it is replaced by a single
                // unit priced at exactly the remainder, and the quantity is kept in the name.
                if ((totalAmount + RoundMoney(price * count)) > lastPrice)
                {
                    if (item.Count != 1)
                    {
                        item.Name = String.Format("{0} x {1}", item.Name, item.Count);
                    }

                    price = lastPrice - totalAmount;
                    count = 1;
                    discountAmount = 0;
                }

                // The same cap repeated with Math.Round to two places, so the running total also
                // stays within lastPrice under that rounding.
                if ((totalAmount + Round(price * count, 2)) > lastPrice)
                {
                    if (item.Count != 1)
                    {
                        item.Name = String.Format("{0} x {1}", item.Name, item.Count);
                    }

                    price = lastPrice - totalAmount;
                    count = 1;
                    discountAmount = 0;
                }

                totalAmount = totalAmount + RoundMoney(price * count);

                if (!string.IsNullOrEmpty(item.MarkingCode))
                {
                    // The marking code is written to the driver before its item is registered.
                    _Driver.WriteMarkingCode(item, KkmInfo);
                }

                try
                {
                    _Driver.RegiesterCheckItem(KkmInfo, item.Name, price, count, item.Nds, item.IsExcisable, task.IsFullPrepayment);
                }
                catch
                {
                    // A failed registration is ignored only for zero or negative priced lines
                    // without a marking code; any other failure stops the check.
                    if (price > 0 || !string.IsNullOrEmpty(item.MarkingCode)) throw;
                }
            }

            return;

        }

        private void OpenCheck(CheckType checkType, string email, string cashierName, bool IsElectronicCheck)
        {
            // Any check already open on the device is cancelled first, so a leftover check never
            // blocks the new one.
            CancelCurrentCheck();
            // The cashier name must be set before the check is opened.
            _Driver.SetCachierName(cashierName);
            _Driver.OpenCheck(checkType, email, IsElectronicCheck);
        }

        /// <summary>
        /// Печатает чек на определенном принтере
        /// </summary>
        public void PrintOrderAsText(KkmPrint task)
        {
            bool isPrecheck = task.IsPrecheck;

            TextPrinter.OpenCheck(task);

            // Hall orders and prechecks lead with the large order number.
            if (task.IsZal || isPrecheck)
            {
                PrintLargeOrderNo(task);
            }

            if (task.IsReturn)
            {
                PrintReturnHeader();
            }
            else if (isPrecheck)
            {
                TextPrinter.PrintString("ПРЕЧЕК", KKMCommon.Messages.KKmPrintStringAlign.Center);
            }
            else
            {
                TextPrinter.PrintString("КАССОВЫЙ ЧЕК", KKMCommon.Messages.KKmPrintStringAlign.Center);
                TextPrinter.PrintString("ПРИХОД", KKMCommon.Messages.KKmPrintStringAlign.Left);
            }


            // Non-fiscal tasks with payment intents list items grouped under each payment key
            // followed by a blank line; otherwise all items are listed in one flat list.
            if (!task.IsFiscal && task.PaymentIntent != null)
            {
                foreach (var payment in task.PaymentIntent)
                {
                    TextPrinter.PrintString(payment.Key, KKMCommon.Messages.KKmPrintStringAlign.Left);

                    foreach (var item in payment.Value)
                    {
                        PrintOrderItemAsText(item.Name, item.Count, item.Price);
                    }

                    PrintTextMessageLine(new KKmPrintStringLine { Text = " ", Align = KKMCommon.Messages.KKmPrintStringAlign.Left });
                }
            }
            else
            {

                foreach (var item in task.Items)
                {
                    PrintOrderItemAsText(item.Name, item.Count, item.Price);
                }
            }

            if (task.DiscountAmount > 0)
            {
                PrintDiscount(task);
            }

            PrintTotalAmount(task);

            PrintBonusInfo(task);

            // A precheck has no payment, courier or requisite block, only an optional custom QR
            // code.
            if (!isPrecheck)
            {
                PrintPaymentInfo(task, "ОПЛАТА");

                PrintCourier(task);

                PrintFullOrderNo(task);

                PrintPaymentInfo(task, "ВСЕГО ОПЛАЧЕНО");

                PrintDepartmentRequisites(task);
            }
            else
            {
                if (task.QR != null)
                {
                    PrintCustomQrCode(task);
                }
            }

            TextPrinter.CloseCheck(task);
        }

        private void PrintBonusInfo(KkmPrint task)
        {
            // Short mode prints only the balance and only when it is positive; full mode prints
            // status, balance and message in large and centred text.
            if (task.BonusInfoShort)
            {
                if (task.BonusPoints > 0)
                {
                    TextPrinter.PrintString("Баланс: " + task.BonusPoints + " бонусов", KKMCommon.Messages.KKmPrintStringAlign.Left);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(task.BonusProgram))
                {
                    TextPrinter.PrintLargeText("Статус: " + task.BonusProgram);
                }

                if (task.BonusPoints > 0)
                {
                    TextPrinter.PrintLargeText("Баланс: " + task.BonusPoints + " бонусов");
                }

                if (!string.IsNullOrEmpty(task.BonusMessage))
                {
                    TextPrinter.PrintString(" ", KKMCommon.Messages.KKmPrintStringAlign.Left);

                    // Each newline-separated line of the bonus message is printed centred on its
                    // own row.
                    foreach (string line in task.BonusMessage.Split('\n'))
                    {
                        TextPrinter.PrintString(line, KKMCommon.Messages.KKmPrintStringAlign.Center);
                    }

                    TextPrinter.PrintString(" ", KKMCommon.Messages.KKmPrintStringAlign.Left);
                }
            }
        }

        private void PrintLargeOrderNo(KkmPrint task)
        {
            string orderStr = "Заказ " + task.OrderNo;
            TextPrinter.PrintLargeText(orderStr, KKMCommon.Messages.KKmPrintStringAlign.Center);
        }

        private void PrintPaymentInfo(KkmPrint task, string header)
        {
            TextPrinter.PrintString(header, KKMCommon.Messages.KKmPrintStringAlign.Left);

            TextPrinter.PrintLeftAndRigth(" ЭЛЕКТРОННЫМИ", FormatMoney(task.CashlessAmount));
            // Cash here is derived as total less discount less cashless rather than read from the
            // task.
            decimal cashAmount = task.TotalAmount - task.DiscountAmount - task.CashlessAmount;
            TextPrinter.PrintLeftAndRigth(" НАЛИЧНЫМИ", FormatMoney(cashAmount));
        }

        private void PrintReturnHeader()
        {
            TextPrinter.PrintString("ВОЗВРАТ", KKMCommon.Messages.KKmPrintStringAlign.Left);
            TextPrinter.PrintString(" ", KKMCommon.Messages.KKmPrintStringAlign.Left);
        }

        private void PrintDepartmentRequisites(KkmPrint task)
        {
            TextPrinter.PrintLeftAndRigth("Сумма без НДС", FormatMoney(task.TotalAmount - task.DiscountAmount));

            TextPrinter.PrintLeftAndRigth("СНО:", "УСН доход-расход");
            TextPrinter.PrintLeftAndRigth("Сайт ФНС:", "www.nalog.ru");

            if (!string.IsNullOrEmpty(task.LegalName))
                TextPrinter.PrintLeftAndRigth("Пользователь:", task.LegalName);

            if (!string.IsNullOrEmpty(task.Address))
                TextPrinter.PrintLeftAndRigth("Адрес:", task.Address);

            TextPrinter.PrintString("КАССИР 01", KKMCommon.Messages.KKmPrintStringAlign.Left);

            // When fiscal data exists, the INN is printed inside the fiscal block further down
            // instead, so it appears at most once.
            if (!string.IsNullOrEmpty(task.Inn) && task.FD == null)
                TextPrinter.PrintLeftAndRigth("ИНН", task.Inn);

            if (!string.IsNullOrEmpty(task.PrinterNo))
                TextPrinter.PrintLeftAndRigth("ЗН ККТ", task.PrinterNo, true);

            // The shift number comes from the fiscal data when present; otherwise it is asked of
            // the driver.
            int sessionNo = GetSessionNumber(task);
            TextPrinter.PrintLeftAndRigth("Смена №", sessionNo.ToString());

            // The check number from fiscal data takes precedence over the task's own CheckNo.
            if (task.FD != null)
                TextPrinter.PrintLeftAndRigth("Чек №", task.FD.CheckNo.ToString());
            else if (task.CheckNo.HasValue)
                TextPrinter.PrintLeftAndRigth("Чек №", task.CheckNo.ToString());

            if (task.FD != null)
            {
                TextPrinter.PrintLeftAndRigth("Дата Время", task.FD.DateTime.ToString("dd.MM.yyyy HH:mm"));
                TextPrinter.PrintLeftAndRigth("ОФД", "ЗАО <ПФ <СКБ КОНТУР>");
                if (!string.IsNullOrEmpty(task.Inn))
                    TextPrinter.PrintLeftAndRigth("ИНН", task.Inn);
                TextPrinter.PrintLeftAndRigth("РН ККТ", task.FD.RnKkm);
                TextPrinter.PrintLeftAndRigth("ФН №", task.FD.FN);
                TextPrinter.PrintLeftAndRigth("ФД №", task.FD.FD.ToString());
                TextPrinter.PrintLeftAndRigth("ФП", task.FD.FP);
            }
            else
            {
                // Without fiscal data, the current local time stands in for the check time.
                TextPrinter.PrintLeftAndRigth("Дата Время", DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            }
        }

        private int GetSessionNumber(KkmPrint task)
        {
            // Fiscal data already attached to the task avoids a call to the device.
            if (task.FD != null)
                return task.FD.SessionNo;

            return _Driver.GetSessionNumber();
        }

        private void PrintFullOrderNo(KkmPrint task)
        {
            if (string.IsNullOrEmpty(task.OrderNo))
                return;

            TextPrinter.PrintString("ЗАКАЗ № " + task.OrderNo, KKMCommon.Messages.KKmPrintStringAlign.Left);
        }

        private void PrintFullDocNo(KkmPrint task)
        {
            if (!task.CheckNo.HasValue)
                return;

            string docNo = string.Format("ДОК. {0:########}", task.CheckNo.Value);
            TextPrinter.PrintString(docNo, KKMCommon.Messages.KKmPrintStringAlign.Left);
        }

        private void PrintCourier(KkmPrint task)
        {
            if (!string.IsNullOrWhiteSpace(task.CourierName))
                TextPrinter.PrintString("Курьер: " + task.CourierName, KKMCommon.Messages.KKmPrintStringAlign.Center);
        }

        private void PrintDateTime(KkmPrint task)
        {
            int cashNumber;
            if (task.CheckNo.HasValue)
                cashNumber = (task.CheckNo.Value - _Rnd.Next(5, 20)) % 10000;
            else
                cashNumber = _Rnd.Next(9999);

            string cash = string.Format("#{0:####}", cashNumber);

            string datetime = string.Format("K01 {0:dd-MM-yy HH:mm}", DateTime.Now);
            TextPrinter.PrintLeftAndRigth(cash, datetime);
        }

        private void PrintTotalAmount(KkmPrint task)
        {
            // Clamped at zero, so a discount larger than the total prints =.00.
            string amountStr = FormatMoney(Max(task.TotalAmount - task.DiscountAmount, 0));
            TextPrinter.PrintLargeTextLeftAndRight("ИТОГ", amountStr);
        }

        private void PrintOrderItemAsText(string name, decimal count, decimal price)
        {
            TextPrinter.PrintString(name, KKMCommon.Messages.KKmPrintStringAlign.Left);
            TextPrinter.PrintLeftAndRigth("01", GetOrderItemPriceDescription(count, price));
        }

        private string GetOrderItemPriceDescription(decimal count, decimal price)
        {
            // Count 2 at 5 gives "2.00 X 5.00 =10.00"; count 1 gives "5.00 =5.00"; the ".00"
            // format has no leading zero, so 0.5 prints as ".50".
            if (count != 1)
            {
                return count.ToString(".00", CultureInfo.InvariantCulture) + " X " +
                       price.ToString(".00", CultureInfo.InvariantCulture) + " =" +
                       (count * price).ToString(".00", CultureInfo.InvariantCulture);
            }
            else
            {
                return price.ToString(".00", CultureInfo.InvariantCulture) + " =" +
                       price.ToString(".00", CultureInfo.InvariantCulture);
            }
        }

        private static string FormatMoney(decimal amount)
        {
            // Always two decimals in invariant culture with a leading "="; e.g. 12.5 gives
            // "=12.50".
            return "=" + amount.ToString(".00", CultureInfo.InvariantCulture);
        }

        private void PrintDiscount(KkmPrint task)
        {
            TextPrinter.PrintLeftAndRigth("ВСЕГО", FormatMoney(task.TotalAmount));
            TextPrinter.PrintLeftAndRigth("СКИДКА", FormatMoney(task.DiscountAmount));
        }

        /// <summary>
        /// Печатает снятие отчёт X,Z
        /// </summary>
        /// <param name="closeSession">True - Z отчет, False - Х отчет</param>
        public Boolean PrintReport(bool closeSession, string cashierName)
        {
            if (closeSession)
            {
                LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - печать Z-report"); //записываем событие в logs_kkm
            }
            else
            {
                LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - печать X-report"); //записываем событие в logs_kkm
            }

            // Cancels any open check and sets the cashier before the report, as OpenCheck does for
            // checks.
            CancelCurrentCheck();
            _Driver.SetCachierName(cashierName);

            _Driver.PrintReport(closeSession, IsElectronicZReport);

            // The drawer opens only after an X report, never after a Z report.
            if (CashDrawerControl && !closeSession) // при снятии xотчета
            {
                CaseOpenDrawer();
            }

            return true;
        }

        public void RepeatCheckByNumber(int fd)
        {
            // A false result from the driver is reported to the user through the notification
            // queue instead of throwing.
            if (!_Driver.RepeatCheckByNumber(fd))
                AppSettings.QueueNotifyHandler("Ошибка печати чека.");
        }

        private bool IsElectronicZReport
        {
            get
            {
                return AppSettings.GlobalParameters.AgentId == "fridge";
            }
        }

        public void PrintTextMessage(KkmPrint message)
        {
            foreach (KKmPrintStringLine line in message.Lines)
            {
                PrintTextMessageLine(line);
            }
            // The driver cuts the paper once all lines of the message are printed.
            _Driver.CutCheck();
        }

        private void PrintTextMessageLine(KKmPrintStringLine line)
        {
            TextPrinter.PrintString(line.Text, line.Align, line.Bold, line.IsLarge);
        }

        public void PrintDeleteProducts(ServiceCheckPrintTask message)
        {
            TextPrinter.PrintLargeText("СПИСАНИЕ БЛЮД");

            TextPrinter.PrintString(" ", KKMCommon.Messages.KKmPrintStringAlign.Left);

            foreach (var product in message.Products)
            {
                TextPrinter.PrintLeftAndRigth(product.Name, $"x {product.Count}");
            }

            TextPrinter.FillChar('-');

            TextPrinter.PrintLeftAndRigth("Время", message.Time);
            TextPrinter.PrintLeftAndRigth("Заказ", message.OrderCode);

            if (!string.IsNullOrEmpty(message.Table))
            {
                TextPrinter.PrintLeftAndRigth("Стол", message.Table);
            }

            TextPrinter.PrintLeftAndRigth("Пользователь", message.User);

            TextPrinter.PrintString(" ", KKMCommon.Messages.KKmPrintStringAlign.Left);
            TextPrinter.PrintString(" ", KKMCommon.Messages.KKmPrintStringAlign.Left);

            _Driver.CutCheck();
        }

        public void OpenDrawer()
        {
            CaseOpenDrawer();
        }

        #region Private

        private void CaseOpenDrawer()
        {
            LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - открытие денежного ящика"); //записываем событие в logs_kkm

            // The literal "По умолчанию" setting routes the drawer through the driver; a value
            // matching an installed printer name sends raw bytes to that printer; any other value
            // is treated as a serial port name.
            if (CashDrawerPort() == "По умолчанию")
            {
                _Driver.OpenDrawer();
            }
            else if (PrinterOpenDrawer())
            {
                SendCommandPrinterDrawer(CashDrawerPort());
            }
            else
            {
                OpenDrawerCOMSignal();
            }
        }

        private void SendCommandPrinterDrawer(string namePrinter)
        {
            try
            {
                Byte[] bytes = new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };

                // The bytes are copied into unmanaged memory because the raw printer call takes a
                // pointer and a length.
                IntPtr pBytes = Marshal.AllocHGlobal(bytes.Length);

                Marshal.Copy(bytes, 0, pBytes, bytes.Length);

                bool result = RawPrinterHelper.SendBytesToPrinter(namePrinter, pBytes, bytes.Length);

                Marshal.FreeHGlobal(pBytes);

                if (result)
                {
                    Console.WriteLine("Команда успешно отправлена на принтер");
                    // Success or failure of the send is only logged; neither outcome throws to the
                    // caller.
                    LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - команда для открытия ящика успешно отправлена на принтер"); //записываем событие в logs_kkm
                }
                else
                {
                    LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - ошибка отправки команды на принтер"); //записываем событие в logs_kkm
                }
            }
            catch (Exception ex)
            {
                //write error to log
                LoggerModel.Create(LogLevel.Error, $"ККМ устройство - ошибка при отправке команды на денежный ящик: {ex}"); //записываем событие в logs_kkm
            }

        }

        private bool PrinterOpenDrawer()
        {
            bool isPrinterWork = false;
            // Looks for an exact match of the configured drawer setting among the names of
            // installed printers.
            for (int i = 0; i < PrinterSettings.InstalledPrinters.Count; i++)
            {
                var infoPrinter = PrinterSettings.InstalledPrinters[i];
                if (CashDrawerPort() == infoPrinter)
                {
                    isPrinterWork = true;
                    break;
                }
            }
            return isPrinterWork;
        }

        public ITextPrinter TextPrinter { get; }



        /// <summary>
        /// Read from global settings on every access, so settings changed at runtime take effect
        /// without rebuilding the device.
        /// </summary>
        private bool CashDrawerControl { get { return AppSettings.GlobalParameters.CashDrawerControl; } }
        private string CashDrawerPort() { return AppSettings.GlobalParameters.ComPortCashDrawer; }

        #endregion

        public void PrintCheckCorrection(decimal amount, DateTime checkDate, string cashierName, bool isCash)
        {
            _Driver.PrintCheckCorrection(amount, checkDate, cashierName, isCash);
        }

        public KkmInfo DeviceInfo()
        {
            // Queries the device each time; the constructor stores the first result in KkmInfo.
            return _Driver.DeviceInfo();
        }
    }
}
