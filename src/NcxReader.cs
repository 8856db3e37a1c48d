/*
 * Turns an NCX table of contents into nested HTML divs. LoadNcxAsync wraps the task-based loader
 * as a Windows Runtime async operation. The loader reads the file from the book's folder, parses
 * it and walks the top-level navPoints of navMap, and AddNavPointHtml emits one navpoint div per
 * navPoint and recurses into children. Any failure along the way yields the same null result as a
 * missing table of contents.
 */
using System;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Windows.Storage;

using System.Threading.Tasks;
using Windows.Foundation;

namespace Scriptorium
{
    public sealed class NcxReader
    {
        /// <summary>
        /// Namespace that every NCX element name is qualified with; elements outside it are not
        /// found by the lookups below.
        /// </summary>
        private const string ns = "http://www.daisy.org/z3986/2005/ncx/";

        private static string GetText(XElement ncxXml)
        {
            XElement text = ncxXml.Element(XName.Get("text", ns));
            // Returns an empty string when the element has no text child.
            return text != null ? text.Value : "";
        }

        private static void AddNavPointHtml(StringBuilder ncxHtmlBuilder, XElement navPointXml)
        {
            XElement contentXml = navPointXml.Element(XName.Get("content", ns));
            XElement navLabel = navPointXml.Element(XName.Get("navLabel", ns));

            // Each navPoint becomes an outer navpoint div holding a navpoint-link div, titled with
            // the HTML-encoded src and containing the encoded label text, followed by an optional
            // sublist of child navpoints.
            ncxHtmlBuilder.Append("<div class='navpoint'>");
            ncxHtmlBuilder.Append("<div class='navpoint-link' title='");
            if (contentXml != null)
            {
                XAttribute urlAttribute = contentXml.Attribute("src");
                if (urlAttribute != null)
                {
                    ncxHtmlBuilder.Append(WebUtility.HtmlEncode(urlAttribute.Value));
                }
            }
            ncxHtmlBuilder.Append("'>");
            if (navLabel != null)
            {
                ncxHtmlBuilder.Append(WebUtility.HtmlEncode(GetText(navLabel)));
            }
            ncxHtmlBuilder.Append("</div>");
            bool hasSubSection = false;
            foreach (XElement childXml in navPointXml.Elements(XName.Get("navPoint", ns)))
            {
                // The sublist wrapper opens on the first child only, so leaf navPoints get no
                // empty sublist div.
                if (!hasSubSection)
                {
                    hasSubSection = true;
                    ncxHtmlBuilder.Append("<div class='navpoint-sublist'>");
                }
                AddNavPointHtml(ncxHtmlBuilder, childXml);
            }
            if (hasSubSection)
            {
                ncxHtmlBuilder.Append("</div>");
            }
            ncxHtmlBuilder.Append("</div>");
        }

        public static Windows.Foundation.IAsyncOperation<String> LoadNcxAsync(StorageFolder libraryFolder, String bookKey, String tableOfContents)
        {
            HtmlBridge.InStr(ref bookKey, ref tableOfContents);
            // The cancellation token is not passed on, so once started the load runs to
            // completion.
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(( ct ) => LoadNcxAsync_private(libraryFolder, bookKey, tableOfContents));
        }
        private static async Task<String> LoadNcxAsync_private(StorageFolder libraryFolder, String bookKey, String tableOfContents)
        {
            if (tableOfContents == null)
            {
                return HtmlBridge.OutStr(null);
            }
            // Make path match folder format used by file system.
            tableOfContents = tableOfContents.Replace("/", "\\");
            try
            {
                StorageFolder bookFolder = await libraryFolder.GetFolderAsync(bookKey);
                StorageFile ncxFile = await bookFolder.GetFileAsync(tableOfContents);
                String ncxText = await FileIO.ReadTextAsync(ncxFile);
                XElement ncxRoot = XDocument.Parse(ncxText).Root;
                XElement navMap = ncxRoot.Element(XName.Get("navMap", ns));
                StringBuilder ncxHtmlBuilder = new StringBuilder();
                // A file without navMap gives an empty string rather than null.
                if (navMap != null)
                {
                    foreach (XElement navPoint in navMap.Elements(XName.Get("navPoint", ns)))
                    {
                        AddNavPointHtml(ncxHtmlBuilder, navPoint);
                    }
                }
                return HtmlBridge.OutStr(ncxHtmlBuilder.ToString());
            }
            catch (Exception)
            {
                AnalyticsTracker.CountError(73);
                return HtmlBridge.OutStr(null);
            }
        }
    }
}
