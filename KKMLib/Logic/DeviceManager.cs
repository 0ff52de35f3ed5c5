/*
 * Coordinates one fiscal register (KKMDevice) and one cashless payment terminal, which is picked
 * by type from the global settings. The constructor creates the terminal and wires events, and
 * Init then creates the register; if that throws, a background loop keeps retrying until it
 * succeeds. Register calls are serialized on _kkmLock and terminal calls on _paymentLock, so a
 * card payment can run while a receipt prints. Order printing either fills a thermal blank sent
 * through the agent or runs a fiscal sale or return, and may then patch and hand off the order's
 * utm document. A disconnected register is dropped, KkmStateChanged is raised and reconnection
 * starts.
 */
using KKMCommon.Messages;
using KKMCommon.Models;
using KKMLib.KKM;
using KKMLib.Models;
using KKMLib.Payment;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Xml;

namespace KKMLib.Logic
{
    public class DeviceManager : IDisposable
    {
        public delegate void d_PaymentCompletedHandler(ProcessPaymentResponse response);
        /// <summary>
        /// Raised after every CashlessPayment and CashlessReturn that gets a response from the
        /// device, whether it succeeded or not, and by TestEventPaymentCompleted.
        /// </summary>
        public event d_PaymentCompletedHandler ePaymentCompleted;
        /// <summary>
        /// Raised with null args after Init, when a disconnect drops the register and when the
        /// reconnect loop ends; subscribers learn the new state from HasKkm or GetKkmInfo.
        /// </summary>
        public event EventHandler KkmStateChanged;
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Non-null only while a reconnect loop runs; StartReconnectThread checks it to avoid
        /// starting a second loop, and the thread clears it when it finishes.
        /// </summary>
        private Thread _ReconnectThread; // Перезапуск ККТ
        /// <summary>
        /// Stays null until SetAgent is called; while null, thermal blanks are not sent to the
        /// blank printer, but the register part of the order still runs.
        /// </summary>
        private Agent _Agent;

        #region Properties
        public readonly ServiceCheckPrinter ServiceCheckPrinter = new ServiceCheckPrinter();//Печать чеков сервисных задач
        /// <summary>
        /// Guards every call on KKM; payment terminal calls use the separate _paymentLock, so the
        /// two devices never block each other.
        /// </summary>
        private readonly object _kkmLock = new object();
        private readonly object _paymentLock = new object();

        // Фискальный регистратор
        private KKMDevice KKM;
        /// <summary>
        /// Relayed from whichever KKMDevice is current by the handler attached in TryInitKkm, so
        /// subscribers stay attached across reconnects.
        /// </summary>
        public event EventHandler<PrintArgs> CheckPrintComplete;

        /// <summary>
        /// Starts at zero amount with status Nothing; the payment methods set Process before
        /// calling the terminal and Success or Error after it returns.
        /// </summary>
        public PaymentProccesingObject PaymentStatusLastOperation { get; set; } = new PaymentProccesingObject(0, false, EnumStatus.Nothing, EnumStatus.Nothing, null, "");

        /// <summary>
        /// Forwarded from the payment device's ReinitializationRequired event, using the device's
        /// own sender and args.
        /// </summary>
        public event EventHandler RestartApp;
        private IPaymentDevice PaymentDevice;
        #endregion

        #region Init
        /// <summary>
        /// UpdatePaymentDevice must run before the ReinitializationRequired subscription, since
        /// PaymentDevice is null until then; an unknown device type makes the constructor throw.
        /// </summary>
        public DeviceManager()
        {
            UpdatePaymentDevice();
            // The service documents tell the number and the tail of the receipt printed last.
            CheckPrintComplete += ServiceCheckPrinter.CheckPrinted;
            PaymentDevice.ReinitializationRequired += (o, e) =>
            {
                RestartApp?.Invoke(o, e);
            };
        }

        public void SetAgent(Agent agent)
        {
            _Agent = agent;
        }

        /// <summary>
        /// Any exception from creating the register is caught: KKM is cleared, a notification is
        /// queued, reconnection starts and KkmStateChanged is still raised, so Init itself never
        /// throws for a device failure.
        /// </summary>
        public void Init()
        {
            try
            {
                LoggerModel.Create(NLog.LogLevel.Debug, "ККМ менеджер устройств - старт инициализации", "");
                TryInitKkm();
            }
            catch (Exception ex)
            {
                KKM = null;
                AppSettings.QueueNotifyHandler("Ошибка ККМ. " + ex.Message);
                LoggerModel.Create(LogLevel.Error, $"ККМ менеджер устройств - ошибка ККМ: {ex}", "");

                StartReconnectThread();
            }
            KkmStateChanged?.Invoke(this, null);
        }


        /// <summary>
        /// Reads the stored integer setting on every access, so a later UpdatePaymentDevice call
        /// picks up a changed setting.
        /// </summary>
        public PaymentDeviceType PaymentDeviceType => (PaymentDeviceType)AppSettings.GlobalParameters.PaymentDeviceType;

        /// <summary>
        /// Replaces PaymentDevice with a new instance of the configured type; an unknown type
        /// throws and leaves the previous device in place.
        /// </summary>
        public void UpdatePaymentDevice()
        {
            switch (PaymentDeviceType)
            {
                case PaymentDeviceType.Sberbank:
                    PaymentDevice = new SberbankPaymentDevice();
                    break;
                case PaymentDeviceType.Arcus:
                    PaymentDevice = new ArcusPaymentDevice();
                    break;
                case PaymentDeviceType.Inpass:
                    PaymentDevice = new InpassPaymentDevice();
                    break;
                default:
                    throw new Exception("Не существует выбранного устройства безнальных платежей");
            }
        }

        public void Dispose()
        {
            KKM?.Dispose();
            _ReconnectThread?.Abort();
        }

        /// <summary>
        /// When the register is disabled this returns at once and leaves KKM as it is. Otherwise
        /// the old device is disposed before the new one is built, so only one connection is open.
        /// KKM is assigned only after the constructor succeeds, so a throwing constructor leaves
        /// KKM null and the exception reaches Init or the reconnect loop.
        /// </summary>
        private void TryInitKkm()
        {
            if (AppSettings.GlobalParameters.KkmDisabled) return;
            if (KKM != null)
            {
                KKM.Dispose();
                KKM = null;
            }

            var device = new KKMDevice();
            device.CheckPrintComplete += (o, e) => { CheckPrintComplete?.Invoke(o, e); };
            KKM = device;
        }
        #endregion



        /// <summary>
        /// Reprints an earlier receipt, selected by the fiscal document number carried in the
        /// request.
        /// </summary>
        public void ProcessCheckByFD(PrintCheckByFD request)
        {
            lock (_kkmLock)
                KKM.RepeatCheckByNumber(request.FD);
        }

        /// <summary>
        /// Prints a non-fiscal template. An open check is cancelled, and a disconnect drops the
        /// register and starts reconnection. Every handled case is rethrown, and unlike
        /// ProcessKKmOrder nothing is retried.
        /// </summary>
        public void ProcessKKMPrintNoFiscalData<T>(Printer.TemplateValues a_values, T a_template)
        {
            lock (_kkmLock)
            {
                try
                {
                    KKM.TextPrinter.PrintCheckMultilineTemplate(a_values, a_template);
                }
                catch (AnotherCheckOpenException e)
                {
                    LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ менеджер устройств - ошибка печати многострочного текста (AnotherCheckOpenException): {e}", "");
                    KKM.CancelCurrentCheck();
                    throw;
                }
                catch (ToLongSessionException)
                {
                    LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ менеджер устройств - ошибка печати многострочного текста (ToLongSessionException)", "");
                    throw;
                }
                catch (DeviceIsNotConnected)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ менеджер устройств - ошибка печати многострочного текста (DeviceIsNotConnected)", "");
                    KKM.Dispose();
                    KKM = null;
                    KkmStateChanged?.Invoke(this, null);
                    StartReconnectThread();
                    throw;
                }
            }
        }

        /// <summary>
        /// Retries once after two recoverable errors: an open check is cancelled, or an over-long
        /// session is closed by a report with the close flag set. Control then falls through to the
        /// second ProcessKKmOrderIn call, which sits outside the try, so a second failure reaches
        /// the caller unhandled. A disconnect is rethrown with no retry.
        /// </summary>
        public CheckFiscalData ProcessKKmOrder(KkmPrint order, bool isPrintUTMQR = false)
        {
            lock (_kkmLock)
            {
                // UniqCode and TestPrint are logged only as present or absent, not by content.
                LoggerModel.Create(NLog.LogLevel.Info, $"ККМ менеджер устройств - старт операции с чеком, номер: {order.OrderId}, код заказа: {order.OrderNo}, сумма заказа: {order.TotalAmount}, скидка: {order.DiscountAmount}, признак фискального чека: {order.IsFiscal}, является операцией возврата: {order.IsReturn}, содержит уникальный неповторяемый ID: {!string.IsNullOrEmpty(order.UniqCode)}, содержит ли данные для печати: {!string.IsNullOrEmpty(order.TestPrint)}, является пречеком: {order.IsPrecheck}", "");
                try
                {
                    return ProcessKKmOrderIn(order, isPrintUTMQR);
                }
                catch (AnotherCheckOpenException e)
                {
                    LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ менеджер устройств - в процессе работы с чеком возникла ошибка: {e}", "");
                    KKM.CancelCurrentCheck();
                }
                catch (ToLongSessionException)
                {
                    LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ менеджер устройств - в процессе работы с чеком возникла ошибка (ToLongSessionException)", "");
                    KKM.PrintReport(true, order.CashierName);
                }
                catch (DeviceIsNotConnected)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ менеджер устройств - в процессе работы с чеком возникла ошибка (DeviceIsNotConnected)", "");
                    KKM.Dispose();
                    KKM = null;
                    KkmStateChanged?.Invoke(this, null);
                    StartReconnectThread();
                    throw;
                }

                return ProcessKKmOrderIn(order, isPrintUTMQR);
            }
        }

        #region ККТ
        /// <summary>
        /// Retries TryInitKkm every five seconds until one call returns without throwing, then
        /// raises KkmStateChanged and clears the field so a later failure can start a new loop. If
        /// the register is disabled, the first pass returns at once and KKM stays null.
        /// </summary>
        private void StartReconnectThread()
        {
            if (_ReconnectThread != null) return;
            _ReconnectThread = new Thread(_ =>
            {
                while (true)
                {
                    try
                    {
                        LoggerModel.Create(NLog.LogLevel.Debug, "ККМ менеджер устройств - перезапуск потока", "");
                        TryInitKkm();
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                    }
                }
                KkmStateChanged?.Invoke(this, null);
                _ReconnectThread = null;
            });
            _ReconnectThread.Start();
        }

        /// <summary>
        /// Returns null rather than throwing when there is no register.
        /// </summary>
        public KkmInfo GetKkmInfo()
        {
            lock (_kkmLock)
            {
                if (KKM == null) return null;
                return KKM.DeviceInfo();
            }
        }

        /// <summary>
        /// Checks are made in order: the utm QR flag, then text messages, then TestPrint. Each of
        /// these returns null and skips the utm handling at the end. After that the driver and
        /// template pick a branch, and only the last branch can produce fiscal data.
        /// </summary>
        private CheckFiscalData ProcessKKmOrderIn(KkmPrint order, bool isPrintUTMQR = false)
        {
            if (isPrintUTMQR)
            {
                // Uses the first line's text, so order.Lines must have at least one element here.
                KKM.TextPrinter.PrintCheckMultiline(order.QR.Text, order.QR.Data, order.Lines[0].Text);
                return null;
            }

            if (order.IsTextMessage)
            {
                KKM.PrintTextMessage(order);
                return null;
            }

            if (!string.IsNullOrEmpty(order.TestPrint))
            {
                LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ менеджер устройств - получена задача для печати отчетных данных через фискальный принтер", "");
                KKM.TextPrinter.PrintCheckMultiline(order.TestPrint, null, null);
                return null;
            }

            CheckFiscalData result = null;
            // Thermal printer with the Dubai blank: the blank goes to the agent's printer and the
            // order is also passed to the register's thermal routine.
            if (AppSettings.GlobalParameters.KkmDriver == (int)KKMDriverType.Termoprinter && Printer.TemplateHelper.GetBlankCheckType().Template == XmlTemplate.Dubai)
            {
                var configList = Printer.BlankConfig.GetFromString(Printer.TemplateHelper.GetBlankCheckType().Content);
                // Prices and the discount are rounded to two decimals before printing, so a price
                // of 3.456 prints as 3.46.
                var products = order.Items.Select(x => new ProductInfo()
                {
                    Name = x.Name,
                    Price = Math.Round(x.Price, 2),
                    Count = x.Count
                }).ToArray();
                var blank = new PrintOrderBlank()
                {
                    PrinterName = "",
                    OrderNo = order.OrderNo,
                    OperatorName = order.CashierName,
                    DiscountAmount = Math.Round(order.DiscountAmount, 2),
                    Products = products,
                    ApplyTime = DateTime.Now,
                    Currency = " AED", // A classic invisible character used to set the text direction from RTL to LTR for the currncy symbol
                    AdditionalPrint = order.AdditionalPrint
                };
                if (order.IsReturn)
                {
                    blank.header = "RETURN (يعود)";
                }

                if (order.CashlessPaymentCheck != null && order.CashlessPaymentCheck != "")
                {
                    blank.footer = order.CashlessPaymentCheck;
                }

                // All three thermal branches pass the same flag set, with forKzThermalBlank true.
                var values = blank.GetTemplateValues(forTemplateDisign: false, forDubaiThermalBlank: false, forDubaiThermalBlank80: false, forKzThermalBlank: true);
                if (_Agent != null)
                {
                    _Agent.GetBlankPrinter().Print(values, configList, AppSettings.GlobalParameters.PrinterName, blank.OrderNo);
                }
                KKM.PrintTermoprinterOrderProcess(order);
            }
            else if (AppSettings.GlobalParameters.KkmDriver == (int)KKMDriverType.Termoprinter && Printer.TemplateHelper.GetBlankCheckType().Template == XmlTemplate.Kazakhstan)
            {
                // Kazakhstan blank: beyond the Dubai branch it prints a positive tendered amount,
                // puts QR data into the barcode and QR text into the footer text. order.QR is read
                // without a null check, so it must be set.
                var configList = Printer.BlankConfig.GetFromString(Printer.TemplateHelper.GetBlankCheckType().Content);
                var products = order.Items.Select(x => new ProductInfo()
                {
                    Name = x.Name,
                    Price = Math.Round(x.Price, 2),
                    Count = x.Count
                }).ToArray();
                var blank = new PrintOrderBlank()
                {
                    PrinterName = "",
                    OrderNo = order.OrderNo,
                    OperatorName = order.CashierName,
                    DiscountAmount = Math.Round(order.DiscountAmount, 2),
                    Products = products,
                    ApplyTime = DateTime.Now,
                    Currency = " ₸",
                    AdditionalPrint = order.AdditionalPrint
                };
                if (order.TenderedAmount > 0)
                {
                    blank.TenderedAmount = order.TenderedAmount;
                }
                if (order.IsReturn)
                {
                    blank.header = "ҚАЙТАРУ";
                }

                if (order.CashlessPaymentCheck != null && order.CashlessPaymentCheck != "")
                {
                    blank.footer = order.CashlessPaymentCheck;
                }
                if (order.QR.Data != null && order.QR.Data != "")
                {
                    blank.Barcode = order.QR.Data;
                }
                if (order.QR.Text != null && order.QR.Text != "")
                {
                    blank.FooterMultiLineText = order.QR.Text;
                }

                var values = blank.GetTemplateValues(forTemplateDisign: false, forDubaiThermalBlank: false, forDubaiThermalBlank80: false, forKzThermalBlank: true);
                if (_Agent != null)
                {
                    _Agent.GetBlankPrinter().Print(values, configList, AppSettings.GlobalParameters.PrinterName, blank.OrderNo);
                }
                KKM.PrintTermoprinterOrderProcess(order);
            }
            else if (AppSettings.GlobalParameters.KkmDriver == (int)KKMDriverType.Termoprinter)
            {
                // Any other thermal template: the layout comes from GetXmlCheck rather than the
                // blank type's content, and the order address is included.
                var configList = Printer.BlankConfig.GetFromString(Printer.TemplateHelper.GetXmlCheck());
                var products = order.Items.Select(x => new ProductInfo()
                {
                    Name = x.Name,
                    Price = Math.Round(x.Price, 2),
                    Count = x.Count
                }).ToArray();
                var blank = new PrintOrderBlank()
                {
                    PrinterName = "",
                    OrderNo = order.OrderNo,
                    OperatorName = order.CashierName,
                    DiscountAmount = Math.Round(order.DiscountAmount, 2),
                    Products = products,
                    ApplyTime = DateTime.Now,
                    Currency = "RUR",
                    Address = order.Address,
                    AdditionalPrint = order.AdditionalPrint
                };
                if (order.IsReturn)
                {
                    blank.header = "Возврат";
                }

                if (order.CashlessPaymentCheck != null && order.CashlessPaymentCheck != "")
                {
                    blank.footer = order.CashlessPaymentCheck;
                }

                var values = blank.GetTemplateValues(forTemplateDisign: false, forDubaiThermalBlank: false, forDubaiThermalBlank80: false, forKzThermalBlank: true);
                if (_Agent != null)
                {
                    _Agent.GetBlankPrinter().Print(values, configList, AppSettings.GlobalParameters.PrinterName, blank.OrderNo);
                }
                KKM.PrintTermoprinterOrderProcess(order);
            }
            else
            {
                // Fiscal orders go to the register as a sale or a return; everything else is
                // printed as plain text with no fiscal data, so result stays null.
                if (IsFiscalCheck(order))
                {
                    if (order.IsReturn)
                    {
                        result = KKM.ReturnOrder(order);
                    }
                    else
                    {
                        result = KKM.PrintFiscalOrder(order);
                    }
                }
                else
                {
                    KKM.PrintOrderAsText(order);
                }
            }

            /// Редактируем док-т УТМ, т.к. он уходит после печати чека
            /// порядке очереди проведения задач ушедших по RefreshLink
            /// RefreshLink перед отправкой прикрепляет док-т УТМ к сообщению
            if (!string.IsNullOrEmpty(order.utm?.document))
            {
                // Only a fiscal receipt has the register's data; any other print leaves the
                // document as it came.
                if (result != null)
                    order.utm.document = EditDocument(result, order.utm.document);
                // The document reaches the agent only when it is non-empty; after a non-fiscal
                // print it goes unedited.
                _Agent.StartUtmDocumentCheck(order.utm);
            }

            return result;
        }

        /// <summary>
        /// Получаем номер кассы, смену и номер фиск документа и редактируем док-т УТМ
        /// </summary>
        /// <param name="fiscalData"></param>
        /// <param name="document">Docу УТМ</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string EditDocument(CheckFiscalData fiscalData, string document)
        {
            // XmlResolver is null, so no external resources are fetched while the document loads.
            var xmlDoc = new XmlDocument { XmlResolver = null };
            xmlDoc.LoadXml(document);

            // Each lookup takes the first ck-namespace element of that name anywhere in the
            // document; an element that is missing is skipped, not added.
            var nodeKassa = xmlDoc.SelectSingleNode("//ck:Kassa", GetNamespaceManager(xmlDoc));
            if (nodeKassa != null)
                nodeKassa.InnerText = fiscalData.RnKkm;

            var nodeShift = xmlDoc.SelectSingleNode("//ck:Shift", GetNamespaceManager(xmlDoc));
            if (nodeShift != null)
                nodeShift.InnerText = fiscalData.SessionNo.ToString();

            var nodeNumber = xmlDoc.SelectSingleNode("//ck:Number", GetNamespaceManager(xmlDoc));
            if (nodeNumber != null)
                nodeNumber.InnerText = fiscalData.CheckNo.ToString();

            var nodeDate = xmlDoc.SelectSingleNode("//ck:Date", GetNamespaceManager(xmlDoc));
            // The date is written as year-month-day, a T, then hours, minutes, seconds and
            // milliseconds.
            if (nodeDate != null)
                nodeDate.InnerText = fiscalData.DateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff");

            return xmlDoc.OuterXml;

        }

        /// <summary>
        /// Built anew for each lookup and bound to the document's name table; only the ck prefix is
        /// used by EditDocument.
        /// </summary>
        private XmlNamespaceManager GetNamespaceManager(XmlDocument xmlDoc)
        {
            var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);

            nsmgr.AddNamespace("ns", "http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01");
            nsmgr.AddNamespace("ck", "http://fsrar.ru/WEGAIS/ChequeV4");

            return nsmgr;
        }

        /// <summary>
        /// A non-fiscal order is never fiscal. A fiscal order counts only when the total exceeds
        /// the discount or an item has a marking code. With total 100 and discount 100 and no
        /// marking codes, the result is false and the order prints as text.
        /// </summary>
        private static bool IsFiscalCheck(KkmPrint order)
        {
            if (!order.IsFiscal) return false;
            return !(order.TotalAmount <= order.DiscountAmount)
                   || order.Items.Any(x => !string.IsNullOrEmpty(x.MarkingCode));
        }
        #endregion

        #region Оплата
        /// <summary>
        /// Sets the status to Process, waits for the terminal and records Success or Error. The
        /// completion event is raised while _paymentLock is still held. If the device throws, the
        /// status stays Process and no event is raised.
        /// </summary>
        public ProcessPaymentResponse CashlessPayment(ProcessPaymentRequest req)
        {
            lock (_paymentLock)
            {
                PaymentStatusLastOperation.Update(req.Amount, false, req.Info, EnumStatus.Process, EnumStatus.Process, null);
                var result = PaymentDevice.ProcessPayment(req);
                var status = EnumStatus.Success;
                if (!result.IsSuccess)
                    status = EnumStatus.Error;
                PaymentStatusLastOperation.UpdatePaymentStatus(status, result);
                ePaymentCompleted?.Invoke(result);
                return result;
            }
        }

        /// <summary>
        /// Raises the completion event with the given response without touching the device or
        /// PaymentStatusLastOperation.
        /// </summary>
        public void TestEventPaymentCompleted(ProcessPaymentResponse a_response)
        {
            ePaymentCompleted?.Invoke(a_response);
        }

        /// <summary>
        /// Same flow as CashlessPayment, but it records the operation as a return and passes only
        /// the amount to the device.
        /// </summary>
        public ProcessPaymentResponse CashlessReturn(decimal amount, string info = "")
        {
            lock (_paymentLock)
            {
                PaymentStatusLastOperation.Update(amount, true, info, EnumStatus.Process, EnumStatus.Process, null);
                var result = PaymentDevice.ProcessReturn(amount);
                var status = EnumStatus.Success;
                if (!result.IsSuccess)
                    status = EnumStatus.Error;
                PaymentStatusLastOperation.UpdatePaymentStatus(status, result);
                ePaymentCompleted?.Invoke(result);
                return result;
            }
        }

        public void PrintCheckCorrection(decimal amount, DateTime checkDate, string cashierName, bool isCash)
        {
            lock (_kkmLock)
                KKM.PrintCheckCorrection(amount, checkDate, cashierName, isCash);
        }
        #endregion

        /// <summary>
        /// The register report runs under _kkmLock and throws to the caller, which also skips the
        /// terminal step. Terminal shift closing runs after that lock is released, and its errors
        /// are only logged. A non-empty slip is printed through PrintTextCheck, which takes the
        /// register lock again and skips printing when there is no register.
        /// </summary>
        public void CloseShift(string cashierName, bool a_closeShift = true)
        {
            lock (_kkmLock)
            {
                KKM.PrintReport(a_closeShift, cashierName);
            }
            if (HasPaymentDevice)
            {
                try
                {
                    LoggerModel.Create(NLog.LogLevel.Debug, "ККМ менеджер устройств - начат процесс закрытия смены устройства безналичных платежей", "");
                    var slip = ClosePaymentShift();
                    if (!string.IsNullOrEmpty(slip))
                    {
                        PrintTextCheck(slip);
                    }
                }
                catch (Exception ex)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ менеджер устройств - при закрытии смены возникла ошибка: {ex}", "");
                }
            }
        }

        #region Печать произвольного документа
        public void PrintLabelXml(string labelXml)
        {
            // Goes straight to the label printer without either lock or the register.
            FenlefenWin32.PrintFromXml(labelXml);
        }

        public string ClosePaymentShift()
        {
            lock (_paymentLock)
            {
                return PaymentDevice.CloseShift();
            }
        }

        /// <summary>
        /// Depends on the terminal reporting an installed driver; CloseShift skips the terminal
        /// entirely when this is false.
        /// </summary>
        public bool HasPaymentDevice => PaymentDevice.HasDriver;


        public void PrintTextCheck(string text, string qr = null)
        {
            lock (_kkmLock)
            {
                // Unlike most register methods, this one logs and returns when there is no
                // register instead of calling a null device.
                if (KKM == null)
                {
                    LoggerModel.Create(NLog.LogLevel.Debug, "ККМ менеджер устройств - отсутствует фискальное устройство для печати", "");
                    return;
                }
                KKM.TextPrinter.PrintCheckMultiline(text, qr, null);
            }
        }

        public void PrintQrCode(string qr)
        {
            lock (_kkmLock)
                KKM.PrintQrCode(qr);
        }

        public string PrintCashlessReport(bool statisticDetailed)
        {
            // Logged before taking the lock, so a call that is waiting on a running payment has
            // already been logged.
            LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ менеджер устройств - отчет с устройства безнальных платежей, детализация: {statisticDetailed}", "");
            lock (_paymentLock)
            {
                return PaymentDevice.PrintStatistic(statisticDetailed);
            }
        }
        #endregion

        #region Сервисные задачи
        /// <summary>
        /// Read without _kkmLock, so the value can change right after it is returned.
        /// </summary>
        public bool HasKkm => KKM != null;

        public void PrintDeleteProducts(ServiceCheckPrintTask message)
        {
            lock (_kkmLock)
                KKM.PrintDeleteProducts(message);
        }
        #endregion

        public void PrintKkmReport(bool closeSession, string cashierName)
        {
            lock (_kkmLock)
                KKM.PrintReport(closeSession, cashierName);
        }

        public void OpenDrawer()
        {
            lock (_kkmLock)
                KKM.OpenDrawer();
        }

        /// <summary>
        /// Opens the terminal's service menu under the payment lock and returns the device's string
        /// result.
        /// </summary>
        public string CachlessServiceMenu()
        {
            lock (_paymentLock)
            {
                return PaymentDevice.ServiceMenu();
            }
        }
        public void LoadClicheImage(string clicheFullPath)
        {
            lock (_kkmLock)
                KKM.LoadClicheImage(clicheFullPath);
        }

        /// <summary>
        /// Hands the amount to the register's cash-out operation under the register lock.
        /// </summary>
        public void cashOutcome(decimal paymentAmount)
        {
            lock (_kkmLock)
                KKM.cashOutcome(paymentAmount);
        }

        /// <summary>
        /// Hands the amount to the register's cash-in operation under the register lock.
        /// </summary>
        public void cashIncome(decimal paymentAmount)
        {
            lock (_kkmLock)
                KKM.cashIncome(paymentAmount);
        }

    }

    /// <summary>
    /// Pairs a printed order with its fiscal data; instances reach CheckPrintComplete subscribers
    /// such as ServiceCheckPrinter.CheckPrinted.
    /// </summary>
    public class PrintArgs : EventArgs
    {
        public KkmPrint Order;
        public CheckFiscalData FD;
    }

    public class ZReportArgs : EventArgs
    {
        public decimal Amount;
    }
}
