/*
 * Prints an order through the blank path into a CUPS PDF queue, renders the resulting page and
 * reads it back with OCR. It also checks that a blank template given as a URL is fetched over
 * HTTP. Both tests change AppSettings.GlobalParameters, and Dispose replaces them after each test
 * so the next test starts from a fresh ParametersObject.
 */
using KKMCommon.Messages;
using KKMLib.Logic;
using KKMLib.Printer;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static KKMLib.Tests.Shared;

namespace KKMLib.Tests
{
    // The receipt printer (KkmDriver 2): its blanks go to the CUPS PDF printer, whose files land in ~/PDF.
    [Collection("Device")]
    public class BlankTests : IDisposable
    {
        /// <summary>
        /// Template files placed beside the test binaries; the served template is read from here so
        /// the downloaded content can be compared exactly.
        /// </summary>
        private static readonly string Resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

        public void Dispose() => AppSettings.GlobalParameters = new ParametersObject();

        // The blank is drawn as a picture, so the PDF's page is read back by OCR.
        [Theory]
        [InlineData("xml-check.xml", 0, new[] { @"ИТОГО\s*120\.50" })]
        [InlineData("xml-kz.xml", 200, new[] { @"БАРЛЫҒЫ\s*120\.50", @"Алынды\s*200\.00", @"[ҚК]айтарым\s*79\.50" })]
        public void OrderIsPrintedAsBlankOnThePrinter(string template, decimal tendered, string[] totals)
        {
            AppSettings.GlobalParameters = new ParametersObject { KkmDriver = 2, PrinterName = "PDF", BlankTemplate = template };
            // The spool folder is created if it is missing. The listing taken before printing lets
            // the new PDF be found by set difference from files already there.
            string spool = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF")).FullName;
            var before = Directory.GetFiles(spool);
            using (var dm = new DeviceManager())
            {
                dm.Init();
                dm.SetAgent(new Agent());
                // Totals traced: 50 × 2 + 30.50 = 130.50, and the 10 discount leaves 120.50. With
                // 200 tendered the change is 79.50, which is what the Kazakh case's patterns
                // expect.
                dm.ProcessKKmOrder(new KkmPrint
                {
                    OrderNo = "B-1", CashierName = "Иванова", TotalAmount = 130.50m, DiscountAmount = 10, TenderedAmount = tendered,
                    Items = new[] { new OrderItem { Name = "Хлеб", Price = 50, Count = 2 }, new OrderItem { Name = "Чай", Price = 30.50m, Count = 1 } }
                });
            }

            // GetTempFileName creates an empty file, and its name doubles as the pdftoppm output
            // prefix, so both it and its .png are deleted afterwards.
            string pdf = null, page = Path.GetTempFileName();
            // The job has left the queue once cups-pdf has written the file.
            Assert.True(Poll(() => Run("lpstat", "-o PDF") == "" && (pdf = Directory.GetFiles(spool, "*.pdf").Except(before).FirstOrDefault()) != null, 30));
            // -singlefile renders only the first page and names the output <page>.png, with no
            // page-number suffix.
            Run("pdftoppm", $"-r 300 -gray -png -singlefile \"{pdf}\" {page}");
            string text = Run("tesseract", $"{page}.png - -l kaz+rus --psm 4");
            File.Delete(pdf);
            File.Delete(page);
            File.Delete(page + ".png");

            Assert.Contains("Хлеб", text);
            Assert.Contains("Чай", text);
            // Each total is a regex: \s* absorbs OCR spacing, and [ҚК] accepts the letter
            // whichever way OCR reads it.
            Assert.All(totals, t => Assert.Matches(t, text));
        }

        [Fact]
        public async Task TemplateUrlIsDownloadedIntoResources()
        {
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var content = File.ReadAllText(Path.Combine(Resources, "xml-dubai.xml"));
            // Answers exactly one request with the template text and yields the path that was
            // requested, so the test can check the URL the helper asked for.
            var served = Task.Run(() =>
            {
                var context = listener.GetContext();
                var bytes = Encoding.UTF8.GetBytes(content);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                return context.Request.Url.AbsolutePath;
            });
            AppSettings.GlobalParameters.BlankTemplate = $"http://127.0.0.1:{port}/blanks/xml-dubai.xml";
            var blank = TemplateHelper.GetBlankCheckType();
            // The listener is stopped only after GetBlankCheckType has returned; awaiting served
            // then surfaces any failure of that single request.
            listener.Stop();
            Assert.Equal("/blanks/xml-dubai.xml", await served);
            Assert.Equal(XmlTemplate.Dubai, blank.Template);
            Assert.Equal(content, blank.Content);
        }
    }
}
