/*
 * These tests run the program in-process through WebApplicationFactory's HttpClient, post JSON to
 * routes under /api-kkm/, and read each answer as a JObject. Every call goes through Post, which
 * requires HTTP 200, so a failed operation shows up only as a false success field in the body.
 * Printed swaps the process-wide Console.Out around an awaited call to capture what the register
 * prints, and the "Device" collection keeps these tests from running in parallel with the other
 * tests in it. Card operations answer a requestId at once, and WaitForResult polls checkPay until
 * that operation settles. Several tests first post Receipt so that a shift is open and fiscal data
 * exists.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Swagger.Tests
{
    /// <summary>
    /// The program's endpoints, through its DeviceManager and the stand-ins its appsettings.json names.
    /// </summary>
    [Collection("Device")]
    public class ApiTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// The item lines add up to the total: 2 x 50 = 100 and 1.5 x 100 = 150, so 250, which the
        /// check test expects back as fiscalData.amount.
        /// </summary>
        private const string Receipt = "{\"OrderNo\":\"A-17\",\"IsFiscal\":true,\"HasCash\":true,\"CashierName\":\"Иванова\",\"TotalAmount\":250,"
            + "\"Items\":[{\"Name\":\"Хлеб\",\"Count\":2,\"Price\":50,\"Nds\":10},{\"Name\":\"Молоко\",\"Count\":1.5,\"Price\":100,\"Nds\":20}]}";
        private readonly HttpClient _Client;

        public ApiTests(WebApplicationFactory<Program> factory)
        {
            // IClassFixture shares one factory, and so one running app, across the class, so app
            // state such as an open shift or queued card operations carries over between tests.
            _Client = factory.CreateClient();
        }

        private async Task<JObject> Post(string path, string json = null)
        {
            // A null json sends no body, for endpoints that take no parameters, such as kkm/info.
            var content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _Client.PostAsync("/api-kkm/" + path, content);
            // Endpoints answer 200 even when the operation fails, so error cases are checked
            // through success and message.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        // What the register stand-in prints (standard output) while the call runs.
        private static async Task<string> Printed(Func<Task> call)
        {
            // Console.Out is global, so output from server code in this process lands in the
            // writer, whichever thread writes it.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Restoring in finally keeps a throwing call from leaving later output captured.
            try { await call(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        // Card operations run on a queue: asks checkPay until the operation is found and done.
        private async Task<JObject> WaitForResult(string requestId)
        {
            // 100 tries with 100 ms between them give roughly ten seconds, plus request time,
            // before the TimeoutException.
            for (int i = 0; i < 100; i++)
            {
                var result = await Post("cashless/checkPay", $"{{\"requestId\":\"{requestId}\"}}");
                // Returns only on a successful answer whose status has moved past Process, so a
                // refused answer keeps polling until the timeout.
                if ((bool)result["success"] && (string)result["paymentStatus"] != "Process")
                    return result;
                await Task.Delay(100);
            }
            throw new TimeoutException(requestId);
        }

        [Fact]
        public async Task Document_ListsTheActionsWithTheirSummaries_AndTheTypesWithTheirs()
        {
            Assert.Contains("KKM agent api", await _Client.GetStringAsync("/api-kkm/index.html"));
            var doc = JObject.Parse(await _Client.GetStringAsync("/api-kkm/swagger/v1/swagger.json"));
            // Maps each path to the summary of its POST operation, which assumes every path has
            // one.
            var summaries = ((JObject)doc["paths"]).Properties().ToDictionary(p => p.Name, p => (string)p.Value["post"]["summary"]);

            // Sorting ordinally fixes the order, so the comparison does not depend on culture or
            // on document order.
            Assert.Equal(new[] { "/cashless/checkPay", "/cashless/closeShift", "/cashless/info", "/cashless/joinPay", "/cashless/payment",
                "/cashless/return", "/cashless/stat", "/kkm/check", "/kkm/info", "/kkm/report", "/print/check_by_fd", "/print/service" },
                summaries.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.All(summaries.Values, s => Assert.False(string.IsNullOrWhiteSpace(s)));
            Assert.Equal("Печать чека на ККМ", summaries["/kkm/check"]);
            // The request body's schema reference must name the PrintCheckByFD type.
            Assert.Contains("PrintCheckByFD", doc["paths"]["/print/check_by_fd"]["post"]["requestBody"].ToString());
            Assert.StartsWith("An order sent to the register", (string)doc["components"]["schemas"]["KkmPrint"]["description"]);
            Assert.StartsWith("Answer of an endpoint", (string)doc["components"]["schemas"]["Response"]["description"]);
        }

        [Fact]
        public async Task KkmCheck_PrintsTheReceipt_AndAnswersItsFiscalData()
        {
            JObject answer = null;
            var printed = await Printed(async () => answer = await Post("kkm/check", Receipt));

            Assert.True((bool)answer["success"]);
            Assert.Equal(250m, (decimal)answer["fiscalData"]["amount"]);
            Assert.True((int)answer["fiscalData"]["fd"] > 0);
            Assert.Contains("[ККТ]   Хлеб: 50.00 x 2 = 100.00", printed);
            Assert.Contains("[ККТ]   Молоко: 100.00 x 1.5 = 150.00", printed);
        }

        [Fact]
        public async Task KkmCheck_AnOrderThatFails_AnswersTheErrorWithSuccessFalse()
        {
            // A null item makes the order fail, and the answer carries success false, a message,
            // and no fiscalData.
            var answer = await Post("kkm/check", "{\"IsFiscal\":true,\"Items\":[null]}");

            Assert.False((bool)answer["success"]);
            Assert.False(string.IsNullOrEmpty((string)answer["message"]));
            Assert.Null(answer["fiscalData"]);
        }

        /// <summary>
        /// count is how many report headers must be printed. Split(header).Length - 1 counts
        /// occurrences: two X headers split the text into 3 parts, giving 2. The yReport header
        /// also occurs inside both other headers, so its count of 0 shows that no report was
        /// printed at all.
        /// </summary>
        [Theory]
        [InlineData("xReport", 2, "Отчет без гашения напечатан", "X-ОТЧЁТ", 2)]
        [InlineData("zReport", 1, "Отчет с гашением напечатан", "Z-ОТЧЁТ", 1)]
        [InlineData("yReport", 1, "Неизвестный тип отчета: yReport", "ОТЧЁТ", 0)]
        public async Task KkmReport_PrintsTheReportNumPrintingTimes(string type, int numPrinting, string message, string header, int count)
        {
            // Its answer is ignored; it only opens the shift.
            await Post("kkm/check", Receipt); // the shift is open
            JObject answer = null;
            var printed = await Printed(async () => answer = await Post("kkm/report", $"{{\"repPrintType\":\"{type}\",\"numPrinting\":{numPrinting}}}"));

            Assert.Equal(count > 0, (bool)answer["success"]);
            Assert.Equal(message, (string)answer["message"]);
            Assert.Equal(count, printed.Split(header).Length - 1);
        }

        [Fact]
        public async Task KkmInfo_TellsTheConnectedRegister()
        {
            var answer = await Post("kkm/info");
            var cashless = await Post("cashless/info");

            Assert.True((bool)answer["connected"]);
            Assert.StartsWith("Atol ", (string)answer["deviceType"]);
            // The test expects isOneShift to match whether the card terminal's info call succeeds.
            Assert.Equal((bool)cashless["success"], (bool)answer["isOneShift"]);
            // The register's clock must read within the last minute of the test's local time.
            Assert.InRange(DateTimeOffset.Parse((string)answer["dateTime"]), DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now);
        }

        [Fact]
        public async Task PrintCheckByFd_ReprintsTheReceipt()
        {
            // The FD number of a fresh receipt; reprinting by it must print a copy header carrying
            // that number.
            var fd = (int)(await Post("kkm/check", Receipt))["fiscalData"]["fd"];
            JObject answer = null;
            var printed = await Printed(async () => answer = await Post("print/check_by_fd", $"{{\"FD\":{fd}}}"));

            Assert.True((bool)answer["success"]);
            Assert.Contains($"КОПИЯ ФД №{fd}", printed);
        }

        [Fact]
        public async Task PrintService_PrintsTheDocument()
        {
            var fd = (await Post("kkm/check", Receipt))["fiscalData"];
            JObject answer = null;
            var printed = await Printed(async () => answer = await Post("print/service", "{\"docType\":\"CheckTail\"}"));

            Assert.True((bool)answer["success"]);
            Assert.Contains("|ХВОСТ ЧЕКА", printed);
            // Interpolating the JToken values writes their plain text, so the numbers must match
            // the printed tail exactly.
            Assert.Contains($"|Чек №: {fd["checkNo"]}  Смена №: {fd["sessionNo"]}", printed);
            Assert.Contains($"|ФД: {fd["fd"]}  ФП: {fd["fp"]}", printed);
        }

        [Fact]
        public async Task CashlessPayment_AnswersTheRequestId_AndCheckPaySeesItsResult()
        {
            var externalId = Guid.NewGuid().ToString();
            // A supplied externalId comes back as the requestId.
            var answer = await Post("cashless/payment", $"{{\"type\":\"Sale\",\"amount\":100,\"externalId\":\"{externalId}\"}}");
            Assert.True((bool)answer["success"]);
            Assert.Equal(externalId, (string)answer["requestId"]);

            var result = await WaitForResult(externalId);
            Assert.Equal("Success", (string)result["paymentStatus"]);
            Assert.False((bool)result["invalidAmount"]);
        }

        [Fact]
        public async Task CashlessReturn_WithoutExternalId_AnswersANewRequestId_AndCheckPaySeesItsResult()
        {
            // Without externalId, the service makes a GUID for the requestId.
            var payment = (string)(await Post("cashless/payment", "{\"type\":\"Sale\",\"amount\":100}"))["requestId"];
            Assert.True(Guid.TryParse(payment, out _));
            // The sale finishes before the return is queued.
            await WaitForResult(payment);

            var answer = await Post("cashless/return", "{\"way\":\"ReturnPayment\",\"amount\":100}");
            var requestId = (string)answer["requestId"];
            Assert.True((bool)answer["success"]);
            Assert.NotEqual(payment, requestId);

            Assert.Equal("Success", (string)(await WaitForResult(requestId))["paymentStatus"]);
        }

        [Fact]
        public async Task CashlessCheckPay_AnUnknownRequestId_IsRefused()
        {
            // An unknown id is refused with a message that names it.
            var answer = await Post("cashless/checkPay", "{\"requestId\":\"no-such-operation\"}");

            Assert.False((bool)answer["success"]);
            Assert.Contains("no-such-operation", (string)answer["message"]);
        }

        [Fact]
        public async Task CashlessJoinPay_AndInfo_TellTheTerminal()
        {
            Assert.True((bool)(await Post("cashless/joinPay"))["success"]);
            var info = await Post("cashless/info");
            Assert.True((bool)info["success"]);
            Assert.Equal("Sberbank", (string)info["deviceType"]);
        }

        [Fact]
        public async Task CashlessCloseShift_PrintsAndAnswersTheSlip()
        {
            JObject answer = null;
            var printed = await Printed(async () => answer = await Post("cashless/closeShift"));

            Assert.True((bool)answer["success"]);
            var slip = (string)answer["message"];
            Assert.False(string.IsNullOrEmpty(slip));
            // The slip's first line, trimmed, must also appear in the printed output, which shows
            // that the slip was both printed and returned.
            Assert.Contains(slip.Split('\n')[0].Trim(), printed);
        }

        /// <summary>
        /// One well-formed UUID and one malformed one.
        /// </summary>
        [Theory]
        [InlineData("{\"uuid\":\"3f2504e0-4f89-11d3-9a0c-0305e82c3301\"}", true)]
        [InlineData("{\"uuid\":\"not-a-uuid\"}", false)]
        public async Task CashlessStat_RefusesAMalformedUuid(string request, bool success)
        {
            Assert.Equal(success, (bool)(await Post("cashless/stat", request))["success"]);
        }
    }
}
