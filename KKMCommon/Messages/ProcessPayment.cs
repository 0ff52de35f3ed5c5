namespace KKMCommon.Messages
{
    /// <summary>
    /// A card operation for the payment terminal.
    /// </summary>
    public class ProcessPaymentRequest
    {
        /// <summary>Operation type: Sale or SaleAndScan.</summary>
        public string Type { get; set; }
        /// <summary>Amount in kopecks.</summary>
        public decimal Amount { get; set; }
        /// <summary>Id of the operation in the caller's system; a unique one is made when it is empty.</summary>
        public string ExternalId { get; set; }
        /// <summary>Way of a refund: ReturnPayment or Reversal.</summary>
        public string Way { get; set; }
        /// <summary>Id of the bank operation a refund belongs to.</summary>
        public string ActionId { get; set; }
        /// <summary>Number of the device, 2 for the second one.</summary>
        public int NumDevice { get; set; } = 1;
        /// <summary>Request id the operation's state is looked up by.</summary>
        public string Info { get; set; }
    }

    /// <summary>
    /// The terminal's answer to a card operation.
    /// </summary>
    public class ProcessPaymentResponse
    {
        /// <summary>True when the operation was approved.</summary>
        public bool IsSuccess { get; set; }
        /// <summary>Amount the terminal processed, in kopecks.</summary>
        public decimal Amount { get; set; }
        /// <summary>The terminal's error text.</summary>
        public string ErrorMessage { get; set; }
        /// <summary>The slip.</summary>
        public string Check { get; set; }
        /// <summary>Hash of the card number.</summary>
        public string CardHash { get; set; }
        /// <summary>Reference number of the operation.</summary>
        public string RNN { get; set; }
        /// <summary>Request id of the operation.</summary>
        public string Info { get; set; }
        /// <summary>Id of the register the operation belongs to.</summary>
        public string KkmId { get; set; }
    }
}
