using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using HtmlAgilityPack;

namespace Scriptorium
{
    /// <summary>
    /// What the converters need to know about HTML: the named character entities, and which
    /// attributes may stay on an element that goes into a book section.
    /// </summary>
    internal static class HtmlSchema
    {
        private const string svgNamespace = "http://www.w3.org/2000/svg";
        private const string mathMLNamespace = "http://www.w3.org/1998/Math/MathML";

        /// <summary>
        /// Entity name to its decimal character code, as text ("nbsp" gives "160"), so a reader can
        /// write "&amp;#" + code + ";" or parse the code. Names are case-sensitive. Null until
        /// InitializeTables runs.
        /// </summary>
        internal static Dictionary<string, string> entities;

        // Attributes that mean something to the rendering of book text; event handlers, scripting,
        // forms and frames are left out on purpose.
        private static readonly HashSet<string> htmlAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Core attributes; title also carries the data URL of an embedded img
            "id", "class", "style", "title", "lang", "dir",
            // Links and images
            "href", "name", "src", "alt", "type",
            // Size and alignment
            "width", "height", "align", "valign", "border", "hspace", "vspace", "clear",
            // Tables
            "colspan", "rowspan", "span", "cellpadding", "cellspacing", "frame", "rules", "summary",
            "scope", "headers", "abbr", "char", "charoff", "nowrap", "bgcolor",
            // Lists
            "start", "value", "reversed", "compact",
            // Old presentational markup (font, hr) and quotations
            "color", "face", "size", "noshade", "cite", "datetime",
        };

        /// <summary>
        /// Builds the tables once; later calls do nothing. The table is filled before it is
        /// published, so a reader on another thread sees null or the whole table.
        /// </summary>
        internal static void InitializeTables()
        {
            if (entities != null)
            {
                return;
            }

            // HtmlAgilityPack holds the HTML 4.01 entity sets (252 names) and apos from XML.
            Dictionary<string, string> table = new Dictionary<string, string>(HtmlEntity.EntityValue.Count);
            foreach (KeyValuePair<string, int> entity in HtmlEntity.EntityValue)
            {
                table[entity.Key] = entity.Value.ToString(CultureInfo.InvariantCulture);
            }
            entities = table;
        }

        /// <summary>
        /// Namespace declarations stay so prefixes such as xlink: keep their names when the section
        /// is written. SVG and MathML elements keep every attribute (viewBox, xlink:href, ...);
        /// their vocabulary is not listed here. Any other attribute in a namespace goes, except
        /// xml:lang and xml:space, and so does an unlisted one, on* handlers included.
        /// </summary>
        internal static bool IsHtmlAttribute(XElement element, XAttribute attribute)
        {
            if (attribute.IsNamespaceDeclaration)
            {
                return true;
            }

            string elementNamespace = element.Name.NamespaceName;
            if (elementNamespace == svgNamespace || elementNamespace == mathMLNamespace)
            {
                return true;
            }

            if (attribute.Name.Namespace == XNamespace.Xml)
            {
                return attribute.Name.LocalName == "lang" || attribute.Name.LocalName == "space";
            }

            if (attribute.Name.Namespace != XNamespace.None)
            {
                return false;
            }

            return htmlAttributes.Contains(attribute.Name.LocalName);
        }
    }
}
