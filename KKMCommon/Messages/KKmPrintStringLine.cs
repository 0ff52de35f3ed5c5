namespace KKMCommon.Messages
{
    /// <summary>
    /// Alignment of a printed line.
    /// </summary>
    public enum KKmPrintStringAlign
    {
        Left,
        Center,
        Right
    }

    /// <summary>
    /// One line of a text message with its alignment and style.
    /// </summary>
    public class KKmPrintStringLine
    {
        /// <summary>Line text.</summary>
        public string Text { get; set; }
        /// <summary>Alignment.</summary>
        public KKmPrintStringAlign Align { get; set; }
        /// <summary>Bold text.</summary>
        public bool Bold { get; set; }
        /// <summary>Large text.</summary>
        public bool IsLarge { get; set; }
    }
}
