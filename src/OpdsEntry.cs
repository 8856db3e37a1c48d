using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace Scriptorium
{
    /// <summary>
    /// One entry of a catalog feed: its title, authors and description as HTML, and its links
    /// sorted into free, paid, navigation and outside lists the same way as the feed's own links.
    /// </summary>
    internal sealed class OpdsEntry
    {

        private string title;
        private string authorName;
        private string contentHtml;
        private string summary;

        private List<OpdsLink> freeAcquisitionLinks;
        private List<OpdsLink> paidAcquisitionLinks;
        private List<OpdsLink> navigationLinks;
        private List<OpdsLink> foreignLinks;
        private OpdsImage image;
        private OpdsImage thumbnail;

        /// <summary>
        /// Children are matched on local name only: real feeds use the Atom namespace, while the
        /// entries built by AddImpliedEntry have none.
        /// </summary>
        internal OpdsEntry(OpdsFeed2 feed, XElement entry)
        {
            this.title = "";
            this.contentHtml = "";
            this.summary = "";
            this.freeAcquisitionLinks = new List<OpdsLink>();
            this.paidAcquisitionLinks = new List<OpdsLink>();
            this.navigationLinks = new List<OpdsLink>();
            this.foreignLinks = new List<OpdsLink>();
            this.image = new OpdsImage();
            this.thumbnail = new OpdsImage();

            List<string> authorNames = new List<string>();
            foreach (XElement element in entry.Elements())
            {
                string tag = element.Name.LocalName;
                switch (tag)
                {
                    case "title":
                        this.title = element.Value;
                        break;

                    case "author":
                        XElement name = element.ElementAnyNs("name");
                        if (name != null && !string.IsNullOrWhiteSpace(name.Value))
                        {
                            authorNames.Add(name.Value.Trim());
                        }
                        break;

                    case "content":
                        this.contentHtml = GetTextConstructAsHtml(element);
                        break;
                    case "summary":
                        this.summary = GetTextConstructAsHtml(element);
                        break;

                    case "link":
                        OpdsLink.ParseLink(element, this.freeAcquisitionLinks, this.paidAcquisitionLinks, this.navigationLinks, this.foreignLinks, this.image, this.thumbnail);
                        break;
                }
            }

            this.authorName = string.Join(", ", authorNames);
        }

        internal string Title { get { return title; } }
        internal string AuthorName { get { return authorName; } }

        /// <summary>
        /// Ready to insert into the page as it is: text content comes escaped.
        /// </summary>
        internal string ContentHtml { get { return contentHtml; } }
        internal string Summary { get { return summary; } }

        internal List<OpdsLink> FreeAcquisitionLinks { get { return freeAcquisitionLinks; } }

        /// <summary>
        /// A free or a paid acquisition link makes a book entry; it opens the detail pane instead
        /// of navigating, and marks the feed as holding acquisition items.
        /// </summary>
        internal bool IsAcquisitionEntry
        {
            get { return this.freeAcquisitionLinks.Count > 0 || this.paidAcquisitionLinks.Count > 0; }
        }

        /// <summary>
        /// The cover the catalog offers for the book, handed to the download so it can be saved
        /// beside the book: the full image if there is one, else the thumbnail, else null.
        /// </summary>
        internal string ExternalCoverUrl
        {
            get { return this.image.GetBestHref() ?? this.thumbnail.GetBestHref(); }
        }

        /// <summary>
        /// Without a cover of its own an entry shows the logo of the catalog it came from. This is
        /// a getter, not a field, because the logo lookup reads the current registry, which must
        /// be loaded by then.
        /// </summary>
        internal string ImageUrl
        {
            get { return this.ExternalCoverUrl ?? OpdsRegistry.GetCurrentOpdsLogo(); }
        }

        internal string ThumbnailUrl
        {
            get { return this.thumbnail.GetBestHref() ?? this.ImageUrl; }
        }

        /// <summary>
        /// A "subsection" link wins; otherwise the first navigation link, whatever its rel (the
        /// registry entries and the implied "next" entry have none); null when there is none.
        /// </summary>
        internal OpdsLink GetMainNavigationLink()
        {
            for (int i = 0; i < this.navigationLinks.Count; i++)
            {
                if (this.navigationLinks[i].Rel == OpdsLink.relSubsection)
                {
                    return this.navigationLinks[i];
                }
            }

            return (this.navigationLinks.Count > 0) ? this.navigationLinks[0] : null;
        }

        /// <summary>
        /// An Atom text construct as HTML, by its type attribute: "html" content is escaped markup
        /// that the XML parser has already unescaped; "xhtml" content is markup inside a div, so
        /// that div's inner XML is taken; anything else, the default "text" included, is plain
        /// text and gets escaped.
        /// </summary>
        private static string GetTextConstructAsHtml(XElement element)
        {
            string type = XmlHelpers.AttributeValue(element, "type", OpdsLink.typeText);
            switch (type)
            {
                case OpdsLink.typeHtml:
                case OpdsLink.typeTextHtml:
                    return element.Value;

                case OpdsLink.typeXhtml:
                case OpdsLink.typeTextXhtml:
                    XElement div = element.ElementAnyNs("div");
                    XElement container = (div != null) ? div : element;
                    StringBuilder html = new StringBuilder();
                    foreach (XNode node in container.Nodes())
                    {
                        html.Append(node.ToString(SaveOptions.DisableFormatting));
                    }
                    return html.ToString();

                default:
                    return XmlHelpers.Entititize(element.Value);
            }
        }
    }
}
