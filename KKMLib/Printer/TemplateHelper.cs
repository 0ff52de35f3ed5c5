using KKMCommon;
using KKMLib.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KKMLib.Printer
{
    /// <summary>
    /// Finds the blank template in use and fills templates with values.
    /// </summary>
    public static class TemplateHelper
    {
        /// <summary>
        /// The template the BlankTemplate setting names (a file under Resources, or a URL downloaded
        /// there), with its content. A file name of one of the XmlTemplate files picks that template;
        /// any other gives Undefined.
        /// </summary>
        public static BlankCheckType GetBlankCheckType()
        {
            var path = DownloadFile.DownloadAndGetFullPath(AppSettings.GlobalParameters.BlankTemplate ?? "");
            var name = Path.GetFileName(path);
            return new BlankCheckType
            {
                Template = Enum.GetValues(typeof(XmlTemplate)).Cast<XmlTemplate>()
                    .FirstOrDefault(x => string.Equals(x.GetStringValue(), name, StringComparison.OrdinalIgnoreCase)),
                Content = string.IsNullOrEmpty(path) ? null : File.ReadAllText(path)
            };
        }

        /// <summary>
        /// The content of the generic receipt template (xml-check.xml).
        /// </summary>
        public static string GetXmlCheck()
        {
            return File.ReadAllText(DownloadFile.DownloadAndGetFullPath(XmlTemplate.Undefined.GetStringValue()));
        }

        /// <summary>
        /// The template's lines with the values put in, one text line each. The template is an
        /// XmlTemplate, a template's XML content, or its parsed items.
        /// </summary>
        public static string FillTemplate<T>(TemplateValues values, T template)
        {
            List<BlankConfigItem> items;
            switch (template)
            {
                case List<BlankConfigItem> list: items = list; break;
                case XmlTemplate xmlTemplate: items = BlankConfig.GetFromString(File.ReadAllText(DownloadFile.DownloadAndGetFullPath(xmlTemplate.GetStringValue()))); break;
                case string content: items = BlankConfig.GetFromString(content); break;
                default: throw new ArgumentException($"Шаблон типа {typeof(T).Name} не поддерживается");
            }
            return string.Join("\n", GetLines(values, items).Select(x => x.Right == null ? x.Text : $"{x.Text} {x.Right}"));
        }

        /// <summary>
        /// The printed lines of the items in order; Right is a value set against the right edge.
        /// </summary>
        internal static List<(BlankConfigItem Item, string Text, string Right)> GetLines(TemplateValues values, List<BlankConfigItem> items)
        {
            var lines = new List<(BlankConfigItem Item, string Text, string Right)>();
            foreach (var item in items)
            {
                if (item.Type == "text")
                {
                    lines.Add((item, item.Text ?? "", null));
                }
                else if (item.Type == nameof(TemplateValues.Products))
                {
                    foreach (var product in values.Products)
                    {
                        lines.Add((item, product.Name ?? "", null));
                        lines.Add((item, product.Quantity, product.Sum));
                    }
                }
                else if (typeof(TemplateValues).GetProperty(item.Type ?? "")?.GetValue(values) is string value && value != "")
                {
                    if (item.Text != null)
                    {
                        lines.Add((item, item.Text, value));
                    }
                    else
                    {
                        lines.AddRange(value.Replace("\r", "").Split('\n').Select(x => (item, x, (string)null)));
                    }
                }
            }
            return lines;
        }
    }

    /// <summary>
    /// The blank template in use and its XML content.
    /// </summary>
    public class BlankCheckType
    {
        /// <summary>Which template the file is; Undefined for any file but the known ones.</summary>
        public XmlTemplate Template { get; set; }
        /// <summary>The template's XML; null when the file could not be had.</summary>
        public string Content { get; set; }
    }
}
