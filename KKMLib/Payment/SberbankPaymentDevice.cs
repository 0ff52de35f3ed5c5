namespace KKMLib.Payment
{
    /// <summary>
    /// The Sberbank card terminal.
    /// </summary>
    public class SberbankPaymentDevice : TerminalPaymentDevice
    {
        public SberbankPaymentDevice() : base("Сбербанк")
        {
        }
    }
}
