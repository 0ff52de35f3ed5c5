/*
 * Keeps the amount, return flag, payment and send statuses, last response and info text for one
 * payment, and takes one private lock for every read and write so threads can share an instance.
 * Callers read single values through the getters, or take a matching snapshot of all of them from
 * GetCloneData. Writers replace everything with Update, or change one status with
 * UpdatePaymentStatus or UpdateSendStatus.
 */
using KKMCommon.Messages;

namespace KKMLib.Models
{
    public class PaymentProccesingObject
    {
        private decimal Amount { get; set; }
        private bool IsReturn { get; set; }
        private EnumStatus PaymentStatus { get; set; }
        private EnumStatus SendStatus { get; set; }
        private ProcessPaymentResponse LastResponse { get; set; }
        private string Info { get; set; }

        /// <summary>
        /// Each instance has its own lock, and every getter and setter takes it, so a reader never
        /// sees an Update that is only partly applied.
        /// </summary>
        private readonly object Lock = new object();

        /// <summary>
        /// With no arguments this builds a zero, non-return payment with both statuses Nothing, no
        /// response and empty info. GetCloneData builds its copy through this constructor.
        /// </summary>
        public PaymentProccesingObject(
            decimal a_amount = 0m,
            bool a_isReturn = false,
            EnumStatus a_sendStatus = EnumStatus.Nothing,
            EnumStatus a_paymentStatus = EnumStatus.Nothing,
            ProcessPaymentResponse response = null,
            string info = "")
        {
            Amount = a_amount;
            IsReturn = a_isReturn;
            SendStatus = a_sendStatus;
            PaymentStatus = a_paymentStatus;
            LastResponse = response;
            Info = info;
        }

        public string GetInfo()
        {
            lock (Lock)
            {
                return Info;
            }
        }

        public ProcessPaymentResponse GetLastResponse()
        {
            lock (Lock)
            {
                return LastResponse;
            }
        }

        public decimal GetAmount()
        {
            lock (Lock)
            {
                return Amount;
            }
        }

        public EnumStatus GetPaymentStatus()
        {
            lock (Lock)
            {
                return PaymentStatus;
            }
        }

        public bool GetIsReturn()
        {
            lock (Lock)
            {
                return IsReturn;
            }
        }

        public EnumStatus GetSendingStatus()
        {
            lock (Lock)
            {
                return SendStatus;
            }
        }

        /// <summary>
        /// All values are read under one lock, so the copy's fields match each other. The clone
        /// gets its own ProcessPaymentResponse, filled property by property, and a null response
        /// stays null.
        /// </summary>
        public PaymentProccesingObject GetCloneData()
        {
            lock (Lock)
            {
                ProcessPaymentResponse response = null;
                if (LastResponse != null)
                {
                    response = new ProcessPaymentResponse()
                    {
                        IsSuccess = LastResponse.IsSuccess,
                        Amount = LastResponse.Amount,
                        ErrorMessage = LastResponse?.ErrorMessage,
                        Check = LastResponse?.Check,
                        CardHash = LastResponse?.CardHash,
                        RNN = LastResponse?.RNN,
                        Info = LastResponse?.Info,
                        KkmId = LastResponse?.KkmId
                    };
                }

                return new PaymentProccesingObject(Amount, IsReturn, SendStatus, PaymentStatus, response, Info);
            }
        }

        /// <summary>
        /// Unlike the constructor, omitted arguments set Info to null, both statuses to Process and
        /// the response to null, so an earlier response is cleared.
        /// </summary>
        public void Update(decimal a_amount,
            bool a_isReturn,
            string info = null,
            EnumStatus a_sendStatus = EnumStatus.Process,
            EnumStatus a_paymentStatus = EnumStatus.Process,
            ProcessPaymentResponse a_response = null)
        {
            lock (Lock)
            {
                Amount = a_amount;
                Info = info;
                IsReturn = a_isReturn;
                SendStatus = a_sendStatus;
                PaymentStatus = a_paymentStatus;
                LastResponse = a_response;
            }
        }

        /// <summary>
        /// A null response keeps the stored LastResponse, so the status can change without losing
        /// the last reply.
        /// </summary>
        public void UpdatePaymentStatus(EnumStatus a_paymentStatus, ProcessPaymentResponse a_response = null)
        {
            lock (Lock)
            {
                PaymentStatus = a_paymentStatus;
                if (a_response != null)
                {
                    LastResponse = a_response;
                }
            }
        }

        /// <summary>
        /// Leaves the payment status and response unchanged.
        /// </summary>
        public void UpdateSendStatus(EnumStatus a_sendStatus)
        {
            lock (Lock)
            {
                SendStatus = a_sendStatus;
            }
        }
    }
}
