using KKMCommon;
using KKMCommon.Messages;
using KKMCommon.Models;
using NLog;
using Xunit;

namespace KKMLib.Tests
{
    [Collection("Device")]
    public class CommonTests
    {
        [Fact]
        public void CloneIsDeepAndLeavesTheOrderAsItWas()
        {
            var order = new KkmPrint { TotalAmount = 10, Items = new[] { new OrderItem { Name = "Вода", Price = 10, Count = 1, MarkingCode = "010460" } } };

            var clone = order.Clone();
            clone.Items[0].MarkingCode = "";
            clone.Items[0].Price = 0;
            clone.TotalAmount = 0;

            Assert.Equal("010460", order.Items[0].MarkingCode);
            Assert.Equal(10, order.Items[0].Price);
            Assert.Equal(10, order.TotalAmount);
        }

        [Theory]
        [InlineData(0.005, 0.01)]
        [InlineData(-0.005, -0.01)]
        public void RoundMoneyTakesTheMidpointAwayFromZero(decimal value, decimal expected)
        {
            Assert.Equal(expected, Helpers.RoundMoney(value));
        }

        [Fact]
        public void LogLinesReachTheServerQueueOnlyWhileServerLoggingIsOn()
        {
            var queue = LoggerTarget.GetConcurrentElasticLogs();
            while (queue.TryDequeue(out _)) { }

            LoggerModel.Create(LogLevel.Info, "не для сервера");
            Assert.Empty(queue);

            LoggerTarget.SetLoggerKkmServer(true);
            try
            {
                LoggerModel.Create(LogLevel.Warn, "для сервера", "Тест");
            }
            finally
            {
                LoggerTarget.SetLoggerKkmServer(false);
            }

            Assert.True(queue.TryDequeue(out ElasticLogger log));
            Assert.Equal(("для сервера", "Warn", "Тест"), (log.Message, log.Level, log.Source));
            Assert.Empty(queue);
        }
    }
}
