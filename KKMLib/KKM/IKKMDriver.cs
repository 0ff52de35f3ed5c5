using System;

using KKMCommon;
using KKMCommon.Messages;

namespace KKMLib.KKM
{
    public enum KKMDriverType
    {
        Atol,
        ShtrihM,
        Termoprinter
    }

    /// <summary>
    /// Представляет собой интерфейс драйвера ККМ.
    /// </summary>
    public interface IKKMDriver
    {
        /// <summary>
        /// Подключается к ККМ.
        /// </summary>
        bool TryConnect();

        /// <summary>
        /// Проверяет подключение.
        /// </summary>
        bool IsConnected();

        /// <summary>
        /// Закрывает драйвер устройства.
        /// </summary>
        void Close();

        /// <summary>
        /// Проверяет, открыт ли чек.
        /// </summary>
        bool IsCheckOpen();

        /// <summary>
        /// Аннулирует чек.
        /// </summary>
        void CancelCheck();

        /// <summary>
        /// Открывает чек выбранного типа.
        /// </summary>
        /// <param name="email">Emai для фискального чека.</param>
        /// <param name="IsElectronicCheck">Электронный чек.</param>
        void OpenCheck(CheckType checkType, string email, bool IsElectronicCheck);
        /// <summary>
        /// Must follow OpenCheck; items and totals are registered between the two calls.
        /// </summary>
        void CloseCheck();
        void SetCachierName(string cashierName);


        /// <summary>
        /// Takes the amount computed by the caller and returns the amount the device will use,
        /// which may differ after device-side rounding.
        /// </summary>
        decimal ValidateCheckSum(decimal amountCalc);

        void PrintQrCode(string data);
        void LoadClicheImage(string clicheFullPath);
        /// <summary>
        /// Clears stored marking codes in the fiscal storage tables before a new set is written.
        /// </summary>
        void ClearMarkingCodesForTablesFN();

        /// <summary>
        /// Рагистрирует позицию в чеке.
        /// </summary>
        void RegiesterCheckItem(KkmInfo kkmInfo, string name, decimal price, decimal count, int? nds, bool excisable, bool isFullPrepayment);

        /// <summary>
        /// Печатает итоги.
        /// </summary>
        void WriteCheckTotals(decimal cash, decimal cashless, decimal prepaymentAmount);

        /// <summary>
        /// Passes the full receipt total so the driver can apply its own rounding before totals are
        /// written.
        /// </summary>
        void SetRoundSum(decimal totalAmount);

        /// <summary>
        /// Marking codes belong to a receipt item and need the device info to pick the format.
        /// </summary>
        void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo);

        /// <summary>
        /// Отрезает чек.
        /// </summary>
        void CutCheck();

        int GetSessionNumber();

        /// <summary>
        /// Печатает отчёт.
        /// </summary>
        void PrintReport(bool closeShift, bool isElectronically);
        /// <summary>
        /// The argument is a fiscal document number; the result reports whether the reprint
        /// happened.
        /// </summary>
        bool RepeatCheckByNumber(int fd);
        /// <summary>
        /// Read after closing a receipt to get its fiscal attributes.
        /// </summary>
        CheckFiscalData CollectFiscalData();

        /// <summary>
        /// Открывает денежный ящик.
        /// </summary>
        void OpenDrawer();

        /// <summary>
        /// Открывает нефискальный чек.
        /// </summary>
        void OpenNonFiscal();

        /// <summary>
        /// Закрывает нефискальный чек.
        /// </summary>
        void CloseNonFiscal();

        /// <summary>
        /// Line width in characters; text layout on the receipt depends on it.
        /// </summary>
        int GetCharLineLength();
        void PrintString(string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false);

        /// <summary>
        /// Registers a correction receipt for an earlier date; isCash picks cash or cashless
        /// settlement.
        /// </summary>
        void PrintCheckCorrection(decimal amount, DateTime checkDate, string cashierName, bool isCash);
        KkmInfo DeviceInfo();
        /// <summary>
        /// The amount of cash taken out of the drawer.
        /// </summary>
        void cashOutcome(decimal paymentAmount);
        void cashIncome(decimal paymentAmount);
    }

    public enum CheckType
    {
        Income,
        Return
    }

    /// <summary>
    /// Values are fixed numbers from 1 to 7 and must not be renumbered.
    /// </summary>
    public enum PaymentMethod
    {
        FullPrepayment = 1,
        Prepayment = 2,
        Advance = 3,
        FullPayment = 4,
        PartialPayment = 5,
        Credit = 6,
        CreditPayment = 7
    }
}
