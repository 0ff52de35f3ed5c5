// Stand-in for the fiscal register's driver (a device that cannot be had here), written from the
// calls AtolKKMDriver makes; it prints to standard output. Commands return 0, or -1 on error
// (then errorCode/errorDescription tell why).
using System;

namespace Atol.Drivers10.Fptr
{
    public interface IFptr
    {
        void setParam(int paramId, int value);
        void setParam(int paramId, uint value);
        void setParam(int paramId, bool value);
        void setParam(int paramId, string value);
        void setParam(int paramId, double value);
        void setParam(int paramId, float value);
        void setParam(int paramId, byte[] value);
        uint getParamInt(int paramId);
        bool getParamBool(int paramId);
        string getParamString(int paramId);
        double getParamDouble(int paramId);
        DateTime getParamDateTime(int paramId);
        byte[] getParamByteArray(int paramId);

        void setSingleSetting(string key, string value);
        int applySingleSettings();
        int open();
        int close();
        int destroy();
        bool isOpened();
        int errorCode();
        string errorDescription();
        string version();

        int queryData();
        int fnQueryData();
        int openReceipt();
        int closeReceipt();
        int cancelReceipt();
        int checkDocumentClosed();
        int registration();
        int payment();
        int receiptTotal();
        int receiptTax();
        int report();
        int printText();
        int printBarcode();
        int beginNonfiscalDocument();
        int endNonfiscalDocument();
        int cut();
        int openDrawer();
        int operatorLogin();
        int cashIncome();
        int cashOutcome();
        int clearPictures();
        int uploadPictureMemory();
        int writeDeviceSetting();
        int utilFormTlv();
        int readNextRecord();

        int beginMarkingCodeValidation();
        int getMarkingCodeValidationStatus();
        int acceptMarkingCode();
        int cancelMarkingCodeValidation();
        int clearMarkingCodeValidationResult();
    }
}
