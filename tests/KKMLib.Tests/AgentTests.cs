using KKMCommon.Messages;
using KKMCommon.Models;
using KKMLib.Logic;
using KKMLib.Logic.HttpServer;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace KKMLib.Tests
{
    [Collection("Device")]
    public class AgentTests
    {
        private static readonly XNamespace Ck = "http://fsrar.ru/WEGAIS/ChequeV4";
        private const string Cheque = "<ns:Documents xmlns:ns=\"http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01\" xmlns:ck=\"http://fsrar.ru/WEGAIS/ChequeV4\"><ns:Document><ns:ChequeV4><ck:Header>"
            + "<ck:Date>2000-01-01T00:00:00</ck:Date><ck:Kassa>0</ck:Kassa><ck:Shift>0</ck:Shift><ck:Number>0</ck:Number></ck:Header></ns:ChequeV4></ns:Document></ns:Documents>";

        private static DeviceManager StartDevice()
        {
            AppSettings.GlobalParameters = new ParametersObject { KkmDriver = 0 };
            var dm = new DeviceManager();
            dm.Init();
            dm.SetAgent(new Agent());
            return dm;
        }

        private static KkmPrint Sale(string utmDocument = null)
        {
            return new KkmPrint { OrderId = "7", IsFiscal = true, HasCash = true, TotalAmount = 450, CashierName = "Иванов",
                Items = new[] { new OrderItem { Name = "Водка", Count = 1, Price = 450 } },
                utm = utmDocument == null ? null : new KkmPrintUtm { document = utmDocument } };
        }

        [Fact]
        public void EditDocumentFillsChequeHeaderFromFiscalData()
        {
            var fd = new CheckFiscalData { RnKkm = "0000000001000001", SessionNo = 12, CheckNo = 34, DateTime = new DateTime(2024, 3, 1, 9, 5, 7, 89) };

            var header = XDocument.Parse(new DeviceManager().EditDocument(fd, Cheque)).Descendants(Ck + "Header").Single();

            Assert.Equal("0000000001000001", header.Element(Ck + "Kassa").Value);
            Assert.Equal("12", header.Element(Ck + "Shift").Value);
            Assert.Equal("34", header.Element(Ck + "Number").Value);
            Assert.Equal("2024-03-01T09:05:07.089", header.Element(Ck + "Date").Value);
        }

        [Theory]
        [InlineData(200, "<A><url>u-42</url><sign>s</sign><ver>2</ver></A>", "Info")]
        [InlineData(200, "<A><error>чек уже принят</error><ver>2</ver></A>", "Error")]
        [InlineData(500, "сбой", "Error")]
        public async Task SaleSendsEditedDocumentToUtmAndLogsAnswer(int status, string answer, string level)
        {
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var dm = StartDevice();
            AppSettings.GlobalParameters.UtmUrl = $"http://127.0.0.1:{port}";
            while (LoggerTarget.GetConcurrentElasticLogs().TryDequeue(out _)) { }
            LoggerTarget.SetLoggerKkmServer(true);
            try
            {
                var getContext = listener.GetContextAsync();
                var fd = dm.ProcessKKmOrder(Sale(Cheque));

                Assert.Same(getContext, await Task.WhenAny(getContext, Task.Delay(10000)));
                var context = await getContext;
                var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();

                Assert.Equal("/xml", context.Request.Url.AbsolutePath);
                Assert.StartsWith("multipart/form-data", context.Request.ContentType);
                Assert.Contains("xml_file", body);
                Assert.Contains($"<ck:Kassa>{fd.RnKkm}</ck:Kassa><ck:Shift>{fd.SessionNo}</ck:Shift><ck:Number>{fd.CheckNo}</ck:Number>", body);
                ElasticLogger entry = null;
                for (var i = 0; i < 100 && entry == null; i++, Thread.Sleep(100))
                    entry = LoggerTarget.GetConcurrentElasticLogs().ToArray().FirstOrDefault(e => e.Message.StartsWith("УТМ - документ чека ") && e.Message.Contains(answer));
                Assert.NotNull(entry);
                Assert.Equal(level, entry.Level);
            }
            finally
            {
                LoggerTarget.SetLoggerKkmServer(false);
                listener.Close();
                dm.Dispose();
            }
        }

        [Fact]
        public void PawnDocNumPrintsNumberOfLastDocument()
        {
            var dm = StartDevice();
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                var fd = dm.ProcessKKmOrder(Sale());
                dm.ServiceCheckPrinter.Print(ServiceDocType.PawnDocNum, dm);

                var printed = output.ToString();
                var notice = printed.Substring(printed.IndexOf("ЗАКОНЧИЛАСЬ ЧЕКОВАЯ ЛЕНТА"));
                Assert.Contains($"Печатался документ №: {fd.FD} ", notice);
            }
            finally
            {
                Console.SetOut(console);
                dm.Dispose();
            }
        }

        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int close(int fd);

        [Fact]
        public void PrintLabelXmlPrintsLabelThroughNativeLibrary()
        {
            var path = Path.GetTempFileName();
            var saved = dup(1);
            using (var file = new FileStream(path, FileMode.Create))
            {
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
                try
                {
                    // The bytes come without a terminating NUL: the stand-in stops at the end of the root element.
                    new DeviceManager().PrintLabelXml("<?xml version=\"1.0\"?><label><name>Молоко &amp; сыр</name><price>89.90</price></label>");
                }
                finally
                {
                    dup2(saved, 1);
                    close(saved);
                }
            }
            Assert.Equal("[Этикетка] Молоко & сыр\n[Этикетка] 89.90\n", File.ReadAllText(path));
            File.Delete(path);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
