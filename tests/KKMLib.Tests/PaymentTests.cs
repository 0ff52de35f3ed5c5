/*
 * Runs cashless payments, refunds and terminal shift reports through DeviceManager with payment
 * terminal setting 0. Each test builds a manager whose terminal shift has just been closed, and
 * records each ePaymentCompleted response. Results are checked against PaymentStatusLastOperation,
 * against the recorded events and against the slip text. Amounts are in hundredths: 15000 prints
 * as "150.00". The last test shows which terminal each of the settings 0, 1 and 2 selects.
 */
using System;
using System.Collections.Generic;
using KKMCommon.Messages;
using KKMLib.Logic;
using KKMLib.Models;
using Xunit;
using static KKMLib.Tests.Shared;

namespace KKMLib.Tests
{
    [Collection("Device")]
    public class PaymentTests
    {
        // A manager on the Sberbank terminal; the terminal's shift is closed first, so its totals start at zero.
        private static DeviceManager Manager(List<ProcessPaymentResponse> events)
        {
            // Chooses the terminal before the manager is built; SettingChoosesTerminal shows the
            // manager reading this setting.
            AppSettings.GlobalParameters.PaymentDeviceType = 0;
            var dm = new DeviceManager();
            dm.ClosePaymentShift();
            // Subscribed after ClosePaymentShift, so the event list holds only the test's own
            // operations.
            dm.ePaymentCompleted += events.Add;
            return dm;
        }

        [Fact]
        public void PaymentIsApproved()
        {
            var events = new List<ProcessPaymentResponse>();
            var dm = Manager(events);

            // 15000 comes back unchanged as result.Amount, while the slip shows it divided by 100
            // as "150.00".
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
            // The slip must quote the same RRN that the response carries.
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
            // Both operations raise the event, in order, and the refund gets its own RRN.
            Assert.Equal(new[] { payment, result }, events);
            Assert.NotEqual(payment.RNN, result.RNN);
            Assert.Contains("ВОЗВРАТ", result.Check);
            Assert.Contains("СУММА: 150.00 РУБ", result.Check);
        }

        [Fact]
        public void PaymentOfNothingIsDeclined()
        {
            var events = new List<ProcessPaymentResponse>();
            var dm = Manager(events);

            // A zero amount is still reported through the event, but marked as an error.
            var result = dm.CashlessPayment(new ProcessPaymentRequest { Amount = 0, Info = "req-0" });

            Assert.Equal(EnumStatus.Error, dm.PaymentStatusLastOperation.GetPaymentStatus());
            Assert.Same(result, dm.PaymentStatusLastOperation.GetLastResponse());
            Assert.Equal(new[] { result }, events);
            Assert.False(result.IsSuccess);
        }

        [Fact]
        public void TerminalFaultAsksForRestart()
        {
            var dm = Manager(new List<ProcessPaymentResponse>());
            var restarts = 0;
            dm.RestartApp += (o, e) => restarts++;

            // An amount the terminal cannot handle is expected to raise RestartApp exactly once
            // and leave the status at Error.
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
                // Closing the register's shift also prints the terminal's totals on the register.
                // Lines from the register carry the "[ККТ] |" prefix, and the one payment of 15000
                // shows as 150.00.
                var text = Printed(() => dm.CloseShift("Иванов И.И."));

                Assert.Contains("[ККТ] |ТЕРМИНАЛ СБЕРБАНК", text);
                Assert.Contains("[ККТ] |ОПЛАТА: 1 НА СУММУ 150.00 РУБ", text);
                // After the close the terminal's totals read zero again.
                Assert.Contains("ОПЛАТА: 0 НА СУММУ 0.00 РУБ", dm.PrintCashlessReport(false));
            }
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
            // Each terminal's service menu starts with its name on the first line.
            Assert.StartsWith(name + "\nСЕРВИСНОЕ МЕНЮ", dm.CachlessServiceMenu());
        }
    }
}
