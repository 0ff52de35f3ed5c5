using Newtonsoft.Json;
using System.Collections.Generic;

namespace KKMCommon.Messages
{
    /// <summary>
    /// An order sent to the register: its items, amounts, payment split and print options. The
    /// flags pick how it is printed (fiscal receipt, return, pre-check, text message, test print).
    /// </summary>
    public class KkmPrint
    {
        /// <summary>Order id in the caller's system.</summary>
        public string OrderId { get; set; }
        /// <summary>Order number printed on the receipt.</summary>
        public string OrderNo { get; set; }
        /// <summary>Unique id of the operation, so a repeated request is recognised.</summary>
        public string UniqCode { get; set; }
        /// <summary>Items of the order.</summary>
        public OrderItem[] Items { get; set; } = new OrderItem[0];
        /// <summary>Sum of the items before the discount.</summary>
        public decimal TotalAmount { get; set; }
        /// <summary>Discount on the whole order, in rubles.</summary>
        public decimal DiscountAmount { get; set; }
        /// <summary>Part of the order paid by card.</summary>
        public decimal CashlessAmount { get; set; }
        /// <summary>Part of the order paid earlier (prepayment).</summary>
        public decimal PrepaymentAmount { get; set; }
        /// <summary>Cash handed over by the customer.</summary>
        public decimal TenderedAmount { get; set; }
        /// <summary>True when part of the order is paid in cash; opens the drawer.</summary>
        public bool HasCash { get; set; }
        /// <summary>True for a fiscal receipt, false for a text one.</summary>
        public bool IsFiscal { get; set; }
        /// <summary>True for a return of a sale.</summary>
        public bool IsReturn { get; set; }
        /// <summary>True for a pre-check (bill before payment).</summary>
        public bool IsPrecheck { get; set; }
        /// <summary>True when only Lines are printed as a text message.</summary>
        public bool IsTextMessage { get; set; }
        /// <summary>True for an order eaten in the hall; the order number is printed large.</summary>
        public bool IsZal { get; set; }
        /// <summary>True when the whole order was paid in advance.</summary>
        public bool IsFullPrepayment { get; set; }
        /// <summary>True forces an electronic receipt; false or null: electronic only when Email is given.</summary>
        public bool? IsElectronicCheck { get; set; }
        /// <summary>Customer e-mail or phone for the electronic receipt.</summary>
        public string Email { get; set; }
        /// <summary>Cashier's name.</summary>
        public string CashierName { get; set; }
        /// <summary>Courier's name, printed when given.</summary>
        public string CourierName { get; set; }
        /// <summary>Seller's legal name.</summary>
        public string LegalName { get; set; }
        /// <summary>Seller's INN.</summary>
        public string Inn { get; set; }
        /// <summary>Address of the point of sale.</summary>
        public string Address { get; set; }
        /// <summary>Serial number of the register, printed on a text receipt.</summary>
        public string PrinterNo { get; set; }
        /// <summary>Receipt number for a text receipt.</summary>
        public int? CheckNo { get; set; }
        /// <summary>Fiscal data of an already printed receipt, for a text copy.</summary>
        public CheckFiscalData FD { get; set; }
        /// <summary>Card terminal slip printed inside the receipt.</summary>
        public string CashlessPaymentCheck { get; set; }
        /// <summary>Text printed as is on the register instead of an order.</summary>
        public string TestPrint { get; set; }
        /// <summary>Additional text printed on a blank.</summary>
        public string AdditionalPrint { get; set; }
        /// <summary>Lines of a text message.</summary>
        public List<KKmPrintStringLine> Lines { get; set; } = new List<KKmPrintStringLine>();
        /// <summary>QR code printed at the end of the receipt, with its caption.</summary>
        public KkmPrintQR QR { get; set; } = new KkmPrintQR();
        /// <summary>Items of a text receipt grouped by payment name.</summary>
        public Dictionary<string, OrderItem[]> PaymentIntent { get; set; }
        /// <summary>Bonus points on the customer's card.</summary>
        public decimal BonusPoints { get; set; }
        /// <summary>Bonus program (status) name.</summary>
        public string BonusProgram { get; set; }
        /// <summary>Bonus message printed under the totals.</summary>
        public string BonusMessage { get; set; }
        /// <summary>Prints only the bonus balance.</summary>
        public bool BonusInfoShort { get; set; }
        /// <summary>EGAIS UTM cheque document sent after the receipt is printed.</summary>
        public KkmPrintUtm utm { get; set; }

        /// <summary>
        /// Returns a deep copy: changing the copy's items leaves this order as it was.
        /// </summary>
        public KkmPrint Clone()
        {
            return JsonConvert.DeserializeObject<KkmPrint>(JsonConvert.SerializeObject(this));
        }
    }

    /// <summary>
    /// One item of an order.
    /// </summary>
    public class OrderItem
    {
        /// <summary>Item name.</summary>
        public string Name { get; set; }
        /// <summary>Quantity; fractional for weighed goods.</summary>
        public decimal Count { get; set; }
        /// <summary>Price of one unit.</summary>
        public decimal Price { get; set; }
        /// <summary>VAT percent (0, 5, 7, 10, 20); null: without VAT.</summary>
        public int? Nds { get; set; }
        /// <summary>True for excisable goods.</summary>
        public bool IsExcisable { get; set; }
        /// <summary>Marking code scanned from the item, when it has one.</summary>
        public string MarkingCode { get; set; }
    }

    /// <summary>
    /// QR code data and the caption printed above it.
    /// </summary>
    public class KkmPrintQR
    {
        /// <summary>Caption text.</summary>
        public string Text { get; set; }
        /// <summary>Data encoded in the QR code.</summary>
        public string Data { get; set; }
    }

    /// <summary>
    /// EGAIS UTM cheque document of an order.
    /// </summary>
    public class KkmPrintUtm
    {
        /// <summary>The cheque document (XML).</summary>
        public string document { get; set; }
    }
}
