using KKMCommon.Messages;
using KKMCommon.Models;
using NLog;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace KKMLib.Printer
{
    /// <summary>
    /// Prints a blank on an ordinary printer: the template's lines with the values, on one page.
    /// </summary>
    public class BlankPrinter
    {
        private const int Dpi = 200;

        /// <summary>
        /// Prints the blank on the printer named (empty: the default one), with the order number as
        /// the document's name.
        /// </summary>
        public void Print(TemplateValues values, List<BlankConfigItem> configList, string printerName, string orderNo)
        {
            using (var document = new PrintDocument())
            {
                if (!string.IsNullOrEmpty(printerName))
                {
                    document.PrinterSettings.PrinterName = printerName;
                }
                document.DocumentName = orderNo ?? "";
                // The page is drawn as a picture first: Mono's printer graphics misplace text.
                document.PrintPage += (s, e) =>
                {
                    using (var page = DrawPage(values, configList, e.MarginBounds.Size))
                    {
                        e.Graphics.DrawImage(page, e.MarginBounds);
                    }
                };
                LoggerModel.Create(LogLevel.Info, $"Печать бланка заказа {orderNo} на принтере {document.PrinterSettings.PrinterName}", "");
                document.Print();
            }
        }

        /// <summary>
        /// Draws the page (its size in hundredths of an inch): the lines top down, a label on the
        /// left with its value on the right, any other line aligned as its item says.
        /// </summary>
        internal static Bitmap DrawPage(TemplateValues values, List<BlankConfigItem> configList, Size size)
        {
            var page = new Bitmap(size.Width * Dpi / 100, size.Height * Dpi / 100);
            page.SetResolution(Dpi, Dpi);
            using (var graphics = Graphics.FromImage(page))
            {
                graphics.Clear(Color.White);
                float y = 0;
                foreach (var line in TemplateHelper.GetLines(values, configList))
                {
                    using (var font = new Font("Arial", line.Item.Size * Dpi / 72, line.Item.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
                    {
                        var rect = new RectangleF(0, y, page.Width, page.Height - y);
                        var align = line.Right != null ? StringAlignment.Near
                            : line.Item.Align == KKmPrintStringAlign.Center ? StringAlignment.Center
                            : line.Item.Align == KKmPrintStringAlign.Right ? StringAlignment.Far : StringAlignment.Near;
                        graphics.DrawString(line.Text, font, Brushes.Black, rect, new StringFormat { Alignment = align });
                        var height = graphics.MeasureString(line.Text == "" ? " " : line.Text, font, page.Width).Height;
                        if (line.Right != null)
                        {
                            graphics.DrawString(line.Right, font, Brushes.Black, rect, new StringFormat { Alignment = StringAlignment.Far });
                            height = System.Math.Max(height, graphics.MeasureString(line.Right, font, page.Width).Height);
                        }
                        y += height;
                    }
                }
            }
            return page;
        }
    }
}
