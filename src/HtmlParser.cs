using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using HtmlAgilityPack;

namespace Scriptorium
{
    /// <summary>
    /// Reads HTML that is not well-formed XML (MOBI's generated content.html, broken XHTML items):
    /// HtmlAgilityPack repairs the tree and writes it as XML, and XDocument reads that back. The
    /// result looks like a parsed XHTML item: an html root holding a body, in the XHTML namespace.
    /// </summary>
    internal static class HtmlParser
    {
        private const string xhtmlNamespace = "http://www.w3.org/1999/xhtml";
        private const string svgNamespace = "http://www.w3.org/2000/svg";
        private const string xlinkNamespace = "http://www.w3.org/1999/xlink";

        /// <summary>
        /// Returns null when even the repaired text does not parse as XML, as ReadXml does for a
        /// failed XML parse.
        /// </summary>
        internal static XDocument ParseHtml(string html)
        {
            HtmlSchema.InitializeTables();

            HtmlDocument document = new HtmlDocument();
            document.OptionOutputAsXml = true;
            // Keeps "idx:entry" as a prefixed name instead of "_idx3a_entry"; the prefixes get
            // declared below.
            document.OptionPreserveXmlNamespaces = true;
            // The syntax check only fills ParseErrors, which nobody reads, and makes the parse of a
            // page full of unclosed <p> quadratic: minutes for a large MOBI instead of seconds.
            document.OptionCheckSyntax = false;
            document.LoadHtml(RemoveNonXmlCharacters(html));

            HtmlNode root = EnsureHtmlAndBody(document);
            PrepareNodes(root);
            if (root.Attributes["xmlns"] == null)
            {
                root.SetAttributeValue("xmlns", xhtmlNamespace);
            }
            DeclarePrefixes(root);

            StringWriter xml = new StringWriter();
            document.Save(xml);

            XDocument xdoc;
            try
            {
                xdoc = XDocument.Parse(xml.ToString(), LoadOptions.PreserveWhitespace);
            }
            catch (XmlException)
            {
                return null;
            }

            UnwrapRawText(xdoc);
            return xdoc;
        }

        /// <summary>
        /// The XML writer wraps the whole document in a span when the top level holds more than
        /// one node, and a fragment has no body for the converters to find. So everything beside
        /// the html element (doctype, comments, a fragment's own nodes) moves into its body, in
        /// order, and an html element or body that is missing is made, the way a browser implies
        /// them.
        /// </summary>
        private static HtmlNode EnsureHtmlAndBody(HtmlDocument document)
        {
            HtmlNode top = document.DocumentNode;
            HtmlNode html = top.Element("html");
            if (html == null)
            {
                html = document.CreateElement("html");
            }

            HtmlNode body = html.Element("body");
            if (body == null)
            {
                body = document.CreateElement("body");
                foreach (HtmlNode node in html.ChildNodes.ToList())
                {
                    if (node.Name != "head")
                    {
                        node.Remove();
                        body.AppendChild(node);
                    }
                }
                html.AppendChild(body);
            }

            List<HtmlNode> beforeHtml = new List<HtmlNode>();
            bool htmlSeen = false;
            foreach (HtmlNode node in top.ChildNodes.ToList())
            {
                node.Remove();
                if (node == html)
                {
                    htmlSeen = true;
                }
                else if (htmlSeen)
                {
                    body.AppendChild(node);
                }
                else
                {
                    beforeHtml.Add(node);
                }
            }
            for (int i = beforeHtml.Count - 1; i >= 0; i--)
            {
                body.PrependChild(beforeHtml[i]);
            }

            top.AppendChild(html);
            return html;
        }

        /// <summary>
        /// The XML writer escapes every '&amp;' that does not start amp, lt, gt or quot, so a
        /// character reference such as "&amp;#160;" (which is what ReadXml passes in for &amp;nbsp;)
        /// would come out as text. Text and attribute values are therefore decoded here and
        /// re-escaped in the four forms the writer leaves alone. Comments, the doctype among them,
        /// are dropped: the converters skip them and "--" inside one breaks the XML. Attributes
        /// whose names XML cannot hold are dropped too, and an unprefixed svg gets its namespace.
        /// </summary>
        private static void PrepareNodes(HtmlNode parent)
        {
            foreach (HtmlNode node in parent.ChildNodes.ToList())
            {
                switch (node.NodeType)
                {
                    case HtmlNodeType.Comment:
                        node.Remove();
                        break;

                    case HtmlNodeType.Text:
                        // script, style, title and textarea are written as CDATA; UnwrapRawText
                        // deals with them after the parse.
                        if (!HtmlNode.IsCDataElement(parent.Name))
                        {
                            HtmlTextNode textNode = (HtmlTextNode)node;
                            textNode.Text = DecodeEntities(textNode.Text).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                        }
                        break;

                    case HtmlNodeType.Element:
                        if (!IsXmlName(node.Name))
                        {
                            node.Name = "span";
                        }
                        foreach (HtmlAttribute attribute in node.Attributes.ToList())
                        {
                            if (!IsXmlName(attribute.Name))
                            {
                                attribute.Remove();
                                continue;
                            }
                            attribute.Value = DecodeEntities(attribute.Value).Replace("&", "&amp;");
                            // The writer escapes '"' but not '\'', so values are always double-quoted
                            attribute.QuoteType = AttributeValueQuote.DoubleQuote;
                        }
                        if (node.Name == "svg" && node.Attributes["xmlns"] == null)
                        {
                            node.SetAttributeValue("xmlns", svgNamespace);
                        }
                        PrepareNodes(node);
                        break;
                }
            }
        }

        /// <summary>
        /// Declares on the root every prefix used in an element or attribute name (idx: and mbp:
        /// in MOBI dictionaries, o: in Word pages, svg: and xlink: where MobiBook did not declare
        /// them). A prefix declared somewhere in the page keeps that namespace; svg and xlink get
        /// theirs; any other gets a placeholder, which is enough for the parser.
        /// </summary>
        private static void DeclarePrefixes(HtmlNode root)
        {
            Dictionary<string, string> namespaces = new Dictionary<string, string>();
            namespaces["svg"] = svgNamespace;
            namespaces["xlink"] = xlinkNamespace;
            HashSet<string> usedPrefixes = new HashSet<string>();

            foreach (HtmlNode node in root.DescendantsAndSelf())
            {
                if (node.NodeType != HtmlNodeType.Element)
                {
                    continue;
                }
                AddPrefix(node.Name, usedPrefixes);
                foreach (HtmlAttribute attribute in node.Attributes)
                {
                    if (attribute.Name.StartsWith("xmlns:"))
                    {
                        namespaces[attribute.Name.Substring("xmlns:".Length)] = attribute.Value;
                    }
                    else
                    {
                        AddPrefix(attribute.Name, usedPrefixes);
                    }
                }
            }

            foreach (string prefix in usedPrefixes)
            {
                if (root.Attributes["xmlns:" + prefix] == null)
                {
                    string namespaceName;
                    if (!namespaces.TryGetValue(prefix, out namespaceName) || namespaceName == "")
                    {
                        namespaceName = "urn:unknown-prefix:" + prefix;
                    }
                    root.SetAttributeValue("xmlns:" + prefix, namespaceName);
                }
            }
        }

        private static void AddPrefix(string name, HashSet<string> usedPrefixes)
        {
            int colon = name.IndexOf(':');
            if (colon > 0)
            {
                // xml: is bound already and xmlns: declares rather than uses
                string prefix = name.Substring(0, colon);
                if (prefix != "xml" && prefix != "xmlns")
                {
                    usedPrefixes.Add(prefix);
                }
            }
        }

        /// <summary>
        /// The writer puts the content of script, style, title and textarea in
        /// "\r\n//&lt;![CDATA[\r\n" ... "\r\n//]]&gt;//\r\n", escaped as text. This takes the
        /// content back out, unescaped, as the element's only text.
        /// </summary>
        private static void UnwrapRawText(XDocument xdoc)
        {
            foreach (XCData data in xdoc.DescendantNodes().OfType<XCData>().ToList())
            {
                if (data.Parent == null)
                {
                    continue;
                }
                string text = data.Value;
                if (text.StartsWith("\n"))
                {
                    text = text.Substring(1);
                }
                if (text.EndsWith("\n//"))
                {
                    text = text.Substring(0, text.Length - "\n//".Length);
                }
                data.Parent.Value = DecodeEntities(text);
            }
        }

        /// <summary>
        /// Replaces character references by their characters; unknown names stay as they are. A
        /// code XML cannot hold (0, a control character) becomes U+FFFD, as in a browser.
        /// </summary>
        private static string DecodeEntities(string text)
        {
            if (text.IndexOf('&') < 0)
            {
                return text;
            }

            // The text itself passed RemoveNonXmlCharacters, so only a decoded code can fail here;
            // WebUtility decodes no lone surrogate, so a surrogate here is half of a pair.
            return new string(WebUtility.HtmlDecode(text).Select(c => XmlConvert.IsXmlChar(c) || char.IsSurrogate(c) ? c : '\uFFFD').ToArray());
        }

        /// <summary>
        /// Drops characters that XML 1.0 does not allow (control characters, lone surrogates);
        /// MOBI text can hold them and the XML parser would refuse the whole page.
        /// </summary>
        private static string RemoveNonXmlCharacters(string text)
        {
            StringBuilder result = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (XmlConvert.IsXmlChar(c))
                {
                    if (result != null)
                    {
                        result.Append(c);
                    }
                }
                else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], c))
                {
                    if (result != null)
                    {
                        result.Append(c).Append(text[i + 1]);
                    }
                    i++;
                }
                else if (result == null)
                {
                    // First bad character: copy what came before it and go on from here
                    result = new StringBuilder(text, 0, i, text.Length);
                }
            }
            return (result == null) ? text : result.ToString();
        }

        /// <summary>
        /// A name XML accepts: one or two NCNames joined by a colon.
        /// </summary>
        private static bool IsXmlName(string name)
        {
            string[] parts = name.Split(':');
            if (parts.Length > 2)
            {
                return false;
            }
            foreach (string part in parts)
            {
                if (part.Length == 0 || !XmlConvert.IsStartNCNameChar(part[0]))
                {
                    return false;
                }
                for (int i = 1; i < part.Length; i++)
                {
                    if (!XmlConvert.IsNCNameChar(part[i]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
