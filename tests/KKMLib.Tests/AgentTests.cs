/*
 * Runs sales and printing through a DeviceManager built on driver 0 and checks what leaves the
 * process: the cheque document posted to a local HTTP listener, the lines of service documents,
 * and a native library's label output caught on standard output. Each test builds its manager
 * through StartDevice, which replaces the static AppSettings.GlobalParameters, so settings such as
 * UtmUrl must be set after that call. The tests also touch process-wide state: the elastic log
 * queue, the logger's server switch and file descriptor 1. Each one restores that state in a
 * finally block or a using block.
 */
using KKMCommon.Messages;
using KKMCommon.Models;
using KKMLib.Logic;
using KKMLib.Logic.HttpServer;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static KKMLib.Tests.Shared;

namespace KKMLib.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection at the same time, so no other test in "Device" can
    /// see these tests' global settings, log switch or redirected standard output.
    /// </summary>
    [Collection("Device")]
    public class AgentTests
    {
        /// <summary>
        /// The header holds only dummy values: a fiscal sale must replace Date, Kassa, Shift and
        /// Number with its receipt's values, while a non-fiscal one must leave this text from
        /// &lt;ck:Header&gt; onward unchanged.
        /// </summary>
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

        /// <summary>
        /// The one item costs 450 × 1, which matches TotalAmount 450; utm is set only when a
        /// document is passed, otherwise it stays null.
        /// </summary>
        private static KkmPrint Sale(string utmDocument = null)
        {
            return new KkmPrint { OrderId = "7", IsFiscal = true, HasCash = true, TotalAmount = 450, CashierName = "Иванов",
                Items = new[] { new OrderItem { Name = "Водка", Count = 1, Price = 450 } },
                utm = utmDocument == null ? null : new KkmPrintUtm { document = utmDocument } };
        }

        // A receipt printed as text has no fiscal data: its document goes as it came.
        [Theory]
        [InlineData(200, "<A><url>u-42</url><sign>s</sign><ver>2</ver></A>", "Info", true)]
        [InlineData(200, "<A><error>чек уже принят</error><ver>2</ver></A>", "Error", true)]
        [InlineData(200, "<A><url>u-43</url><sign>s</sign><ver>2</ver></A>", "Info", false)]
        public async Task SaleSendsEditedDocumentToUtmAndLogsAnswer(int status, string answer, string level, bool fiscal)
        {
            // The listener stands in for the UTM on a free local port and is started before the
            // sale, so it is already listening when the request is sent.
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var dm = StartDevice();
            // This must come after StartDevice, which replaces GlobalParameters with a new object
            // and would drop the URL.
            AppSettings.GlobalParameters.UtmUrl = $"http://127.0.0.1:{port}";
            // Empties the shared log queue so the search below can only find this test's entry.
            while (LoggerTarget.GetConcurrentElasticLogs().TryDequeue(out _)) { }
            LoggerTarget.SetLoggerKkmServer(true);
            try
            {
                var getContext = listener.GetContextAsync();
                var order = Sale(Cheque);
                order.IsFiscal = fiscal;
                var fd = dm.ProcessKKmOrder(order);

                // Waits at most 10 seconds for the request, so the test fails rather than hangs
                // when no request is sent.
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
                // For a fiscal sale the date carries milliseconds, for example
                // 2024-…T10:15:30.123.
                Assert.Contains(fiscal ? $"<ck:Date>{fd.DateTime:yyyy-MM-ddTHH:mm:ss.fff}</ck:Date><ck:Kassa>{fd.RnKkm}</ck:Kassa><ck:Shift>{fd.SessionNo}</ck:Shift><ck:Number>{fd.CheckNo}</ck:Number>"
                    : Cheque.Substring(Cheque.IndexOf("<ck:Header>")), body);
                ElasticLogger entry = null;
                // The log entry may arrive after the answer is sent, so this polls up to 100
                // times, sleeping 100 ms after each try, about 10 seconds in all.
                for (var i = 0; i < 100 && entry == null; i++, Thread.Sleep(100))
                    entry = LoggerTarget.GetConcurrentElasticLogs().ToArray().FirstOrDefault(e => e.Message.StartsWith("УТМ - документ чека ") && e.Message.Contains(answer));
                Assert.NotNull(entry);
                Assert.Equal(level, entry.Level);
            }
            finally
            {
                // Runs even when an assertion fails, so the log switch, the port and the device
                // are not left to later tests.
                LoggerTarget.SetLoggerKkmServer(false);
                listener.Close();
                dm.Dispose();
            }
        }

        // Each line: the document's lines, {FD}, {FN} and {FP} standing for the last receipt's.
        [Theory]
        [InlineData(ServiceDocType.PawnDocNum, "ЗАКОНЧИЛАСЬ ЧЕКОВАЯ ЛЕНТА|Печатался документ №: {FD} ")]
        [InlineData(ServiceDocType.DataHeader, "Организация: ООО Ромашка|ИНН: 7701000000|Кассир: Иванов")]
        [InlineData(ServiceDocType.DataFooterOffline, "ОФЛАЙН-ЧЕК|ФН: {FN}|ФД: {FD}  ФП: {FP}")]
        public void ServiceDocumentTellsTheLastReceipt(ServiceDocType docType, string lines)
        {
            using (var dm = StartDevice())
            {
                var order = Sale();
                order.LegalName = "ООО Ромашка";
                order.Inn = "7701000000";
                var fd = dm.ProcessKKmOrder(order);
                var printed = Printed(() => dm.ServiceCheckPrinter.Print(docType, dm));

                // With FD 12, "Печатался документ №: {FD} " becomes "Печатался документ №: 12 "
                // with its trailing space kept, and each such piece must appear right after a "|"
                // in the printed text.
                foreach (var line in lines.Replace("{FD}", fd.FD.ToString()).Replace("{FN}", fd.FN).Replace("{FP}", fd.FP).Split('|'))
                    Assert.Contains("|" + line, printed);
            }
        }

        /// <summary>
        /// These imports bind to libc, so this test can run only where that library exists.
        /// </summary>
        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int close(int fd);

        [Fact]
        public void PrintLabelXmlPrintsLabelThroughNativeLibrary()
        {
            var path = Path.GetTempFileName();
            // Keeps a copy of descriptor 1 so that standard output can be put back after the
            // redirection.
            var saved = dup(1);
            using (var file = new FileStream(path, FileMode.Create))
            {
                // Points descriptor 1 at the temp file, so whatever the native code writes to
                // standard output lands in the file.
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
                try
                {
                    new DeviceManager().PrintLabelXml("<?xml version=\"1.0\"?><label><name>Молоко &amp; сыр</name><price>89.90</price></label>");
                }
                finally
                {
                    // Restores standard output and frees the copy even when printing throws.
                    dup2(saved, 1);
                    close(saved);
                }
            }
            // The &amp; entity comes out as a plain &, and each element prints as its own line
            // prefixed with [Этикетка].
            Assert.Equal("[Этикетка] Молоко & сыр\n[Этикетка] 89.90\n", File.ReadAllText(path));
            File.Delete(path);
        }
    }
}
