using KKMCommon;
using KKMCommon.Messages;

namespace KKMLib.Logic
{
    /// <summary>
    /// Представляет интерфейс процессора печати текста.
    /// </summary>
    public interface ITextPrinter
    {
        /// <summary>
        /// Returns the fiscal driver this printer writes through.
        /// </summary>
        KKM.IKKMDriver GetDriver();

        /// <summary>
        /// Opens the receipt for the given print task; must come before any Print call for that
        /// task.
        /// </summary>
        void OpenCheck(KkmPrint task);
        /// <summary>
        /// Ends the receipt for the same task passed to OpenCheck.
        /// </summary>
        void CloseCheck(KkmPrint task);

        /// <summary>
        /// Печатает строку по выбранному выравниванию, стилю и размеру текста.
        /// </summary>
        /// <param name="caption">Текст.</param>
        /// <param name="align">Выравнивание.</param>
        /// <param name="bold">Полужирный текст</param>
        void PrintString(string caption, KKmPrintStringAlign align = KKmPrintStringAlign.Left, bool bold = false, bool isLarge = false);
        /// <summary>
        /// Печатает слева и справа, разделяя табуляцией.
        /// </summary>
        /// <param name="left">Текст слева.</param>
        /// <param name="right">Тест справа.</param>
        void PrintLeftAndRigth(string left, string right, bool spades = false);
        /// <summary>
        /// Печатает заданный символ по всей ширине чека.
        /// </summary>
        /// <param name="ch">Символ</param>
        void FillChar(char ch);

        /// <summary>
        /// Печатает крупный текст по выбранному типу выравнивания.
        /// </summary>
        /// <param name="text">Текст.</param>
        /// <param name="align">Тип выравнивания.</param>
        void PrintLargeText(string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left);
        /// <summary>
        /// Печатает крупный текст в строку, выравнивая левый текст по левой стороне, а правый - по правой.
        /// </summary>
        /// <param name="left">Текст слева.</param>
        /// <param name="right">Текст справа.</param>
        void PrintLargeTextLeftAndRight(string left, string right);
        /// <summary>
        /// Печатает крупный текст в строку, выравнивая левый текст по левой стороне, средний текст по центру, а правый - по правой.
        /// </summary>
        void PrintLargeTextLeftAndRightThird(string a_left, string a_center, string a_right);
        /// <summary>
        /// Same as PrintTextFixPosition, but the first column is printed in large text.
        /// </summary>
        void PrintTextFixPositionFirstColumnBig(string a_left, string a_center, string a_right, bool a_bold = false);
        /// <summary>
        /// Puts the three texts at fixed columns rather than spreading them across the line width.
        /// </summary>
        void PrintTextFixPosition(string a_left, string a_center, string a_right, bool a_bold = false);
        /// <summary>
        /// Prints the given text encoded as a QR code on the receipt.
        /// </summary>
        void PrintQrCode(string qr);

        /// <summary>
        /// Prints a whole non-fiscal check: each line of the text, the QR code and the footer when
        /// they are given; the check is closed and cut.
        /// </summary>
        void PrintCheckMultiline(string text, string qr, string footer);
        /// <summary>
        /// Prints each line of the text inside the check that is open.
        /// </summary>
        void PrintTextMultiline(string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left);
        /// <summary>
        /// Prints the template's lines with the values put in, as one non-fiscal check.
        /// </summary>
        void PrintCheckMultilineTemplate<T>(Printer.TemplateValues values, T template);
    }
}
