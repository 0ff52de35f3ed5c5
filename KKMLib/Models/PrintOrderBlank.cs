using KKMCommon;
using KKMLib.Printer;
using System;
using System.Globalization;
using System.Linq;

namespace KKMLib.Models
{
    /// <summary>
    /// An order printed as a blank on a plain receipt printer.
    /// </summary>
    public class PrintOrderBlank
    {
        /// <summary>Printer the order is meant for; empty: the one in the settings.</summary>
        public string PrinterName { get; set; }
        /// <summary>Order number.</summary>
        public string OrderNo { get; set; }
        /// <summary>Cashier's name.</summary>
        public string OperatorName { get; set; }
        /// <summary>Currency written after the amounts.</summary>
        public string Currency { get; set; }
        /// <summary>Extra text printed on the blank.</summary>
        public string AdditionalPrint { get; set; }
        /// <summary>Shop address.</summary>
        public string Address { get; set; }
        /// <summary>Header line (set for a return).</summary>
        public string header { get; set; }
        /// <summary>Footer: the card terminal's slip.</summary>
        public string footer { get; set; }
        /// <summary>Barcode data, printed as text.</summary>
        public string Barcode { get; set; }
        /// <summary>Multi-line text under the barcode.</summary>
        public string FooterMultiLineText { get; set; }
        /// <summary>Discount on the whole order.</summary>
        public decimal DiscountAmount { get; set; }
        /// <summary>Cash handed over by the customer; 0 when not given.</summary>
        public decimal TenderedAmount { get; set; }
        /// <summary>The order's products.</summary>
        public ProductInfo[] Products { get; set; } = new ProductInfo[0];
        /// <summary>Time of the order.</summary>
        public DateTime ApplyTime { get; set; }

        /// <summary>
        /// The texts the blank prints: each product's count × price and sum, the total after the
        /// discount in the blank's currency, tendered and change when cash was tendered. The flags
        /// name the kind of blank the caller prints; the layout comes from the template, so the
        /// values are the same for each.
        /// </summary>
        public TemplateValues GetTemplateValues(bool forTemplateDisign, bool forDubaiThermalBlank, bool forDubaiThermalBlank80, bool forKzThermalBlank)
        {
            var products = Products ?? new ProductInfo[0];
            var total = Helpers.RoundMoney(products.Sum(x => Helpers.RoundMoney(x.Price * x.Count)) - DiscountAmount);
            return new TemplateValues
            {
                Header = header,
                OrderNo = OrderNo,
                OperatorName = OperatorName,
                Time = ApplyTime.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                Products = products.Select(x => new ProductLine
                {
                    Name = x.Name,
                    Quantity = $"{x.Count.ToString("0.###", CultureInfo.InvariantCulture)} x {Amount(x.Price)}",
                    Sum = Amount(Helpers.RoundMoney(x.Price * x.Count))
                }).ToList(),
                Discount = DiscountAmount > 0 ? Money(DiscountAmount) : null,
                Total = Money(total),
                Tendered = TenderedAmount > 0 ? Money(TenderedAmount) : null,
                Change = TenderedAmount > 0 ? Money(TenderedAmount - total) : null,
                Address = Address,
                Footer = footer,
                Barcode = Barcode,
                FooterMultiLineText = FooterMultiLineText,
                AdditionalPrint = AdditionalPrint
            };
        }

        private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        private string Money(decimal value) => $"{Amount(value)} {Currency?.Trim()}".TrimEnd();
    }
}
