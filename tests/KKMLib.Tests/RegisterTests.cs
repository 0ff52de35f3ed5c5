using Atol.Drivers10.Fptr;
using KKMCommon.Messages;
using KKMLib.KKM;
using KKMLib.Logic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace KKMLib.Tests
{
    // The fiscal register through DeviceManager, KKMDevice and AtolKKMDriver, read from what the
    // ATOL stand-in prints.
    [Collection("Device")]
    public class RegisterTests : IDisposable
    {
        private readonly DeviceManager _Dm;

        public RegisterTests()
        {
            AppSettings.GlobalParameters = new ParametersObject { KkmDriver = 0, PaymentDeviceType = 0 };
            _Dm = new DeviceManager();
            _Dm.Init();
        }

        public void Dispose() => _Dm.Dispose();

        private static string Printed(Action job)
        {
            var was = Console.Out;
            var register = new StringWriter();
            Console.SetOut(register);
            try { job(); }
            finally { Console.SetOut(was); }
            return register.ToString();
        }

        private (string, CheckFiscalData) Sell(KkmPrint order)
        {
            CheckFiscalData fd = null;
            return (Printed(() => fd = _Dm.ProcessKKmOrder(order)), fd);
        }

        private static OrderItem Item(string name, decimal price, decimal count = 1, string code = null) =>
            new OrderItem { Name = name, Price = price, Count = count, MarkingCode = code };

        private static KkmPrint Water() => new KkmPrint { IsFiscal = true, TotalAmount = 45, Items = new[] { Item("Вода", 45) } };

        [Fact]
        public void SaleSpreadsDiscountOverLinesAndSplitsPayment()
        {
            var order = new KkmPrint
            {
                IsFiscal = true, HasCash = true, TotalAmount = 246m, DiscountAmount = 10m, CashlessAmount = 150m,
                Items = new[] { Item("Кофе", 33.50m, 3), Item("Круассан", 49.90m, 2), Item("Сок", 45.70m) }
            };
            var (printed, fd) = Sell(order);

            var sums = Regex.Matches(printed, @"= (\d+\.\d\d), НДС").Cast<Match>().Select(m => decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            Assert.Equal(236.00m, sums.Sum());
            Assert.Contains("оплата электронно: 150.00", printed);
            Assert.Contains("оплата наличными: 86.00", printed);
            Assert.Equal(236m, fd.Amount);
        }

        [Fact]
        public void ReturnPrintsReturnReceipt()
        {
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

            Assert.Contains("код маркировки: " + registered + Environment.NewLine, printed);
        }

        [Fact]
        public void PrecheckIsPrintedAsText()
        {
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

            Assert.Contains("|Заказ готов             | (крупно)", printed);
            Assert.Contains(new string(' ', 42) + "Стол 5|", printed);
            Assert.Contains("-------- отрез --------", printed);
        }

        [Fact]
        public void XAndZReportsWithCashier()
        {
            var notices = new List<string>();
            var notify = AppSettings.QueueNotifyHandler;
            AppSettings.QueueNotifyHandler = notices.Add;
            _Dm.ProcessKKmOrder(Water());
            string x = Printed(() => _Dm.PrintKkmReport(false, "Петров")), z = Printed(() => _Dm.PrintKkmReport(true, "Петров"));
            _Dm.PrintKkmReport(true, "Петров");
            AppSettings.QueueNotifyHandler = notify;

            Assert.Matches(@"==== X-ОТЧЁТ, смена №\d+, кассир: Петров", x);
            Assert.Matches(@"==== Z-ОТЧЁТ \(закрытие смены\), смена №\d+, кассир: Петров", z);
            Assert.Equal(new[] { "Смена закрыта, снятие отчёта невозможно" }, notices);
        }

        [Fact]
        public void MoreThan128CodesAreSoldFirstOnZeroPriceSubReceipts()
        {
            var items = Enumerable.Range(0, 131).Select(i => Item("Т" + i, 2m, 1, i == 5 ? null : "010460393400079321" + i.ToString("D5"))).ToArray();
            var order = new KkmPrint { IsFiscal = true, TotalAmount = 262m, Items = items };
            string printed = Printed(() => _Dm.ProcessKKmOrder(order));

            var receipts = printed.Split(new[] { "==== ЧЕК: ПРИХОД" }, StringSplitOptions.None).Skip(1).ToArray();
            Assert.Equal(3, receipts.Length);
            Assert.Equal(new[] { 128, 2 }, receipts.Take(2).Select(r => Regex.Matches(r, @": 0\.00 x 1 = 0\.00").Count));
            var sold = Regex.Matches(receipts[2], @"(Т\d+): 2\.00 x 1").Cast<Match>().Select(m => m.Groups[1].Value);
            Assert.Equal(items.Select(i => i.Name), sold);
            Assert.DoesNotContain("код маркировки", receipts[2]);
            Assert.Contains("ИТОГ: 262.00", receipts[2]);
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
            _Dm.ProcessKKmOrder(Water());
            if (shiftTooLong) Fptr.AgeShift(TimeSpan.FromHours(25));
            else Fptr.ReceiptOpenedElsewhere = true;

            var (printed, fd) = Sell(Water());

            Assert.NotNull(fd);
            Assert.InRange(printed.IndexOf(recovery), 0, printed.IndexOf("ИТОГ: 45.00"));
            Assert.Equal(shiftTooLong, printed.Contains("ОТКРЫТИЕ СМЕНЫ"));
        }

        [Fact]
        public void LostRegisterIsReconnected()
        {
            var back = new ManualResetEventSlim();
            _Dm.KkmStateChanged += (o, e) => { if (_Dm.HasKkm) back.Set(); };
            try
            {
                Fptr.CableConnected = false;
                Assert.Throws<DeviceIsNotConnected>(() => _Dm.ProcessKKmOrder(Water()));
                Assert.False(_Dm.HasKkm);
            }
            finally { Fptr.CableConnected = true; }

            Assert.True(back.Wait(15000));
            Assert.NotNull(_Dm.ProcessKKmOrder(Water()));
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

        private const string CashSale = @"class Sale { static void Main(string[] a) {
    KKMLib.AppSettings.GlobalParameters.CashDrawerControl = true;
    KKMLib.AppSettings.GlobalParameters.ComPortCashDrawer = a[0];
    var dm = new KKMLib.Logic.DeviceManager(); dm.Init();
    dm.ProcessKKmOrder(new KKMCommon.Messages.KkmPrint { IsFiscal = true, HasCash = true, TotalAmount = 45,
        Items = new[] { new KKMCommon.Messages.OrderItem { Name = ""Вода"", Price = 45, Count = 1 } } });
    dm.Dispose(); } }";

        private static string Run(string file, string args, string preload = null)
        {
            var start = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
            if (preload != null) start.EnvironmentVariables["LD_PRELOAD"] = preload;
            using (var p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " failed: " + output);
                return output;
            }
        }

        [Fact]
        public void DrawerOpensByComPortAfterCashSale()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, bin = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllText(dir + "/lines.c", ModemLines);
            File.WriteAllText(dir + "/sale.cs", CashSale);
            Run("gcc", $"-shared -fPIC -o {dir}/lines.so {dir}/lines.c -ldl");
            Run("mcs", $"-out:{dir}/sale.exe -r:{bin}/KKMLib.dll -r:{bin}/KKMCommon.dll -r:Facades/netstandard.dll {dir}/sale.cs");
            using (var socat = Process.Start("socat", $"-u pty,raw,echo=0,link={dir}/com OPEN:{dir}/drawer.bin,creat"))
            {
                try
                {
                    SpinWait.SpinUntil(() => File.Exists(dir + "/com"), 5000);
                    string printed = Run("mono", $"{dir}/sale.exe {dir}/com", dir + "/lines.so");
                    SpinWait.SpinUntil(() => new FileInfo(dir + "/drawer.bin").Length > 0, 5000);

                    Assert.Contains("ИТОГ: 45.00", printed);
                    Assert.Equal(new byte[] { 0xFF }, File.ReadAllBytes(dir + "/drawer.bin"));
                }
                finally { socat.Kill(); socat.WaitForExit(); Directory.Delete(dir, true); }
            }
        }
    }
}
