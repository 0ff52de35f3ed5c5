namespace KKMLib.Payment
{
    /// <summary>
    /// The Inpass card terminal.
    /// </summary>
    public class InpassPaymentDevice : TerminalPaymentDevice
    {
        public InpassPaymentDevice() : base("Инпас")
        {
        }
    }
}
