using KKMCommon.Messages;
using KKMLib.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace KKMLib.Logic.HttpServer
{
    /// <summary>
    /// Answer of an endpoint: whether the operation succeeded and its message.
    /// </summary>
    public class Response
    {
        /// <summary>True when the operation succeeded.</summary>
        [JsonProperty("success")]
        public bool Success { get; set; }
        /// <summary>Message of the operation or its error.</summary>
        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Answer to the start of a card operation: the request id its result is asked for by.
    /// </summary>
    public class PaymentResponse : Response
    {
        /// <summary>Request id of the operation.</summary>
        [JsonProperty("requestId")]
        public string RequestId { get; set; }
    }

    /// <summary>
    /// Request for the result of a card operation.
    /// </summary>
    public class CheckPaymentRequest
    {
        /// <summary>Request id answered by cashless/payment or cashless/return.</summary>
        [JsonProperty("requestId")]
        public string RequestId { get; set; }
    }

    /// <summary>
    /// Result of a card operation.
    /// </summary>
    public class PaymentCheckResponse : Response
    {
        /// <summary>True when the terminal processed another amount than the one asked.</summary>
        [JsonProperty("invalidAmount")]
        public bool InvalidAmount { get; set; }
        /// <summary>State of the payment.</summary>
        [JsonProperty("paymentStatus"), JsonConverter(typeof(StringEnumConverter))]
        public EnumStatus PaymentStatus { get; set; }
        /// <summary>State of sending the result.</summary>
        [JsonProperty("sendStatus"), JsonConverter(typeof(StringEnumConverter))]
        public EnumStatus SendStatus { get; set; }
    }

    /// <summary>
    /// Request for the payment terminal's statistics.
    /// </summary>
    public class PaymentDeviceStatisticRequest
    {
        /// <summary>UUID of the device; optional, an incorrect one is an error.</summary>
        [JsonProperty("uuid")]
        public string Uuid { get; set; }
    }

    /// <summary>
    /// The payment terminal's information.
    /// </summary>
    public class CashlessInfoReponse : Response
    {
        /// <summary>Type of the terminal.</summary>
        [JsonProperty("deviceType")]
        public string DeviceType { get; set; }
    }

    /// <summary>
    /// Answer to a receipt print: the fiscal data when the receipt is fiscal.
    /// </summary>
    public class PrintCheckReponse : Response
    {
        /// <summary>Fiscal data of the printed receipt.</summary>
        [JsonProperty("fiscalData")]
        public CheckFiscalData FiscalData { get; set; }
    }

    /// <summary>
    /// Request for a register report.
    /// </summary>
    public class PrintKkmReportMessage
    {
        /// <summary>xReport (without closing the shift) or zReport (closing it).</summary>
        [JsonProperty("repPrintType")]
        public string RepPrintType { get; set; }
        /// <summary>How many times the report is printed.</summary>
        [JsonProperty("numPrinting")]
        public int NumPrinting { get; set; } = 1;
    }

    /// <summary>
    /// The register's information.
    /// </summary>
    public class KkmInfoResponse
    {
        /// <summary>Type of the register.</summary>
        [JsonProperty("deviceType")]
        public string DeviceType { get; set; }
        /// <summary>True when the register is connected.</summary>
        [JsonProperty("connected")]
        public bool Connected { get; set; }
        /// <summary>True when the register and the card terminal work in one shift: closing the shift closes both.</summary>
        [JsonProperty("isOneShift")]
        public bool IsOneShift { get; set; }
        /// <summary>Date and time of the answer.</summary>
        [JsonProperty("dateTime")]
        public DateTimeOffset DateTime { get; set; }
    }

    /// <summary>
    /// Request for a service document.
    /// </summary>
    public class PrintServiceCheckRequest
    {
        /// <summary>Type of the service document.</summary>
        [JsonProperty("docType"), JsonConverter(typeof(StringEnumConverter))]
        public ServiceDocType DocType { get; set; }
    }

    /// <summary>
    /// Types of service documents.
    /// </summary>
    public enum ServiceDocType
    {
        /// <summary>Бумажная чек-лента закончилась</summary>
        PawnDocNum,
        /// <summary>Критическая ошибка отрезчика</summary>
        CutDocNum,
        /// <summary>Хвост чека</summary>
        CheckTail,
        /// <summary>Открытие зависшего чека</summary>
        OpenWaitingDate,
        /// <summary>Короткая дата</summary>
        ShortDateString,
        /// <summary>Длинная дата</summary>
        FullDateString,
        /// <summary>Запросить заготовку заголовка</summary>
        DataHeader,
        /// <summary>Запросить заготовку подвала</summary>
        DataFooter,
        /// <summary>Запросить заготовку подвала офлайн-чека</summary>
        DataFooterOffline
    }
}
