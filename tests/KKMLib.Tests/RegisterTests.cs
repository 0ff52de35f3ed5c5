/*
 * Exercises the fiscal register through DeviceManager: sales, returns, prechecks, text messages,
 * reports, corrections, cash movements, the drawer and the connection settings. Results are read
 * from the register's printed text, which Printed returns for the action it runs. Fptr's switches
 * (CableConnected, ReceiptOpenedElsewhere, AgeShift) set up the fault cases. Each test gets a
 * fresh manager built with driver 0 and payment setting 0, and Dispose disposes it and resets the
 * global settings. The COM-port drawer test compiles a small native shim and a small sale program,
 * then runs the sale in a child process.
 */
using Atol.Drivers10.Fptr;
using KKMCommon.Messages;
using KKMLib.KKM;
using KKMLib.Logic;
using KKMLib.Printer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static KKMLib.Tests.Shared;

namespace KKMLib.Tests
{
    // The fiscal register through DeviceManager, KKMDevice and AtolKKMDriver, read from what the
    // ATOL stand-in prints.
    [Collection("Device")]
    public class RegisterTests : IDisposable
    {
        private readonly DeviceManager _Dm;

        /// <summary>
        /// Settings must be in place before the manager is built, since they decide which register
        /// driver Init starts.
        /// </summary>
        public RegisterTests()
        {
            AppSettings.GlobalParameters = new ParametersObject { KkmDriver = 0, PaymentDeviceType = 0 };
            _Dm = new DeviceManager();
            _Dm.Init();
        }

        public void Dispose()
        {
            _Dm.Dispose();
            AppSettings.GlobalParameters = new ParametersObject();
        }

        private (string, CheckFiscalData) Sell(KkmPrint order)
        {
            CheckFiscalData fd = null;
            // fd is set inside the printing action, so it holds the fiscal data by the time the
            // tuple is built.
            return (Printed(() => fd = _Dm.ProcessKKmOrder(order)), fd);
        }

        private static OrderItem Item(string name, decimal price, decimal count = 1, string code = null) =>
            new OrderItem { Name = name, Price = price, Count = count, MarkingCode = code };

        /// <summary>
        /// A one-line fiscal sale for 45.00, used wherever a test only needs some valid receipt.
        /// </summary>
        private static KkmPrint Water() => new KkmPrint { IsFiscal = true, TotalAmount = 45, Items = new[] { Item("Вода", 45) } };

        [Fact]
        public void SaleSpreadsDiscountOverLinesAndSplitsPayment()
        {
            var order = new KkmPrint
            {
                IsFiscal = true, HasCash = true, TotalAmount = 246m, DiscountAmount = 10m, CashlessAmount = 150m,
                Items = new[] { Item("Кофе", 33.50m, 3), Item("Круассан", 49.90m, 2), Item("Сок", 45.70m) }
            };
            // Traced: 33.50 × 3 = 100.50, 49.90 × 2 = 99.80, plus 45.70 gives 246.00. Less the 10
            // discount that is 236.00, and with 150 cashless the cash part is 86.00.
            var (printed, fd) = Sell(order);

            // The discount may be spread unevenly across the lines, so only the sum of the printed
            // line totals is checked.
            var sums = Regex.Matches(printed, @"= (\d+\.\d\d), НДС").Cast<Match>().Select(m => decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            Assert.Equal(236.00m, sums.Sum());
            Assert.Contains("оплата электронно: 150.00", printed);
            Assert.Contains("оплата наличными: 86.00", printed);
            Assert.Equal(236m, fd.Amount);
        }

        [Fact]
        public void ReturnPrintsReturnReceipt()
        {
            // 150.50 × 2 = 301.00, all paid in cash because no cashless amount is given.
            var order = new KkmPrint { IsFiscal = true, IsReturn = true, TotalAmount = 301m, Items = new[] { Item("Кофе", 150.50m, 2) } };
            var (printed, fd) = Sell(order);

            Assert.Contains("==== ЧЕК: ВОЗВРАТ ПРИХОДА", printed);
            Assert.Contains("оплата наличными: 301.00", printed);
            Assert.True(fd.FD > 0);
        }

        // A code scanned in the Russian layout is typed back in the Latin one; a code that already
        // holds Latin letters is left as scanned.
        [Theory]
        [InlineData("0104603934000793215,ФСиВу\u001d93вПМя", "0104603934000793215?ACbDe\u001d93dGVz")]
        [InlineData("0104603934000793215,ФСиВу\u001d93dGVz", "0104603934000793215,ФСиВу\u001d93dGVz")]
        public void MarkingCodeScannedInCyrillicLayoutIsConverted(string scanned, string registered)
        {
            var order = new KkmPrint { IsFiscal = true, TotalAmount = 200m, Items = new[] { Item("Сигареты", 200m, 1, scanned) } };
            string printed = Printed(() => _Dm.ProcessKKmOrder(order));

            // The code must be followed directly by a line break, so a code that merely starts
            // with the expected text does not pass.
            Assert.Contains("код маркировки: " + registered + Environment.NewLine, printed);
        }

        [Fact]
        public void PrecheckIsPrintedAsText()
        {
            // 150.50 × 2 + 45 = 346; less the 10 discount gives the 336.00 total asserted below.
            var order = new KkmPrint { IsPrecheck = true, OrderNo = "A-18", TotalAmount = 346m, DiscountAmount = 10m, Items = new[] { Item("Кофе", 150.50m, 2), Item("Вода", 45m) } };
            var (printed, fd) = Sell(order);

            Assert.Null(fd);
            Assert.DoesNotContain("==== ЧЕК", printed);
            Assert.Contains("2.00 X 150.50 =301.00|", printed);
            Assert.Matches(@"\|ИТОГ +=336\.00\| \(крупно\)", printed);
        }

        [Fact]
        public void TextMessagePrintsItsLinesAndCuts()
        {
            var order = new KkmPrint
            {
                IsTextMessage = true,
                Lines = { new KKmPrintStringLine { Text = "Заказ готов", IsLarge = true }, new KKmPrintStringLine { Text = "Стол 5", Align = KKmPrintStringAlign.Right } }
            };
            string printed = Printed(() => _Dm.ProcessKKmOrder(order));

            // Large text is padded to a fixed width inside the bars and tagged "(крупно)".
            Assert.Contains("|Заказ готов             | (крупно)", printed);
            // Right alignment pads "Стол 5" with 42 spaces, filling 48 columns.
            Assert.Contains(new string(' ', 42) + "Стол 5|", printed);
            Assert.Contains("-------- отрез --------", printed);
        }

        [Fact]
        public void XAndZReportsWithCashier()
        {
            var notices = new List<string>();
            var notify = AppSettings.QueueNotifyHandler;
            AppSettings.QueueNotifyHandler = notices.Add;
            // The sale opens a shift, so the X and Z reports that follow have one to report on.
            _Dm.ProcessKKmOrder(Water());
            string x = Printed(() => _Dm.PrintKkmReport(false, "Петров")), z = Printed(() => _Dm.PrintKkmReport(true, "Петров"));
            // A second Z report on the closed shift prints nothing but sends one notice, which the
            // final assertion expects.
            _Dm.PrintKkmReport(true, "Петров");
            // The previous handler is put back, so notices from later tests do not land in this
            // list.
            AppSettings.QueueNotifyHandler = notify;

            Assert.Matches(@"==== X-ОТЧЁТ, смена №\d+, кассир: Петров", x);
            Assert.Matches(@"==== Z-ОТЧЁТ \(закрытие смены\), смена №\d+, кассир: Петров", z);
            Assert.Equal(new[] { "Смена закрыта, снятие отчёта невозможно" }, notices);
        }

        [Fact]
        public void MoreThan128CodesAreSoldFirstOnZeroPriceSubReceipts()
        {
            // 131 items at 2.00; every item except index 5 has a marking code, giving 130 codes.
            var items = Enumerable.Range(0, 131).Select(i => Item("Т" + i, 2m, 1, i == 5 ? null : "010460393400079321" + i.ToString("D5"))).ToArray();
            var order = new KkmPrint { IsFiscal = true, TotalAmount = 262m, Items = items };
            string printed = Printed(() => _Dm.ProcessKKmOrder(order));

            var receipts = printed.Split(new[] { "==== ЧЕК: ПРИХОД" }, StringSplitOptions.None).Skip(1).ToArray();
            Assert.Equal(3, receipts.Length);
            // 130 codes split into sub-receipts of at most 128 at zero price: 128, then 2. The
            // third receipt sells all 131 items at 2.00 each, 262.00, without codes.
            Assert.Equal(new[] { 128, 2 }, receipts.Take(2).Select(r => Regex.Matches(r, @": 0\.00 x 1 = 0\.00").Count));
            var sold = Regex.Matches(receipts[2], @"(Т\d+): 2\.00 x 1").Cast<Match>().Select(m => m.Groups[1].Value);
            Assert.Equal(items.Select(i => i.Name), sold);
            Assert.DoesNotContain("код маркировки", receipts[2]);
            Assert.Contains("ИТОГ: 262.00", receipts[2]);
            // The order's own items must keep their prices and codes after the split.
            Assert.All(items, i => Assert.Equal(2m, i.Price));
            Assert.Equal(130, items.Count(i => i.MarkingCode != null));
        }

        // A receipt another program opened is cancelled; a shift over 24 hours is closed by a Z
        // report and a new one opened; then the sale is retried.
        [Theory]
        [InlineData(false, "==== ЧЕК АННУЛИРОВАН")]
        [InlineData(true, "==== Z-ОТЧЁТ")]
        public void SaleRecoversAndIsRetried(bool shiftTooLong, string recovery)
        {
            // A first sale ensures a shift is open before the fault is set up.
            _Dm.ProcessKKmOrder(Water());
            if (shiftTooLong) Fptr.AgeShift(TimeSpan.FromHours(25));
            else Fptr.ReceiptOpenedElsewhere = true;

            var (printed, fd) = Sell(Water());

            Assert.NotNull(fd);
            // The recovery must be printed, so the index is non-negative, and it must come before
            // the retried sale's total.
            Assert.InRange(printed.IndexOf(recovery), 0, printed.IndexOf("ИТОГ: 45.00"));
            // Only the long-shift case closes the shift, so only that case opens a new one.
            Assert.Equal(shiftTooLong, printed.Contains("ОТКРЫТИЕ СМЕНЫ"));
        }

        // The cable is pulled before the sale, or as the register prints the receipt it has just
        // closed, so that it cannot tell whether the receipt closed.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LostRegisterIsReconnected(bool atClose)
        {
            var back = new ManualResetEventSlim();
            // Set once the manager reports a register again after the loss.
            _Dm.KkmStateChanged += (o, e) => { if (_Dm.HasKkm) back.Set(); };
            var console = Console.Out;
            try
            {
                // CableCutter replaces the console and disconnects the cable when the register
                // prints the receipt line, i.e. after the receipt has closed.
                if (atClose) Console.SetOut(new CableCutter());
                else Fptr.CableConnected = false;
                var sale = Task.Run(() => _Dm.ProcessKKmOrder(Water()));
                // Index 0 means the sale finished within 15 s instead of hanging.
                Assert.Equal(0, Task.WaitAny(new[] { sale }, 15000));
                // The sale is expected to fail with DeviceIsNotConnected wrapped inside the task's
                // AggregateException.
                Assert.IsType<DeviceIsNotConnected>(sale.Exception?.InnerException);
                Assert.False(_Dm.HasKkm);
            }
            finally
            {
                // The console and the cable are restored even if an assertion fails, since other
                // tests rely on both.
                Console.SetOut(console);
                Fptr.CableConnected = true;
            }

            // The manager must reconnect by itself, and a new sale then succeeds.
            Assert.True(back.Wait(15000));
            Assert.NotNull(_Dm.ProcessKKmOrder(Water()));
        }

        private class CableCutter : StringWriter
        {
            public override void WriteLine(string value)
            {
                // Nothing is passed on to the real console. Only the line that announces the
                // receipt number trips the cut.
                if (value.StartsWith("[ККТ]   чек №")) Fptr.CableConnected = false;
            }
        }

        [Theory]
        [InlineData(150, true, "ЧЕК КОРРЕКЦИИ (тип 7), кассир: Петров", "оплата наличными: 150.00")]
        [InlineData(-150, false, "ЧЕК КОРРЕКЦИИ (тип 9), кассир: Петров", "оплата электронно: 150.00")]
        public void CorrectionReceiptIsPrinted(decimal amount, bool isCash, string receipt, string payment)
        {
            // Per the cases: a positive cash amount prints type 7 and a negative cashless one type
            // 9, while the total shows 150.00 in both.
            string printed = Printed(() => _Dm.PrintCheckCorrection(amount, new DateTime(2024, 3, 1), "Петров", isCash));

            Assert.Contains("==== ЧЕК: " + receipt, printed);
            Assert.Contains(payment, printed);
            Assert.Contains("ИТОГ: 150.00", printed);
        }

        [Fact]
        public void CashIncomeAndOutcomeShowInXReport()
        {
            // The Z report closes the shift, so the next shift's cash in and out start from zero.
            _Dm.PrintKkmReport(true, "Петров"); // a new shift starts with no cash moved
            _Dm.cashIncome(1000);
            _Dm.cashOutcome(300);

            Assert.Contains("внесено: 1000.00, выплачено: 300.00", Printed(() => _Dm.PrintKkmReport(false, "Петров")));
        }

        [Fact]
        public void ClicheImageIsLoadedIntoTheRegister()
        {
            string picture = Path.GetTempFileName();
            try
            {
                // The temporary file's path must appear in the printed confirmation.
                Assert.Contains("картинка №1 загружена: " + picture, Printed(() => _Dm.LoadClicheImage(picture)));
            }
            finally { File.Delete(picture); }
        }

        [Fact]
        public void QrCodeIsPrinted()
        {
            // The data string is printed after the QR tag at scale 5, exactly as it was passed.
            Assert.Contains("[ККТ] [QR, масштаб 5] t=20240301T0905&s=45.00", Printed(() => _Dm.PrintQrCode("t=20240301T0905&s=45.00")));
        }

        [Fact]
        public void WrittenOffProductsArePrinted()
        {
            var task = new ServiceCheckPrintTask { Products = new[] { new ServiceCheckProduct { Name = "Борщ", Count = 2 } }, Time = "12:30", OrderCode = "A-5", Table = "7", User = "Петров" };
            string printed = Printed(() => _Dm.PrintDeleteProducts(task));

            Assert.Contains("|СПИСАНИЕ БЛЮД", printed);
            Assert.Matches(@"\|Борщ +x 2\|", printed);
            Assert.Matches(@"\|Стол +7\|", printed);
            Assert.Matches(@"\|Пользователь +Петров\|", printed);
            Assert.Contains("-------- отрез --------", printed);
        }

        [Fact]
        public void TemplateIsPrintedAsText()
        {
            var values = new TemplateValues { OrderNo = "N-1", Total = "120.50 ₸", Products = { new ProductLine { Name = "Шай", Quantity = "1 x 30.50", Sum = "30.50" } } };
            // Template values are printed as text lines on the register, using the Kazakh
            // template's labels.
            string printed = Printed(() => _Dm.ProcessKKMPrintNoFiscalData(values, XmlTemplate.Kazakhstan));

            Assert.Contains("|Тапсырыс № N-1", printed);
            Assert.Contains("|Шай", printed);
            Assert.Contains("|1 x 30.50 30.50", printed);
            Assert.Contains("|БАРЛЫҒЫ 120.50 ₸", printed);
        }

        [Fact]
        public void TestPrintIsPrintedAsIs()
        {
            // A test print skips the fiscal receipt: each line of TestPrint is printed as it
            // stands and no fiscal data is returned.
            var (printed, fd) = Sell(new KkmPrint { IsFiscal = true, TestPrint = "ПРОВЕРКА ПЕЧАТИ\nстрока 2" });

            Assert.Null(fd);
            Assert.Contains("|ПРОВЕРКА ПЕЧАТИ ", printed);
            Assert.Contains("|строка 2 ", printed);
            Assert.DoesNotContain("==== ЧЕК", printed);
        }

        [Fact]
        public void DrawerOpensByRegister()
        {
            Assert.Contains("[ККТ] денежный ящик открыт", Printed(() => _Dm.OpenDrawer()));
        }

        // The drawer hangs on a receipt printer: a CUPS raw queue whose device is a socket this test listens on.
        [Fact]
        public void DrawerOpensByPrinterName()
        {
            var printer = new TcpListener(IPAddress.Loopback, 0);
            printer.Start();
            int port = ((IPEndPoint)printer.LocalEndpoint).Port;
            string queue = "Drawer" + port;
            // Creates and enables a CUPS queue that sends jobs to this listener; the port in its
            // name keeps queue names unique.
            Run("lpadmin", $"-p {queue} -v socket://127.0.0.1:{port} -E");
            try
            {
                // The drawer setting holds a printer queue name here, not a COM port.
                AppSettings.GlobalParameters.ComPortCashDrawer = queue;
                _Dm.OpenDrawer();

                // CUPS delivers the job asynchronously, hence the 30-second wait for the
                // connection.
                var accept = printer.AcceptTcpClientAsync();
                Assert.True(accept.Wait(30000));
                using (var client = accept.Result)
                {
                    var bytes = new byte[5];
                    client.ReceiveTimeout = 10000;
                    // Reads exactly five bytes, failing if the stream closes first; each read has
                    // a 10-second timeout.
                    for (int n = 0, r; n < bytes.Length; n += r)
                        Assert.True((r = client.GetStream().Read(bytes, n, bytes.Length - n)) > 0);
                    Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, bytes);
                }
            }
            finally
            {
                printer.Stop();
                // The queue is removed even on failure so it does not linger in CUPS.
                Run("lpadmin", "-x " + queue);
            }
        }

        [Fact]
        public void RegisterIsReachedOverTcp()
        {
            // Connection type 1 with a host:port setting; the printed connection line shows the
            // address and port taken apart.
            AppSettings.GlobalParameters = new ParametersObject { KkmConnectionType = 1, KkmIpPort = "127.0.0.1:5555" };
            using (var dm = new DeviceManager())
            {
                string printed = Printed(dm.Init);

                Assert.True(dm.HasKkm);
                Assert.Contains("соединение: Model=500, Port=2, IPAddress=127.0.0.1, IPPort=5555", printed);
            }
        }

        [Fact]
        public void DisabledRegisterIsNotStarted()
        {
            // With the register disabled, Init starts no register, so there is no info to return.
            AppSettings.GlobalParameters = new ParametersObject { KkmDisabled = true };
            using (var dm = new DeviceManager())
            {
                dm.Init();

                Assert.False(dm.HasKkm);
                Assert.Null(dm.GetKkmInfo());
            }
        }

        // Mono's SerialPort asks a port for its modem lines (TIOCMGET), which a pseudo-terminal lacks
        // (mono/mono#21203): the sale runs in a child mono whose ioctl answers for them as a serial
        // port's driver would. socat writes what reaches the port into a file.
        private const string ModemLines = @"#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
int ioctl(int fd, unsigned long req, ...) {
    static int (*real)(int, unsigned long, void *);
    va_list ap; va_start(ap, req); void *arg = va_arg(ap, void *); va_end(ap);
    if (!real) real = dlsym(RTLD_NEXT, ""ioctl"");
    int r = real(fd, req, arg);
    if (r < 0 && errno == ENOTTY && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        if (req == TIOCMGET) *(int *)arg = 0;
        r = 0; }
    return r; }";

        /// <summary>
        /// Compiled and run in a child mono process: a[0] is the pty path used as the drawer port,
        /// and drawer control is on so a cash sale drives it.
        /// </summary>
        private const string CashSale = @"class Sale { static void Main(string[] a) {
    KKMLib.AppSettings.GlobalParameters.CashDrawerControl = true;
    KKMLib.AppSettings.GlobalParameters.ComPortCashDrawer = a[0];
    var dm = new KKMLib.Logic.DeviceManager(); dm.Init();
    dm.ProcessKKmOrder(new KKMCommon.Messages.KkmPrint { IsFiscal = true, HasCash = true, TotalAmount = 45,
        Items = new[] { new KKMCommon.Messages.OrderItem { Name = ""Вода"", Price = 45, Count = 1 } } });
    dm.Dispose(); } }";

        [Fact]
        public void DrawerOpensByComPortAfterCashSale()
        {
            // dir holds the sources, the builds, the pty link and socat's output file, and is
            // deleted at the end.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, bin = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllText(dir + "/lines.c", ModemLines);
            File.WriteAllText(dir + "/sale.cs", CashSale);
            // Builds the ioctl shim as a shared library; it calls the real ioctl via
            // dlsym(RTLD_NEXT) and turns ENOTTY on the modem-line requests into success, with
            // TIOCMGET reporting no lines set.
            Run("gcc", $"-shared -fPIC -o {dir}/lines.so {dir}/lines.c -ldl");
            // The sale program is compiled against the test build's KKMLib and KKMCommon
            // assemblies.
            Run("mcs", $"-out:{dir}/sale.exe -r:{bin}/KKMLib.dll -r:{bin}/KKMCommon.dll -r:Facades/netstandard.dll {dir}/sale.cs");
            // socat creates a pty linked at dir/com and copies everything written to it, one way,
            // into drawer.bin.
            using (var socat = Process.Start("socat", $"-u pty,raw,echo=0,link={dir}/com OPEN:{dir}/drawer.bin,creat"))
            {
                try
                {
                    // The sale can only start once socat has created the pty link.
                    SpinWait.SpinUntil(() => File.Exists(dir + "/com"), 5000);
                    // The shim path is handed to Run along with the child mono that runs the sale.
                    string printed = Run("mono", $"{dir}/sale.exe {dir}/com", dir + "/lines.so");
                    // The drawer bytes may reach the file after the child exits, so the test waits
                    // for the file to be non-empty.
                    SpinWait.SpinUntil(() => new FileInfo(dir + "/drawer.bin").Length > 0, 5000);

                    Assert.Contains("ИТОГ: 45.00", printed);
                    // Exactly one byte, 0xFF, must have reached the port.
                    Assert.Equal(new byte[] { 0xFF }, File.ReadAllBytes(dir + "/drawer.bin"));
                }
                finally { socat.Kill(); socat.WaitForExit(); Directory.Delete(dir, true); }
            }
        }
    }
}
