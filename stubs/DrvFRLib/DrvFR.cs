// Stand-in for the fiscal register's COM driver interface (DrvFR); interface only so
// ShtrihmKKMDriver compiles — the COM object cannot be created on this machine.
using System;

namespace DrvFRLib
{
    /// <summary>
    /// Only the members used here are declared; the real COM interface has many more.
    /// </summary>
    public interface DrvFR
    {
        int ComNumber { get; set; }
        bool Connected { get; }
        int ECRMode { get; }
        int FNCurrentDocument { get; }
        int FNSessionState { get; }
        int CheckType { get; set; }
        string CustomerEmail { get; set; }
        decimal TaxValue1 { get; set; }
        decimal TaxValue2 { get; set; }
        decimal TaxValue3 { get; set; }
        decimal TaxValue4 { get; set; }
        decimal TaxValue5 { get; set; }
        decimal TaxValue6 { get; set; }
        int TaxType { get; set; }
        string StringForPrinting { get; set; }
        decimal Price { get; set; }
        double Quantity { get; set; }
        bool Summ1Enabled { get; set; }
        bool TaxValueEnabled { get; set; }
        int PaymentTypeSign { get; set; }
        int Tax1 { get; set; }
        int PaymentItemSign { get; set; }
        int MeasureUnit { get; set; }
        decimal Summ1 { get; set; }
        decimal Summ2 { get; set; }
        decimal Summ3 { get; set; }
        decimal Summ4 { get; set; }
        decimal Summ5 { get; set; }
        decimal Summ6 { get; set; }
        decimal Summ7 { get; set; }
        decimal Summ8 { get; set; }
        decimal Summ9 { get; set; }
        decimal Summ10 { get; set; }
        decimal Summ11 { get; set; }
        decimal Summ12 { get; set; }
        decimal Summ13 { get; set; }
        decimal Summ14 { get; set; }
        decimal Summ15 { get; set; }
        decimal Summ16 { get; set; }
        int RoundingSumm { get; set; }
        int ResultCode { get; }
        string ResultCodeDescription { get; }
        int TableNumber { get; set; }
        int FieldNumber { get; set; }
        int RowNumber { get; set; }
        string ValueOfFieldString { get; set; }
        string TableName { get; }
        string BarCode { get; set; }
        int BarcodeType { get; set; }
        int BarcodeParameter1 { get; set; }
        int BarcodeParameter3 { get; set; }
        int BarcodeParameter5 { get; set; }
        TBarcodeAlignment BarcodeAlignment { get; set; }
        int ItemStatus { get; set; }
        int CheckItemMode { get; set; }
        int KMServerCheckingStatus { get; set; }
        string KKTRegistrationNumber { get; }
        string SerialNumber { get; }
        int DocumentNumber { get; }
        string FiscalSignAsString { get; }
        int ReceiptNumber { get; }
        int SessionNumber { get; }
        DateTime Date { get; }
        DateTime Time { get; }

        int Connect();
        int Disconnect();
        int GetShortECRStatus();
        int FNGetStatus();
        int CancelCheck();
        int FNCancelDocument();
        int FNSendCustomerEmail();
        int FNCloseCheckEx();
        int CutCheck();
        int FNOperation();
        int ContinuePrint();
        int GetFieldStruct();
        int ReadTable();
        int WriteTable();
        int GetTableStruct();
        int LoadAndPrint2DBarcode();
        int FNCheckItemBarcode2();
        int FNAcceptMakringCode();
        int PrintReportWithoutCleaning();
        int PrintReportWithCleaning();
        int FNGetFiscalizationResult();
        int GetLongSerialNumberAndLongRNM();
        int FNGetCurrentSessionParams();
        int PrintWideString();
        int PrintString();
        int CashOutcome();
        int CashIncome();
    }

    /// <summary>
    /// Only baCenter is declared; the real enumeration also has left and right alignment.
    /// </summary>
    public enum TBarcodeAlignment
    {
        baCenter
    }
}
