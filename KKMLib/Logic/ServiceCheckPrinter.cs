/*
 * Builds the text of each service document from the current time and the last receipt kept by
 * CheckPrinted, then prints it through the DeviceManager's text check printing. CheckPrinted keeps
 * each PrintArgs it is given. Until it is first called, the documents that need receipt data print
 * placeholder texts instead.
 */
using KKMLib.Logic.HttpServer;
using System;
using System.Globalization;

namespace KKMLib.Logic
{
    /// <summary>
    /// Prints the service documents of the print/service endpoint on the register as text checks.
    /// </summary>
    public class ServiceCheckPrinter
    {
        /// <summary>
        /// The ru-RU culture makes the "d" and "D" formats give a day.month.year short date and a
        /// long date with the Russian month name.
        /// </summary>
        private static readonly CultureInfo _Culture = new CultureInfo("ru-RU");
        /// <summary>
        /// Null until CheckPrinted first runs; each later call replaces it as a whole, so only the
        /// latest receipt is known.
        /// </summary>
        private PrintArgs _LastCheck;

        /// <summary>
        /// Keeps the order and the fiscal data of the receipt the register printed last.
        /// </summary>
        internal void CheckPrinted(object sender, PrintArgs e)
        {
            _LastCheck = e;
        }

        /// <summary>
        /// Prints the service document of the given type through the register's text printer.
        /// </summary>
        public void Print(ServiceDocType docType, DeviceManager deviceManager)
        {
            deviceManager.PrintTextCheck(GetText(docType, DateTime.Now));
        }

        private string GetText(ServiceDocType docType, DateTime now)
        {
            var order = _LastCheck?.Order;
            var last = _LastCheck?.FD;
            // Shows the fiscal document number, e.g. FD 1234 gives "1234", or a placeholder when
            // no fiscal data is kept.
            var docNum = last == null ? "нет данных" : last.FD.ToString();
            switch (docType)
            {
                case ServiceDocType.PawnDocNum:
                    return $"ЗАКОНЧИЛАСЬ ЧЕКОВАЯ ЛЕНТА\nПечатался документ №: {docNum}\n{now:dd.MM.yyyy HH:mm:ss}";
                case ServiceDocType.CutDocNum:
                    return $"КРИТИЧЕСКАЯ ОШИБКА ОТРЕЗЧИКА\nПечатался документ №: {docNum}\n{now:dd.MM.yyyy HH:mm:ss}";
                case ServiceDocType.CheckTail:
                    if (last == null)
                        return "ХВОСТ ЧЕКА\nНапечатанных чеков нет";
                    // The invariant culture and the "0.00" format give a dot and two decimals, so
                    // an amount of 150.5 prints as "150.50".
                    return $"ХВОСТ ЧЕКА\nЧек №: {last.CheckNo}  Смена №: {last.SessionNo}\nИТОГ: {last.Amount.ToString("0.00", CultureInfo.InvariantCulture)}\nРН ККТ: {last.RnKkm}\nЗН ККТ: {last.ZN}\nФН: {last.FN}\nФД: {last.FD}  ФП: {last.FP}\n{last.DateTime:dd.MM.yyyy HH:mm}";
                case ServiceDocType.OpenWaitingDate:
                    return $"ОТКРЫТИЕ ЗАВИСШЕГО ЧЕКА\n{now:dd.MM.yyyy HH:mm:ss}";
                case ServiceDocType.ShortDateString:
                    return now.ToString("d", _Culture);
                case ServiceDocType.FullDateString:
                    return now.ToString("D", _Culture);
                case ServiceDocType.DataHeader:
                    if (last == null)
                        return "Напечатанных чеков нет";
                    return $"Организация: {order.LegalName}\nИНН: {order.Inn}\nАдрес: {order.Address}\nКассир: {order.CashierName}";
                case ServiceDocType.DataFooter:
                    if (last == null)
                        return "Напечатанных чеков нет";
                    return $"ЗН ККТ: {last.ZN}\nФН: {last.FN}\nФД: {last.FD}  ФП: {last.FP}\nСПАСИБО ЗА ПОКУПКУ!";
                case ServiceDocType.DataFooterOffline:
                    if (last == null)
                        return "ОФЛАЙН-ЧЕК\nНапечатанных чеков нет";
                    return $"ОФЛАЙН-ЧЕК\nЗН ККТ: {last.ZN}\nФН: {last.FN}\nФД: {last.FD}  ФП: {last.FP}\nСПАСИБО ЗА ПОКУПКУ!";
                default:
                    // An enum value outside the listed types, such as one cast from an integer,
                    // throws here and leaves Print without printing anything.
                    throw new ArgumentOutOfRangeException(nameof(docType), docType, "Неизвестный тип сервисного документа");
            }
        }
    }
}
