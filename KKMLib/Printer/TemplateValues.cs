using System.Collections.Generic;

namespace KKMLib.Printer
{
    /// <summary>
    /// The texts a blank prints. A template item names one of these properties by its type; an
    /// empty value prints no line.
    /// </summary>
    public class TemplateValues
    {
        /// <summary>Header (e.g. the return header).</summary>
        public string Header { get; set; }
        /// <summary>Order number.</summary>
        public string OrderNo { get; set; }
        /// <summary>Cashier's name.</summary>
        public string OperatorName { get; set; }
        /// <summary>Time of the order.</summary>
        public string Time { get; set; }
        /// <summary>The product lines.</summary>
        public List<ProductLine> Products { get; set; } = new List<ProductLine>();
        /// <summary>Discount with currency; empty when there is none.</summary>
        public string Discount { get; set; }
        /// <summary>Total after the discount, with currency.</summary>
        public string Total { get; set; }
        /// <summary>Cash tendered, with currency; empty when not given.</summary>
        public string Tendered { get; set; }
        /// <summary>Change, with currency; empty when no cash was tendered.</summary>
        public string Change { get; set; }
        /// <summary>Shop address.</summary>
        public string Address { get; set; }
        /// <summary>Footer: the card terminal's slip.</summary>
        public string Footer { get; set; }
        /// <summary>Barcode data, printed as text.</summary>
        public string Barcode { get; set; }
        /// <summary>Multi-line text under the barcode.</summary>
        public string FooterMultiLineText { get; set; }
        /// <summary>Extra text.</summary>
        public string AdditionalPrint { get; set; }
    }

    /// <summary>
    /// One product on a blank: its name, "count x price" and sum.
    /// </summary>
    public class ProductLine
    {
        /// <summary>Product name.</summary>
        public string Name { get; set; }
        /// <summary>Count and price, e.g. "2 x 50.00".</summary>
        public string Quantity { get; set; }
        /// <summary>Sum of the line.</summary>
        public string Sum { get; set; }
    }
}
