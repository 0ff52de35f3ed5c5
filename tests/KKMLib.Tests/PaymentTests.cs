using System;
using System.Collections.Generic;
using System.IO;
using KKMCommon.Messages;
using KKMLib.Logic;
using KKMLib.Models;
using Xunit;

namespace KKMLib.Tests
{
    [Collection("Device")]
    public class PaymentTests
    {
        // A manager on the Sberbank terminal; the terminal's shift is closed first, so its totals start at zero.
        private static DeviceManager Manager(List<ProcessPaymentResponse> events)
        {
            AppSettings.GlobalParameters.PaymentDeviceType = 0;
            var dm = new DeviceManager();
            dm.ClosePaymentShift();
            dm.ePaymentCompleted += events.Add;
            return dm;
        }

        [Fact]
        public void PaymentIsApproved()
        {
            var events = new List<ProcessPaymentResponse>();
            var dm = Manager(events);

            var result = dm.CashlessPayment(new ProcessPaymentRequest { Amount = 15000, Info = "req-1" });

            var status = dm.PaymentStatusLastOperation;
            Assert.Equal(EnumStatus.Success, status.GetPaymentStatus());
            Assert.Same(result, status.GetLastResponse());
            Assert.Equal(new[] { result }, events);
            Assert.True(result.IsSuccess);
            Assert.Equal(15000m, result.Amount);
            Assert.Equal("req-1", result.Info);
            Assert.False(string.IsNullOrEmpty(result.RNN));
            Assert.False(string.IsNullOrEmpty(result.CardHash));
            Assert.Contains("СУММА: 150.00 РУБ", result.Check);
            Assert.Contains("RRN: " + result.RNN, result.Check);
            Assert.Contains("ОДОБРЕНО", result.Check);
        }

        [Fact]
        public void RefundIsApproved()
        {
            var events = new List<ProcessPaymentResponse>();
            var dm = Manager(events);
            var payment = dm.CashlessPayment(new ProcessPaymentRequest { Amount = 15000, Info = "req-1" });

            var result = dm.CashlessReturn(15000, "req-2");

            var status = dm.PaymentStatusLastOperation;
            Assert.Equal(EnumStatus.Success, status.GetPaymentStatus());
            Assert.True(status.GetIsReturn());
            Assert.Equal("req-2", status.GetInfo());
            Assert.Same(result, status.GetLastResponse());
            Assert.Equal(new[] { payment, result }, events);
            Assert.NotEqual(payment.RNN, result.RNN);
            Assert.Contains("ВОЗВРАТ", result.Check);
            Assert.Contains("СУММА: 150.00 РУБ", result.Check);
        }

        [Theory]
        [InlineData(0, 0, 0, false)]           // a payment of nothing
        [InlineData(0, 0, -100, false)]        // a negative payment
        [InlineData(10000, 0, 10001, true)]    // a refund over what was taken
        [InlineData(10000, 6000, 6000, true)]  // over what was taken net of refunds
        public void OperationIsDeclined(decimal paid, decimal refunded, decimal amount, bool isRefund)
        {
            var events = new List<ProcessPaymentResponse>();
            var dm = Manager(events);
            if (paid > 0) dm.CashlessPayment(new ProcessPaymentRequest { Amount = paid });
            if (refunded > 0) dm.CashlessReturn(refunded);

            var result = isRefund ? dm.CashlessReturn(amount) : dm.CashlessPayment(new ProcessPaymentRequest { Amount = amount });

            Assert.Equal(EnumStatus.Error, dm.PaymentStatusLastOperation.GetPaymentStatus());
            Assert.Same(result, dm.PaymentStatusLastOperation.GetLastResponse());
            Assert.Same(result, events[events.Count - 1]);
            Assert.False(result.IsSuccess);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
            Assert.Null(result.RNN);
            Assert.Contains("ОТКАЗ", result.Check);
        }

        [Fact]
        public void TerminalFaultAsksForRestart()
        {
            var dm = Manager(new List<ProcessPaymentResponse>());
            var restarts = 0;
            dm.RestartApp += (o, e) => restarts++;

            dm.CashlessPayment(new ProcessPaymentRequest { Amount = decimal.MaxValue });

            Assert.Equal(1, restarts);
            Assert.Equal(EnumStatus.Error, dm.PaymentStatusLastOperation.GetPaymentStatus());
        }

        [Fact]
        public void CloseShiftPrintsTerminalSlipOnRegister()
        {
            AppSettings.GlobalParameters.KkmDriver = 0;
            using (var dm = Manager(new List<ProcessPaymentResponse>()))
            {
                dm.Init();
                dm.CashlessPayment(new ProcessPaymentRequest { Amount = 15000 });
                var stdout = Console.Out;
                var printed = new StringWriter();
                Console.SetOut(printed);
                try { dm.CloseShift("Иванов И.И."); }
                finally { Console.SetOut(stdout); }

                var text = printed.ToString();
                Assert.Contains("[ККТ] |ТЕРМИНАЛ СБЕРБАНК", text);
                Assert.Contains("[ККТ] |ОПЛАТА: 1 НА СУММУ 150.00 РУБ", text);
                Assert.Contains("ОПЛАТА: 0 НА СУММУ 0.00 РУБ", dm.PrintCashlessReport(false));
            }
        }

        [Fact]
        public void StatisticsShowShiftTotals()
        {
            var dm = Manager(new List<ProcessPaymentResponse>());
            var first = dm.CashlessPayment(new ProcessPaymentRequest { Amount = 15000 });
            var second = dm.CashlessPayment(new ProcessPaymentRequest { Amount = 2050 });
            var refund = dm.CashlessReturn(5000);

            var brief = dm.PrintCashlessReport(false);
            var detailed = dm.PrintCashlessReport(true);

            foreach (var report in new[] { brief, detailed })
            {
                Assert.Contains("ОПЛАТА: 2 НА СУММУ 170.50 РУБ", report);
                Assert.Contains("ВОЗВРАТ: 1 НА СУММУ 50.00 РУБ", report);
                Assert.Contains("ИТОГО: 120.50 РУБ", report);
            }
            Assert.DoesNotContain(first.RNN, brief);
            Assert.Contains("ОПЛАТА 150.00 RRN " + first.RNN, detailed);
            Assert.Contains("ОПЛАТА 20.50 RRN " + second.RNN, detailed);
            Assert.Contains("ВОЗВРАТ 50.00 RRN " + refund.RNN, detailed);
        }

        [Theory]
        [InlineData(0, PaymentDeviceType.Sberbank, "ТЕРМИНАЛ СБЕРБАНК")]
        [InlineData(1, PaymentDeviceType.Arcus, "ТЕРМИНАЛ АРКУС")]
        [InlineData(2, PaymentDeviceType.Inpass, "ТЕРМИНАЛ ИНПАС")]
        public void SettingChoosesTerminal(int setting, PaymentDeviceType type, string name)
        {
            AppSettings.GlobalParameters.PaymentDeviceType = setting;
            var dm = new DeviceManager();

            Assert.Equal(type, dm.PaymentDeviceType);
            Assert.True(dm.HasPaymentDevice);
            Assert.StartsWith(name + "\nСЕРВИСНОЕ МЕНЮ", dm.CachlessServiceMenu());
        }

        [Fact]
        public void StatusUpdatesAsManagerExpects()
        {
            var response = new ProcessPaymentResponse { IsSuccess = true, RNN = "1" };
            var status = new PaymentProccesingObject(100, false, EnumStatus.Success, EnumStatus.Success, response, "old");

            status.UpdatePaymentStatus(EnumStatus.Error);
            Assert.Equal(EnumStatus.Error, status.GetPaymentStatus());
            Assert.Same(response, status.GetLastResponse());

            status.Update(200, true, "new");
            Assert.Equal(EnumStatus.Process, status.GetPaymentStatus());
            Assert.Equal(EnumStatus.Process, status.GetSendingStatus());
            Assert.Null(status.GetLastResponse());
            Assert.Equal("new", status.GetInfo());
        }

        [Fact]
        public void CloneIsSnapshot()
        {
            var response = new ProcessPaymentResponse { IsSuccess = true, RNN = "1" };
            var status = new PaymentProccesingObject(100, false, EnumStatus.Success, EnumStatus.Success, response, "req");

            var clone = status.GetCloneData();
            response.RNN = "2";
            status.Update(200, true, "next");

            Assert.Equal("1", clone.GetLastResponse().RNN);
            Assert.Equal(EnumStatus.Success, clone.GetPaymentStatus());
            Assert.Equal(100m, clone.GetAmount());
            Assert.Equal("req", clone.GetInfo());
        }
    }
}
