/*
 * Builds an HTML table string in one pass: ToHtmlTable writes the table tag, then calls Row once
 * for the header and once per item. Row asks Attributes for the tr attributes and for the cell
 * attributes. Every call gets the same style list, which Attributes filters afresh each time. A
 * row has as many cells as it has values, so header and body rows can differ in length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace SAPATCApiInvoke
{
    /// <summary>
    /// Renders a list as one HTML table: a header row, then one row per item with one cell per
    /// selector. Each table, tr, th and td element carries the classes and inline styles of the
    /// styles whose position is its own.
    /// </summary>
    public static class EnumerableExtension
    {
        /// <summary>
        /// Row lowercases these names to get the tag, so Th and Td must stay spelled as the th and
        /// td elements.
        /// </summary>
        public enum CustomTableStylePosition { Table, Tr, Th, Td }

        public class CustomTableStyle
        {
            public CustomTableStylePosition CustomTableStylePosition { get; set; }
            public Dictionary<string, string> InlineStyleValueList { get; set; }
            public List<string> ClassNameList { get; set; }
        }

        public static string ToHtmlTable<T>(this IEnumerable<T> list, List<string> headerList, List<CustomTableStyle> customTableStyles, params Func<T, object>[] columns)
        {
            var html = new StringBuilder("<table" + Attributes(customTableStyles, CustomTableStylePosition.Table) + ">");
            html.Append(Row(customTableStyles, CustomTableStylePosition.Th, headerList));
            foreach (var item in list)
            {
                // Convert.ToString turns a null selector result into an empty cell and any other
                // value into its string form.
                html.Append(Row(customTableStyles, CustomTableStylePosition.Td, columns.Select(column => Convert.ToString(column(item)))));
            }
            return html.Append("</table>").ToString();
        }

        private static string Row(List<CustomTableStyle> customTableStyles, CustomTableStylePosition cellPosition, IEnumerable<string> values)
        {
            string cell = cellPosition.ToString().ToLower();
            // Computed once per row and reused for every cell in it.
            string cellAttributes = Attributes(customTableStyles, cellPosition);
            return "<tr" + Attributes(customTableStyles, CustomTableStylePosition.Tr) + ">"
                + string.Concat(values.Select(value => "<" + cell + cellAttributes + ">" + WebUtility.HtmlEncode(value) + "</" + cell + ">"))
                + "</tr>";
        }

        private static string Attributes(List<CustomTableStyle> customTableStyles, CustomTableStylePosition position)
        {
            var own = customTableStyles.Where(style => style.CustomTableStylePosition == position).ToList();
            string classes = string.Join(" ", own.SelectMany(style => style.ClassNameList ?? new List<string>()));
            // Pairs from all styles at this position are joined in list order; for example {color:
            // red, width: 5px} gives color: red; width: 5px;.
            string inlineStyles = string.Join(" ", own.SelectMany(style => style.InlineStyleValueList ?? new Dictionary<string, string>())
                                                      .Select(pair => pair.Key + ": " + pair.Value + ";"));
            // An empty class or style list leaves that attribute out, and encoding keeps a quote
            // in a value from ending the attribute.
            return (classes.Length > 0 ? " class=\"" + WebUtility.HtmlEncode(classes) + "\"" : "")
                + (inlineStyles.Length > 0 ? " style=\"" + WebUtility.HtmlEncode(inlineStyles) + "\"" : "");
        }
    }
}
