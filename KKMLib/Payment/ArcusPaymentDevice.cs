namespace KKMLib.Payment
{
    /// <summary>
    /// The Arcus card terminal.
    /// </summary>
    public class ArcusPaymentDevice : TerminalPaymentDevice
    {
        public ArcusPaymentDevice() : base("Аркус")
        {
        }
    }
}
