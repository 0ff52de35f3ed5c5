namespace KKMCommon.Messages
{
    /// <summary>
    /// Reprint of a receipt by its fiscal document number.
    /// </summary>
    public class PrintCheckByFD
    {
        /// <summary>Fiscal document number.</summary>
        public int FD { get; set; }
    }
}
