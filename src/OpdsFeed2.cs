/*
 * Loads an OPDS catalog document over the network and turns it into a feed object holding the
 * feed's metadata, its entries and its links sorted into free acquisition, paid acquisition,
 * navigation and foreign lists. LoadFeedAsync is the Windows Runtime entry point. It resolves the
 * URL and builds the sources registry feed locally. For any other URL it downloads without cache,
 * parses through ParseSafe and builds the feed in the constructor. ParseSafe repairs undeclared
 * namespace prefixes and falls back to a synthetic error feed, so a malformed document still
 * yields a feed, while RequestOpdsUrlAsync returns null on any failure. After construction, a
 * "next" navigation link, if present, is appended as an extra entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class OpdsFeed2
    {

        private string url;
        private string id;
        private string updated;
        private string title;
        private string icon;

        /// <summary>
        /// Filled by OpdsLink.ParseLink from the feed root's own link children; each non-image link
        /// lands in exactly one of these four lists.
        /// </summary>
        private List<OpdsLink> freeAcquisitionLinks;
        private List<OpdsLink> paidAcquisitionLinks;
        private List<OpdsLink> navigationLinks;
        private List<OpdsLink> foreignLinks;
        private List<OpdsEntry> entries;
        private XDocument xml;
        private bool hasAcquisitionEntries;
        /// <summary>
        /// Collect feed-level image and thumbnail hrefs keyed by mimetype; ParseLink adds to these
        /// instead of creating link objects for image relations.
        /// </summary>
        private OpdsImage image;
        private OpdsImage thumbnail;

        /// <summary>
        /// Route constants for the registry pseudo-URL and the app's view pages.
        /// </summary>
        public static string OpdsSourcesRegistryUri { get { return "bbr://OpdsSourcesRegistry/"; } }
        public static string OpdsViewPage { get { return "/views/opdsView/opdsView.html"; } }
        public static string OpdsRegistryViewPage { get { return "/views/opdsRegistryView/opdsRegistryView.html"; } }
        public static string OpdsSourceViewPage { get { return "/views/opdsSourceView/opdsSourceView.html"; } }
        public static string ReadingviewPage { get { return "/views/readingview/readingview.html"; } }

        public static Windows.Foundation.IAsyncOperation<OpdsFeed2> LoadFeedAsync(StorageFolder libraryFolder, string sourceUrl)
        {
            // sourceUrl is passed by reference, so whatever HtmlBridge.InStr does to it is what
            // the async work receives.
            HtmlBridge.InStr(ref sourceUrl);
            // AsyncInfo.Run wraps the Task so callers across the Windows Runtime boundary receive
            // an IAsyncOperation.
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((System.Threading.CancellationToken ct) => LoadFeedAsync_private(libraryFolder, sourceUrl));
        }

        async private static System.Threading.Tasks.Task<OpdsFeed2> LoadFeedAsync_private(StorageFolder libraryFolder, string url)
        {
            // Resolved before the registry check so the comparison below sees the absolute form.
            url = HrefResolver.EnsureAbsoluteHref(url, true);
            // The sources registry is not fetched over HTTP; its feed is built from the local
            // library folder.
            if (url == "bbr://opdssourcesregistry/")
            {
                return await OpdsRegistry.GetAsOpdsFeedAsync(libraryFolder);
            }

            // The download bypasses the cache; ParseSafe returns either the parsed, possibly
            // repaired document or an error-description feed, so invalid XML does not throw here.
            XDocument catalogXml = ParseSafe(await (await BookFileHelper.XhrNoCacheAsync(url)).Content.ReadAsStringAsync(), url);
            OpdsFeed2 feed = new OpdsFeed2(url, catalogXml);
            {
                // Adds a clickable entry for the first rel="next" navigation link so paging
                // through a catalog appears as a final entry; nothing is added when no such link
                // exists.
                feed.AddImpliedEntry(feed.GetNavigationLinkByRelation("next"), "catalogview_nextfeed_title", "catalogview_nextfeed_content");
            }
            return feed;
        }

        /// <summary>
        /// Retries parsing until it succeeds, patching one undeclared prefix per round. A root
        /// other than feed or entry is raised as an XmlException, so it reaches the same catch and
        /// ends in the error feed.
        /// </summary>
        private static XDocument ParseSafe(string xml, string url)
        {
            while (true)
            {
                try
                {
                    XDocument doc = XDocument.Parse(xml);
                    if (doc.Root.Name.LocalName != "feed" && doc.Root.Name.LocalName != "entry")
                    {
                        throw new XmlException("feed tag is epxpected as a root for OPDS feed");
                    }

                    return doc;
                }
                catch (XmlException exception)
                {
                    AnalyticsTracker.CountError(89);
                    // Example: a message beginning 'dc' is an undeclared prefix gives start 0 and
                    // end 3, so the extracted prefix is "dc".
                    if (exception.Message.Contains("' is an undeclared prefix"))
                    {
                        int start = exception.Message.IndexOf('\'');
                        if (start >= 0)
                        {
                            int end = exception.Message.IndexOf('\'', start + 1);
                            if (end > 0)
                            {
                                string prefix = exception.Message.Substring(start + 1, end - start - 1);
                                // Find the end of the root start tag: a '>' preceded by '?' closes
                                // an XML declaration or processing instruction, so the search
                                // moves on. For <?xml version="1.0"?><feed> the first '>' is
                                // skipped and the one closing <feed> is used.
                                int rootFeedIndex = xml.IndexOf('>');
                                while (xml[rootFeedIndex - 1] == '?')
                                {
                                    rootFeedIndex = xml.IndexOf('>', rootFeedIndex + 1);
                                    if (rootFeedIndex < 0)
                                    {
                                        break;
                                    }
                                }
                                if (rootFeedIndex > 0)
                                {
                                    // A placeholder namespace declaration is inserted just before
                                    // that '>', making the prefix legal; the loop then parses
                                    // again.
                                    xml = xml.Substring(0, rootFeedIndex) + " xmlns:" + prefix + "=\"Unknown Xml Schema\"" + xml.Substring(rootFeedIndex);
                                    continue;
                                }
                            }
                        }
                    }
                    // Any other XmlException, or a prefix that cannot be patched, yields the
                    // synthetic not-available feed instead of throwing.
                    return GetErrorDescriptionFeed(url);
                }
            }
        }

        /// <summary>
        /// Unlike LoadFeedAsync, this parses without prefix repair. It reports every failure as
        /// null, including network errors and a root other than feed or entry.
        /// </summary>
        internal static async System.Threading.Tasks.Task<OpdsFeed2> RequestOpdsUrlAsync(string url)
        {
            try
            {
                string xml = await (await BookFileHelper.XhrNoCacheAsync(url)).Content.ReadAsStringAsync();
                XDocument feedXml = XDocument.Parse(xml);
                string rootTag = feedXml.Root.Name.LocalName;
                if (rootTag != "feed" && rootTag != "entry")
                {
                    return null;
                }
                return new OpdsFeed2(url, feedXml);
            }
            catch (Exception)
            {
                AnalyticsTracker.CountError(90);
            }
            return null;
        }

        /// <summary>
        /// Walks only the root's direct children. Metadata elements fill the fields, link elements
        /// are sorted by ParseLink, and entry elements become OpdsEntry objects; a repeated
        /// metadata element keeps its last value.
        /// </summary>
        internal OpdsFeed2(string url, XDocument feedXml)
        {
            this.url = url;
            this.xml = feedXml;
            this.image = new OpdsImage();
            this.thumbnail = new OpdsImage();
            this.freeAcquisitionLinks = new List<OpdsLink>();
            this.paidAcquisitionLinks = new List<OpdsLink>();
            this.navigationLinks = new List<OpdsLink>();
            this.foreignLinks = new List<OpdsLink>();
            this.hasAcquisitionEntries = false;
            this.entries = new List<OpdsEntry>();

            foreach (XElement element in feedXml.Root.Elements())
            {
                string tag = element.Name.LocalName;
                switch (tag)
                {
                    case "id":
                        this.id = element.Value;
                        break;
                    case "title":
                        this.title = element.Value;
                        break;
                    case "updated":
                        this.updated = element.Value;
                        break;
                    case "icon":
                        this.icon = element.Value;
                        break;

                    case "link":
                        OpdsLink.ParseLink(element, this.freeAcquisitionLinks, this.paidAcquisitionLinks, this.navigationLinks, this.foreignLinks, this.image, this.thumbnail);
                        break;

                    case "entry":
                        OpdsEntry entry = new OpdsEntry(this, element);
                        // One acquisition entry is enough to mark the whole feed as having
                        // acquisition items.
                        if (entry.IsAcquisitionEntry)
                        {
                            this.hasAcquisitionEntries = true;
                        }

                        this.entries.Add(entry);

                        break;
                }
            }

            // A document whose root is a single entry is treated as a feed of one entry; its own
            // id, title and links were already read by the loop above.
            if (feedXml.Root.Name.LocalName == "entry")
            {
                OpdsEntry entryElement = new OpdsEntry(this, feedXml.Root);
                this.entries.Add(entryElement);
            }

            // A blank or missing title falls back to the localized untitled text.
            if (string.IsNullOrWhiteSpace(this.title))
            {
                this.title = LocalizationService.GetString("catalogview_untitled");
            }

        }

        internal string Url { get { return url; } }

        internal string Title { get { return title; } }
        internal List<OpdsEntry> Entries { get { return entries; } }
        internal bool HasAcquisitionItems { get { return hasAcquisitionEntries; } }

        /// <summary>
        /// Returns the first navigation link, in document order, whose rel matches exactly, or
        /// null.
        /// </summary>
        private OpdsLink GetNavigationLinkByRelation(string relation)
        {
            for (int i = 0; i < this.navigationLinks.Count; i++)
            {
                OpdsLink link = this.navigationLinks[i];
                if (link.Rel == relation)
                {
                    return link;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds an Atom entry as text that points at the given link and uses a packaged button
        /// image, then appends it after the feed's own entries. Only the href is escaped; if the
        /// localized text or mimetype breaks the XML, the parse failure is counted and no entry is
        /// added.
        /// </summary>
        private void AddImpliedEntry(OpdsLink feedLink, string titleCode, string contentCode)
        {
            if (feedLink != null)
            {
                string entryTag =
                "<entry>" +
                  "<title>" + LocalizationService.GetString(titleCode) + "</title>" +
                  "<id>NEXT_SIBLING_FEED</id>" +
                  "<summary></summary>" +
                  "<link href=\"" + XmlHelpers.Entititize(feedLink.Href) + "\" type=\"" + feedLink.Mimetype + "\" />" +
                  "<link href=\"ms-appx-web:///images/catalogs/buttonNextSiblingFeed.png\" rel=\"" + OpdsLink.relImage + "\" type=\"" + OpdsLink.typeImagePng + "\" />" +
                  "<content type=\"text\">" + LocalizationService.GetString(contentCode) + "</content>" +
                "</entry>";
                try
                {
                    XElement entryElement = XDocument.Parse(entryTag).Root;
                    OpdsEntry entry = new OpdsEntry(this, entryElement);
                    this.entries.Add(entry);
                }
                catch (Exception)
                {
                    AnalyticsTracker.CountError(11);
                }
            }
        }

        /// <summary>
        /// Builds a fixed Atom feed whose single entry shows the localized not-available text and
        /// the escaped URL, so the view can display the failure like an ordinary feed.
        /// </summary>
        private static XDocument GetErrorDescriptionFeed(string url)
        {
            return XDocument.Parse(
              "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
              "<feed xml:lang=\"en\" xmlns=\"http://www.w3.org/2005/Atom\">" +
              "  <id>NOT AVAILABLE</id>" +
              "  <title>" + LocalizationService.GetString("catalogview_notAvailableTitle") + "</title>" +
              "  <content type=\"text\">"  + LocalizationService.GetString("catalogview_notAvailableDescription") + "</content>" +
              "  <entry>" +
              "    <title>" + LocalizationService.GetString("catalogview_notAvailableTitle") + "</title>" +
              "    <id>NOT AVAILABLE</id>" +
              "    <content type=\"text\">URL: " + XmlHelpers.Entititize(url) + "</content>" +
              "    <summary>" + LocalizationService.GetString("catalogview_notAvailableDescription") + "</summary>" +
              "  </entry>" +
              "</feed>");
        }
    }
}
