using System;

namespace KKMCommon.Messages
{
    /// <summary>
    /// Fiscal attributes of a printed receipt.
    /// </summary>
    public class CheckFiscalData
    {
        /// <summary>Registration number of the register.</summary>
        public string RnKkm { get; set; }
        /// <summary>Serial number of the register.</summary>
        public string ZN { get; set; }
        /// <summary>Serial number of the fiscal storage.</summary>
        public string FN { get; set; }
        /// <summary>Fiscal document number.</summary>
        public int FD { get; set; }
        /// <summary>Fiscal sign.</summary>
        public string FP { get; set; }
        /// <summary>Receipt number in the shift.</summary>
        public int CheckNo { get; set; }
        /// <summary>Shift number.</summary>
        public int SessionNo { get; set; }
        /// <summary>Amount paid.</summary>
        public decimal Amount { get; set; }
        /// <summary>Date and time of the document.</summary>
        public DateTime DateTime { get; set; }
    }
}
