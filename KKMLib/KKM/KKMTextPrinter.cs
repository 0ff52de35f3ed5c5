/*
 * Lays out and prints plain, non-fiscal text through an IKKMDriver. Column and alignment helpers
 * pad strings with spaces to fit the driver's reported character width, which is read once and
 * cached. Every line ends up in the driver's PrintString, with PrintLargeText forcing bold and
 * large. The whole-document helpers follow a fixed order: run the injected cancel action, open the
 * non-fiscal document, print the lines and an optional QR code, close the document, then cut.
 */
using KKMCommon.Messages;
using System;

namespace KKMLib.KKM
{
    /// <summary>
    /// Печать текста по командам
    /// </summary>
    internal class KKMTextPrinter : Logic.ITextPrinter
    {
        private IKKMDriver _Driver;
        /// <summary>
        /// Supplied by the creator and called before every non-fiscal document is opened.
        /// </summary>
        private readonly Action CancelCheck;
        /// <summary>
        /// Zero means the width has not been read yet. A driver that reports zero is therefore
        /// asked again on every layout call.
        /// </summary>
        private int _charLineLength;

        public IKKMDriver GetDriver()
        {
            return _Driver;
        }

        public KKMTextPrinter(IKKMDriver driver, Action cancelCheck)
        {
            _Driver = driver;
            CancelCheck = cancelCheck;
        }

        public void OpenCheck(KkmPrint task)
        {
            // The cancel action runs before the driver opens the document. The task argument is
            // not read, so callers pass null.
            CancelCheck();
            _Driver.OpenNonFiscal();
        }

        public void CloseCheck(KkmPrint task)
        {
            // The document is closed first and the paper is cut afterwards.
            _Driver.CloseNonFiscal();
            _Driver.CutCheck();
        }

        /// <summary>
        /// печать слева и справа
        /// </summary>
        public void PrintLeftAndRigth(string left, string right, bool spades = false)
        {
            // Example with a width of 50: "Total" (5) and "100.00" (6) get 39 spaces between them.
            // If the two strings fill the line or overflow it, a single space joins them and the
            // line runs past the width.
            var spaceCount = GetCharLineLength() - right.Length - left.Length;
            if (spaceCount > 0)
            {
                PrintString($"{left}{new string(' ', spaceCount)}{right}");
            }
            else
            {
                PrintString($"{left} {right}");
            }
        }

        private int GetCharLineLength()
        {
            if (_charLineLength == 0)
            {
                _charLineLength = _Driver.GetCharLineLength();
            }

            return _charLineLength;
        }

        /// <summary>
        /// Печать строки из символов по ширине ленты кассы
        /// </summary>
        public void FillChar(char ch)
        {
            PrintString(new string(ch, GetCharLineLength()));
        }

        /// <summary>
        /// Печать строки
        /// </summary>
        public void PrintString(string caption, KKmPrintStringAlign align = KKmPrintStringAlign.Left, bool bold = false, bool isLarge = false)
        {
            _Driver.PrintString(caption, align, bold, isLarge);
        }

        public void PrintLargeTextLeftAndRight(string left, string right)
        {
            // Only half the width is used because the result is printed as large text. With a
            // width of 50, the two strings and the gap fit into 25 characters. A negative gap is
            // clamped to zero, so the strings touch.
            var spaceCount = (GetCharLineLength() / 2) - right.Length - left.Length;
            if (spaceCount < 0)
            {
                spaceCount = 0;
            }

            var str = $"{left}{new string(' ', spaceCount)}{right}";

            PrintLargeText(str);
        }

        /// <summary>
        /// Текст по всей ширине ленты в три колонки
        /// a_left - левая колонка текста  / параметр ограничен длинной строки в три колонки (27 у АТОЛ)
        /// a_center - центральная колонка текста  / параметр ограничен длинной строки  в три колонки (27 у АТОЛ)
        /// a_right - правая колонка текста  / параметр ограничен длинной строки  в три колонки (27 у АТОЛ)
        /// </summary>
        public void PrintLargeTextLeftAndRightThird(string a_left, string a_center, string a_right)
        {
            // Each third of the line holds a gap and the following column. With a width of 50
            // (third 16), "A", "BB" and "CCC" get 13 spaces before the centre column and 11 before
            // the right, giving a 30-character line. Gaps never go below zero.
            var lineLength = GetCharLineLength();
            var str = a_left + new string(' ', Math.Max(0, lineLength / 3 - (a_center.Length) - (a_left.Length))) + a_center;
            str = str + new string(' ', Math.Max(0, lineLength / 3 - (a_right.Length) - (a_center.Length))) + a_right;

            PrintLargeText(str);
            
        }

        public void PrintTextFixPositionFirstColumnBig(string a_left, string a_center, string a_right, bool a_bold = false)
        {
            int CharLineLength = GetCharLineLength();
            // The first column takes 65% of the width, truncated, and the other two split the
            // rest. With a width of 50 this gives 32 and 9.
            var centerLength = (int)(GetCharLineLength() *  0.65);
            var pos3 = (CharLineLength - centerLength) / 2;
            string str = a_left;
            string strRemain = "";
            char ch = ' ';
            // A left text longer than the column minus two is cut to that length plus two spaces.
            // The cut-off tail is printed on its own following line and is not wrapped again.
            // Example with a width of 50: 40 characters print 30 on the first line and the last 10
            // on the second.
            if (str.Length > centerLength - 2)
            {
                str = str.Substring(0, centerLength - 2);
                str += new string(ch, 2);
                strRemain = a_left.Substring(centerLength - 2);
            }
            else
            if (a_left.Length <= centerLength - 2)
            {
                str += new string(ch, centerLength - a_left.Length);
            }
            str += a_center;
            // The centre column is padded only when it is shorter. A longer centre shifts the
            // right column along without truncation.
            if (a_center.Length < pos3)
            {
                str += new string(ch, pos3 - a_center.Length);
            }
            str += a_right;
            PrintString(str, bold: a_bold);
            if (strRemain != "")
            {
                PrintString(strRemain, bold: a_bold);
            }
        }

        /// <summary>
        /// Текст по всей ширине ленты в три колонки
        /// a_left - левая колонка текста  / параметр ограничен длинной строки в три колонки (27 у АТОЛ)
        /// a_center - центральная колонка текста  / параметр ограничен длинной строки  в три колонки (27 у АТОЛ)
        /// a_right - правая колонка текста  / параметр ограничен длинной строки  в три колонки (27 у АТОЛ)
        /// </summary>
        public void PrintTextFixPosition(string a_left, string a_center, string a_right, bool a_bold = false)
        {
            // Each column is a third of the width, 16 for a width of 50. A left text over 14
            // characters is cut to 14 and followed by two spaces. The dropped part is not printed.
            var charColumnLength = GetCharLineLength() / 3;
            string str = a_left;
            char ch = ' ';
            if (str.Length > charColumnLength - 2)
            {
                str = str.Substring(0, charColumnLength - 2);
                str += new string(ch, 2);
            }
            else
            if (a_left.Length <= charColumnLength - 2)
            {
                str += new string(ch, charColumnLength - a_left.Length);
            }
            str += a_center;
            // The centre and right columns are padded to the column width but never truncated, so
            // long values push the line past the width.
            if (a_center.Length < charColumnLength)
            {
                str += new string(ch, charColumnLength - a_center.Length);
            }
            str += a_right;
            if (a_right.Length < charColumnLength)
            {
                str += new string(ch, charColumnLength - a_right.Length);
            }
            PrintString(str, bold: a_bold);
        }

        public void PrintLargeText(string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left)
        {
            // Large text is always printed bold as well.
            _Driver.PrintString(text, align, true, true);
        }

        /// <summary>
        /// Печатает QrCode
        /// </summary>
        public void PrintQrCode(string qr)
        {
            _Driver.PrintQrCode(qr);
        }

        /// <summary>
        /// Prints a complete non-fiscal document. The QR code and footer are skipped when null or
        /// empty. The footer follows the QR code.
        /// </summary>
        public void PrintCheckMultiline(string text, string qr, string footer)
        {
            OpenCheck(null);
            PrintTextMultiline(text);
            if (!string.IsNullOrEmpty(qr))
            {
                PrintQrCode(qr);
            }
            if (!string.IsNullOrEmpty(footer))
            {
                PrintTextMultiline(footer);
            }
            CloseCheck(null);
        }

        public void PrintTextMultiline(string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left)
        {
            // Carriage returns are removed so that CRLF and LF both split lines. Null text prints
            // one empty line, and a trailing newline prints an empty last line.
            foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                PrintString(line, align);
            }
        }

        /// <summary>
        /// The template is filled by Printer.TemplateHelper.FillTemplate and the result is printed
        /// line by line as one document.
        /// </summary>
        public void PrintCheckMultilineTemplate<T>(Printer.TemplateValues values, T template)
        {
            OpenCheck(null);
            PrintTextMultiline(Printer.TemplateHelper.FillTemplate(values, template));
            CloseCheck(null);
        }
    }
}
