using KKMCommon.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace KKMLib.Printer
{
    /// <summary>
    /// Reads a blank template: a &lt;blank&gt; element whose &lt;item&gt; elements are the blank's lines in
    /// print order.
    /// </summary>
    public static class BlankConfig
    {
        /// <summary>
        /// Parses the template's XML into its items.
        /// </summary>
        public static List<BlankConfigItem> GetFromString(string content)
        {
            return XDocument.Parse(content).Root.Elements("item").Select(x => new BlankConfigItem
            {
                Type = (string)x.Attribute("type"),
                Text = (string)x.Attribute("text"),
                Size = (float?)x.Attribute("size") ?? 10,
                Bold = (bool?)x.Attribute("bold") ?? false,
                Align = (KKmPrintStringAlign)Enum.Parse(typeof(KKmPrintStringAlign), (string)x.Attribute("align") ?? "left", true)
            }).ToList();
        }
    }

    /// <summary>
    /// One item of a blank template.
    /// </summary>
    public class BlankConfigItem
    {
        /// <summary>
        /// "text" prints Text; "Products" prints each product; any other type names a TemplateValues
        /// property whose value is printed, after Text as its label when Text is given.
        /// </summary>
        public string Type { get; set; }
        /// <summary>Fixed text, or the label of a value.</summary>
        public string Text { get; set; }
        /// <summary>Font size in points.</summary>
        public float Size { get; set; }
        /// <summary>Bold font.</summary>
        public bool Bold { get; set; }
        /// <summary>Alignment of a line that has no label.</summary>
        public KKmPrintStringAlign Align { get; set; }
    }
}
