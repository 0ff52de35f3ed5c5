using KKMLib.Models;
using KKMLib.Printer;
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace KKMLib.Tests
{
    [Collection("Device")]
    public class BlankTests : IDisposable
    {
        private static readonly string Resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

        public void Dispose() => AppSettings.GlobalParameters.BlankTemplate = "xml-check.xml";

        private static TemplateValues Values(decimal discount, decimal tendered) => new PrintOrderBlank
        {
            OrderNo = "KZ-1", Currency = " ₸", DiscountAmount = discount, TenderedAmount = tendered,
            Products = new[] { new ProductInfo { Name = "Бауырсақ", Price = 50, Count = 2 }, new ProductInfo { Name = "Шай", Price = 30.5m, Count = 1 } }
        }.GetTemplateValues(false, false, false, true);

        [Theory]
        [InlineData("xml-check.xml", XmlTemplate.Undefined)]
        [InlineData("xml-dubai.xml", XmlTemplate.Dubai)]
        [InlineData("xml-kz.xml", XmlTemplate.Kazakhstan)]
        [InlineData("other.xml", XmlTemplate.Undefined)]
        public void SettingNamesTheTemplate(string setting, XmlTemplate expected)
        {
            AppSettings.GlobalParameters.BlankTemplate = setting;
            var blank = TemplateHelper.GetBlankCheckType();
            Assert.Equal(expected, blank.Template);
            Assert.Equal(setting == "other.xml" ? null : File.ReadAllText(Path.Combine(Resources, setting)), blank.Content);
        }

        [Fact]
        public async Task TemplateUrlIsDownloadedIntoResources()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var content = File.ReadAllText(Path.Combine(Resources, "xml-dubai.xml"));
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
            listener.Stop();
            Assert.Equal("/blanks/xml-dubai.xml", await served);
            Assert.Equal(XmlTemplate.Dubai, blank.Template);
            Assert.Equal(content, blank.Content);
        }

        [Theory]
        [InlineData(0, null, null)]
        [InlineData(200, "200.00 ₸", "79.50 ₸")]
        public void ValuesTotalAfterDiscountWithTenderedAndChange(int tendered, string tenderedText, string change)
        {
            var values = Values(10, tendered);
            Assert.Equal(("2 x 50.00", "100.00"), (values.Products[0].Quantity, values.Products[0].Sum));
            Assert.Equal("10.00 ₸", values.Discount);
            Assert.Equal("120.50 ₸", values.Total);
            Assert.Equal(tenderedText, values.Tendered);
            Assert.Equal(change, values.Change);
        }

        [Fact]
        public void TemplateIsParsedAndFilled()
        {
            var items = BlankConfig.GetFromString(File.ReadAllText(Path.Combine(Resources, "xml-kz.xml")));
            Assert.Contains(items, x => x.Type == "Total" && x.Text == "БАРЛЫҒЫ" && x.Bold && x.Size == 12);
            Assert.Contains(items, x => x.Type == "Barcode" && x.Align == KKMCommon.Messages.KKmPrintStringAlign.Center);

            var lines = TemplateHelper.FillTemplate(Values(0, 0), XmlTemplate.Kazakhstan).Split('\n');
            Assert.Equal("Тапсырыс № KZ-1", lines[0]);
            Assert.Equal(new[] { "Бауырсақ", "2 x 50.00 100.00", "Шай", "1 x 30.50 30.50" }, new ArraySegment<string>(lines, 3, 4));
            Assert.Equal("БАРЛЫҒЫ 130.50 ₸", lines[8]);
            Assert.Equal(9, lines.Length);
        }

        [Fact]
        public void PageIsLaidOutWithoutPrinter()
        {
            var items = BlankConfig.GetFromString(TemplateHelper.GetXmlCheck());
            using (var page = BlankPrinter.DrawPage(Values(0, 0), items, new Size(300, 400)))
            {
                // The first line is the order number: its label on the left, its value on the right;
                // the short blank leaves the page's foot empty.
                Assert.True(Inked(page, 0, page.Width / 4, 0, 40));
                Assert.True(Inked(page, page.Width * 3 / 4, page.Width, 0, 40));
                Assert.False(Inked(page, 0, page.Width, page.Height - 100, page.Height));
            }
        }

        private static bool Inked(Bitmap page, int left, int right, int top, int bottom)
        {
            for (var x = left; x < right; x++)
                for (var y = top; y < bottom; y++)
                    if (page.GetPixel(x, y).GetBrightness() < 0.5) return true;
            return false;
        }
    }
}
