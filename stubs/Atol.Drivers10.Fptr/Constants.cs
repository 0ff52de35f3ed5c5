// Stand-in for the fiscal register's driver (a device that cannot be had here), written from the
// calls AtolKKMDriver makes; it prints to standard output. These are the constant values it uses.
namespace Atol.Drivers10.Fptr
{
    /// <summary>
    /// Unlike the library's Constants class, which declares hundreds of identifiers, only those
    /// this stub reads or writes exist here, so code that names any other constant will not compile
    /// against it.
    /// </summary>
    public static class Constants
    {
        public const int LIBFPTR_PARAM_TEXT = 65536;
        public const int LIBFPTR_PARAM_ALIGNMENT = 65538;
        public const int LIBFPTR_PARAM_RECEIPT_TYPE = 65545;
        public const int LIBFPTR_PARAM_REPORT_TYPE = 65546;
        public const int LIBFPTR_PARAM_SERIAL_NUMBER = 65559;
        public const int LIBFPTR_PARAM_PAYMENT_TYPE = 65564;
        public const int LIBFPTR_PARAM_PAYMENT_SUM = 65565;
        public const int LIBFPTR_PARAM_TAX_TYPE = 65569;
        public const int LIBFPTR_PARAM_TAX_SUM = 65570;
        public const int LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY = 65572;
        public const int LIBFPTR_PARAM_SCALE = 65574;
        public const int LIBFPTR_PARAM_BARCODE = 65576;
        public const int LIBFPTR_PARAM_BARCODE_TYPE = 65577;
        public const int LIBFPTR_PARAM_PICTURE_NUMBER = 65586;
        public const int LIBFPTR_PARAM_DATA_TYPE = 65587;
        public const int LIBFPTR_PARAM_DATE_TIME = 65590;
        public const int LIBFPTR_PARAM_RECEIPT_NUMBER = 65597;
        public const int LIBFPTR_PARAM_DOCUMENT_NUMBER = 65598;
        public const int LIBFPTR_PARAM_SHIFT_NUMBER = 65599;
        public const int LIBFPTR_PARAM_RECEIPT_SUM = 65600;
        public const int LIBFPTR_PARAM_SUM = 65613;
        public const int LIBFPTR_PARAM_FN_DATA_TYPE = 65622;
        public const int LIBFPTR_PARAM_FISCAL_SIGN = 65626;
        public const int LIBFPTR_PARAM_COMMODITY_NAME = 65631;
        public const int LIBFPTR_PARAM_PRICE = 65632;
        public const int LIBFPTR_PARAM_QUANTITY = 65633;
        public const int LIBFPTR_PARAM_DOCUMENT_CLOSED = 65644;
        public const int LIBFPTR_PARAM_REPORT_ELECTRONICALLY = 65749;

        public const int LIBFPTR_DT_STATUS = 0;
        public const int LIBFPTR_DT_RECEIPT_STATE = 15;
        public const int LIBFPTR_DT_SERIAL_NUMBER = 16;
        public const int LIBFPTR_ALIGNMENT_CENTER = 1;
        public const int LIBFPTR_BT_QR = 11;
        public const int LIBFPTR_PT_CASH = 0;
        public const int LIBFPTR_PT_ELECTRONICALLY = 1;
        public const int LIBFPTR_PT_PREPAID = 2;
    }
}
