using KKMCommon.Messages;
using KKMCommon.Models;
using NLog;
using System;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace KKMLib.Logic
{
    /// <summary>
    /// The agent's part of printing: keeps the blank printer and sends EGAIS cheque documents to
    /// the UTM.
    /// </summary>
    public class Agent
    {
        private readonly Printer.BlankPrinter _BlankPrinter = new Printer.BlankPrinter();

        /// <summary>
        /// Returns the blank printer, one for the agent.
        /// </summary>
        public Printer.BlankPrinter GetBlankPrinter()
        {
            return _BlankPrinter;
        }

        /// <summary>
        /// Queues the UTM cheque document to be sent to the UTM (setting UtmUrl) and returns at once;
        /// the UTM's answer or the error is logged.
        /// </summary>
        public void StartUtmDocumentCheck(KkmPrintUtm utm)
        {
            var document = utm.document;
            LoggerModel.Create(LogLevel.Debug, "УТМ - документ чека поставлен в очередь на отправку");
            TaskQueue.AddTask("utm", () => SendUtmDocument(document));
        }

        private static bool SendUtmDocument(string document)
        {
            try
            {
                using (var client = new HttpClient())
                using (var content = new MultipartFormDataContent())
                {
                    var file = new ByteArrayContent(Encoding.UTF8.GetBytes(document));
                    file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml");
                    content.Add(file, "xml_file", "cheque.xml");

                    var response = client.PostAsync(AppSettings.GlobalParameters.UtmUrl.TrimEnd('/') + "/xml", content).Result;
                    var answer = response.Content.ReadAsStringAsync().Result;
                    // The UTM tells of a rejected document by an error element in its answer.
                    var error = response.IsSuccessStatusCode ? XDocument.Parse(answer).Root?.Element("error")?.Value : $"HTTP {(int)response.StatusCode}";
                    if (error != null)
                    {
                        LoggerModel.Create(LogLevel.Error, $"УТМ - документ чека не принят: {error}, ответ: {answer}");
                        return false;
                    }
                    LoggerModel.Create(LogLevel.Info, $"УТМ - документ чека принят, ответ: {answer}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, $"УТМ - ошибка отправки документа чека: {ex.GetBaseException().Message}");
                return false;
            }
        }
    }
}
