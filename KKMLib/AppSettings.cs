using KKMCommon.Models;
using NLog;

namespace KKMLib
{
    /// <summary>
    /// Settings the library reads, and the handler that shows a notification to the user. The host
    /// fills GlobalParameters from its settings before it creates DeviceManager.
    /// </summary>
    public static class AppSettings
    {
        public static ParametersObject GlobalParameters { get; set; } = new ParametersObject();

        /// <summary>
        /// Shows a text to the user; by default the text is written to the log.
        /// </summary>
        public static EventShowNotifyKKMLib QueueNotifyHandler { get; set; } = text => LoggerModel.Create(LogLevel.Warn, $"Уведомление: {text}");
    }

    /// <summary>
    /// The agent's settings.
    /// </summary>
    public class ParametersObject
    {
        /// <summary>Register driver: 0 ATOL, 1 Shtrih-M, 2 receipt printer.</summary>
        public int KkmDriver { get; set; }
        /// <summary>Register connection: 0 USB, 1 TCP/IP.</summary>
        public int KkmConnectionType { get; set; }
        /// <summary>Register address "host:port" for TCP/IP.</summary>
        public string KkmIpPort { get; set; } = "";
        /// <summary>Register COM port number; 0 keeps the driver's own.</summary>
        public int ComPortNumber { get; set; }
        /// <summary>True when no register is used.</summary>
        public bool KkmDisabled { get; set; }
        /// <summary>True when the cash drawer is opened after cash payments and X reports.</summary>
        public bool CashDrawerControl { get; set; }
        /// <summary>How the drawer is opened: "По умолчанию" (by the register), a printer name or a COM port.</summary>
        public string ComPortCashDrawer { get; set; } = "По умолчанию";
        /// <summary>Card terminal: 0 Sberbank, 1 Arcus, 2 Inpass.</summary>
        public int PaymentDeviceType { get; set; }
        /// <summary>Printer for blanks; empty: the default printer.</summary>
        public string PrinterName { get; set; } = "";
        /// <summary>Blank template for the receipt printer (driver 2): a file name under Resources, or a URL to download it there from.</summary>
        public string BlankTemplate { get; set; } = "xml-check.xml";
        /// <summary>Agent id on the agent's server.</summary>
        public string AgentId { get; set; } = "";
        /// <summary>Address of the EGAIS UTM that takes the cheque documents.</summary>
        public string UtmUrl { get; set; } = "http://127.0.0.1:8080";
    }
}
