/*
 * Enumerates three payment device kinds; Sberbank, the first, is the default value.
 */
namespace KKMLib.Logic
{
    public enum PaymentDeviceType
    {
        Sberbank,
        Arcus,
        Inpass
    }
}
