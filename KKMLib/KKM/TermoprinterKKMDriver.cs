/*
 * Implements IKKMDriver without talking to any device. Connection always succeeds, no check is
 * ever reported open, and most commands return without doing anything. Queries return fixed
 * values: zero for the session number and the line width, the amount unchanged from
 * ValidateCheckSum, and fiscal data made of -1 numbers, empty strings and the current time.
 * RepeatCheckByNumber throws NotImplementedException.
 */
using KKMCommon.Messages;
using System;

namespace KKMLib.KKM
{
    class TermoprinterKKMDriver : IKKMDriver
    {
        public TermoprinterKKMDriver()
        { }

        /// <summary>
        /// Always true, so callers go on as if connected without opening anything.
        /// </summary>
        public bool TryConnect()
        {
            return true;
        }

        public bool IsConnected()
        {
            return true;
        }

        public void Close()
        {
        }

        /// <summary>
        /// Always false, so callers never find a pending receipt to cancel.
        /// </summary>
        public bool IsCheckOpen()
        {
            return false;
        }

        public void CancelCheck()
        {
        }

        public void OpenCheck(CheckType checkType, string email, bool IsElectronicCheck)
        {
        }

        public void CloseCheck()
        {
        }

        public void SetCachierName(string cashierName)
        {
        }

        /// <summary>
        /// The amount is returned as given, with no adjustment.
        /// </summary>
        public decimal ValidateCheckSum(decimal amountCalc)
        {
            return amountCalc;
        }

        public void PrintQrCode(string data)
        {
        }

        public void LoadClicheImage(string clicheFullPath)
        {
        }

        public void ClearMarkingCodesForTablesFN()
        {
        }

        public void RegiesterCheckItem(KKMCommon.Messages.KkmInfo kkmInfo, string name, decimal price, decimal count, int? nds, bool excisable, bool isFullPrepayment = false)
        {
        }

        public void WriteCheckTotals(decimal cash, decimal cashless, decimal prepaymentAmount)
        {
        }

        public void SetRoundSum(decimal totalAmount)
        {
        }

        public void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo)
        {
        }

        public void CutCheck()
        {
        }

        public int GetSessionNumber()
        {
            return 0;
        }

        public void PrintReport(bool closeShift, bool isElectronically)
        {
        }

        public bool RepeatCheckByNumber(int fd)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The numeric fields are -1 and the strings empty, so the result cannot be mistaken for a
        /// real fiscal document. Only the time is real, taken from the local clock when called.
        /// </summary>
        public CheckFiscalData CollectFiscalData()
        {
            return new CheckFiscalData
            {
                RnKkm = "",
                FN = "",
                FD = -1,
                FP = "",
                ZN = "",
                CheckNo = -1,
                SessionNo = -1,
                Amount = -1,
                DateTime = DateTime.Now
            };
        }

        public void OpenDrawer()
        {
        }

        public void OpenNonFiscal()
        {
        }

        public void CloseNonFiscal()
        {
        }

        /// <summary>
        /// Zero width makes KKMTextPrinter ask again on each layout call. With this width FillChar
        /// prints an empty line.
        /// </summary>
        public int GetCharLineLength()
        {
            return 0;
        }

        public void PrintString(string caption, KKMCommon.Messages.KKmPrintStringAlign align, bool bold, bool isLarge = false)
        {
        }

        public void PrintCheckCorrection(decimal amount, DateTime checkDate, string cashierName, bool isCash)
        { }
        //Служебное изъятие: Команда AZO-AII - Для возможности проведения чеков коррекции
        public void cashOutcome(decimal paymentAmount)
        {
        }
        //Служебное внесение: Команда AZI-AIJ - Для возможности проведения чеков коррекции
        public void cashIncome(decimal paymentAmount)
        {
        }

        public KkmInfo DeviceInfo()
        {
            // A version of 0 makes the FfdVersion check in item registration false, as it does in
            // other drivers.
            return new KkmInfo
            {
                FirmwareVersion = "",
                ConfigurationVersion = "",
                FfdVersion = 0,
                AtolVersion = ""
            };
        }
    }
}
