using System.Collections.Generic;
using System.Linq;

namespace KKMAgent.KKM
{
    /// <summary>
    /// Text helpers for codes typed by a scanner in the wrong keyboard layout.
    /// </summary>
    public static class HttpServer
    {
        public enum EnumLanguage
        {
            Latin,
            Cyrillic
        }

        /// <summary>
        /// The character the Russian keyboard layout gives on a key to the one the Latin layout
        /// gives on the same key: the letters, and the signs the two layouts place differently
        /// (a '?' scanned in the Russian layout arrives as ',').
        /// </summary>
        public static readonly Dictionary<char, char> CyrillicToLatinMap = BuildLayoutMap(
            "йцукенгшщзхъфывапролджэячсмитьбюёЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮЁ\"№;:?/.,",
            "qwertyuiop[]asdfghjkl;'zxcvbnm,.`QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>~@#$^&|/?");

        /// <summary>
        /// True when the text holds at least one letter of the given alphabet.
        /// </summary>
        public static bool ContainsBothCyrillicAndLatin(string text, EnumLanguage language)
        {
            if (language == EnumLanguage.Latin)
                return text.Any(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));
            return text.Any(c => c >= '\u0400' && c <= '\u04FF');
        }

        /// <summary>
        /// Replaces each character found in the map with its Latin counterpart.
        /// </summary>
        public static string ReplaceCyrillicWithLatin(string text, Dictionary<char, char> map)
        {
            return new string(text.Select(c => map.TryGetValue(c, out char latin) ? latin : c).ToArray());
        }

        private static Dictionary<char, char> BuildLayoutMap(string cyrillic, string latin)
        {
            var map = new Dictionary<char, char>();
            for (int i = 0; i < cyrillic.Length; i++)
                map[cyrillic[i]] = latin[i];
            return map;
        }
    }
}
