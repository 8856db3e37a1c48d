/*
 * Holds the OPDS vocabulary constants and turns an Atom link element into an OpdsLink. Each link
 * is filed into one of four caller-owned lists or, for image relations, into an OpdsImage instead.
 * Classification happens once in ParseLink through a fixed order of rel and mimetype tests. Those
 * tests set the acquisition, free and foreign flags that the read-only properties expose.
 * GetBookFormatNames separately maps a book mimetype to a format name and a localization key for
 * its load button.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Scriptorium
{
    internal sealed class OpdsLink
    {
        const string nsAtom = "http://www.w3.org/2005/Atom";

        // Dublin Core
        // http://dublincore.org/documents/dces/
        // http://dublincore.org/documents/dcmi-terms/
        // http://dublincore.org/groups/glam/20080530/ODS_Vocabulary_Mapping_Guide5.pdf
        const string nsOPDS = "http://opds-spec.org/2010/catalog";
        const string nsDC = "http://purl.org/dc/terms/";
        const string nsTHR = "http://purl.org/syndication/thread/1.0";

        // just example catalog name on http://opds-spec.org/registry
        const string flibusta = "flibusta";

        // mime-types for OPDS-schema types
        const string typeCatalog_AtomPart = "application/atom+xml";
        /// <summary>
        /// Fragments of mimetype parameters; they are matched with IndexOf, so their position
        /// within the type string does not matter.
        /// </summary>
        const string typeCatalog_TypeEntry = "type=entry";
        const string typeCatalog_ProfileCatalogPart = "profile=opds-catalog";
        const string typeCatalog_KindNavigationPart = "kind=navigation";
        const string typeCatalog_KindAcquisitionPart = "kind=acquisition";

        // OPDS Navigation document link rel values 
        const string relSelf = "self";
        const string relStart = "start";
        const string relNext = "next";
        internal const string relSubsection = "subsection";
        const string relSortNew = "http://opds-spec.org/sort/new";
        const string relSortPopular = "http://opds-spec.org/sort/popular";
        const string relFeatured = "http://opds-spec.org/featured";
        const string relRecommended = "http://opds-spec.org/recommended";
        const string relShelf = "http://opds-spec.org/shelf";
        const string relSubscriptions = "http://opds-spec.org/subscriptions";

        // OPDS facet link rel value and attributes
        const string relFacet = "http://opds-spec.org/facet";
        /// <summary>
        /// Prefixed attribute names handed to the XmlHelpers.AttributeAnyNs helpers when a facet
        /// link is built.
        /// </summary>
        const string attrActiveFacet = "opds:activeFacet";
        const string attrFacetGroup = "opds:facetGroup";
        const string attrCount = "thr:count";

        const string relSearch = "search";
        const string typeOpenSearchDescription = "application/opensearchdescription+xml";
        const string typeAtomXml = "application/atom+xml";

        // OSPD Acquisition feed link rel values
        const string relAcquisition = "http://opds-spec.org/acquisition";
        const string relAcquisitionOpenAccess = "http://opds-spec.org/acquisition/open-access";
        const string relAcquisitionBorrow = "http://opds-spec.org/acquisition/borrow";
        const string relAcquisitionSample = "http://opds-spec.org/acquisition/sample";
        const string relAcquisitionSubscribe = "http://opds-spec.org/acquisition/subscribe";
        const string relAcquisitionBuy = "http://opds-spec.org/acquisition/buy";

        // Atom feed regular link rel value 
        const string relAlternate = "alternate";

        // OPDS includes specific link relationship references for images. 
        // These should be used instead of the Atom 'icon' element. 
        // There are two link relationships recomended:
        // http://opds-spec.org/image
        // http://opds-spec.org/image/thumbnail
        internal const string relImage = "http://opds-spec.org/image";
        const string relImageThumbnail = "http://opds-spec.org/image/thumbnail";

        // these labels are not defined by OPDS standard but still found in some feed images links
        const string relImageStanza = "x-stanza-cover-image";
        const string relImageThumbnailStanza = "x-stanza-cover-image-thumbnail";

        internal const string typeText = "text";

        internal const string typeTextHtml = "text/html"; // not formal mimetypes
        internal const string typeTextXhtml = "text/xhtml"; // not formal mimetypes
        internal const string typeHtml = "html"; // not formal mimetypes
        internal const string typeXhtml = "xhtml"; // not formal mimetypes


        // acceptable images mimetypes
        internal const string typeImageJpg = "image/jpg"; // not formal mimetype
        internal const string typeImageJpeg = "image/jpeg";
        internal const string typeImageGif = "image/gif";
        internal const string typeImagePng = "image/png";

        // acceptable book mimetypes
        internal const string typeFb2Zip = "application/fb2+zip";        // document
        internal const string typeHtmlZip = "application/html+zip";      // portable document
        internal const string typeTxtZip = "application/txt+zip";        // portable document
        internal const string typeRtfZip = "application/rtf+zip";        // document
        internal const string typeEPubZip = "application/epub+zip";      // eBook, document
        internal const string typePdf = "application/pdf";                // document, but not zipped(?) - another pdf
        internal const string typePdfZip = "application/pdf+zip";        // portable document
        internal const string typeMobi = "application/x-mobipocket-ebook"; // eBook

        internal const string bookFormatFb2 = "fb2";
        internal const string bookFormatEpub = "epub";
        internal const string bookFormatMobi = "mobi";
        internal const string bookFormatPdf = "pdf";
        internal const string bookFormatTxtZip = "txtZip";
        internal const string bookFormatTxt = "txt";
        internal const string bookFormatHtml = "html";
        internal const string bookFormatHtmlZip = "htmlZip";
        internal const string bookFormatUnknown = "unknown";

        /// <summary>
        /// Fixed at construction; Prices is the only mutable collection, and ParseLink fills it
        /// from price children.
        /// </summary>
        internal readonly string Href;
        internal readonly string Mimetype;
        internal readonly string Rel;
        internal readonly string FacetGroup;
        internal readonly string ActiveFacet;
        internal readonly int Count;
        internal readonly List<OpdsPrice> Prices;

        /// <summary>
        /// ParseLink may replace the title with a localized fallback and is the only place the
        /// three flags are set, so a link created directly through the constructor keeps all three
        /// false.
        /// </summary>
        private string title;
        private bool isAcquisitionLink;
        private bool isFree;
        private bool isForeign;

        /// <summary>
        /// Returns true only for fb2 zip, epub, mobi, pdf, txt zip and plain text. The "html" type
        /// and every other type return false with format unknown, but they get different button
        /// keys. For example, application/html+zip falls to the default and gets
        /// catalogview_btn_loadHtmlZipBook.
        /// </summary>
        internal static bool GetBookFormatNames(string mimetype, out string bookFormatName, out string bookLoadCommand)
        {
            switch (mimetype)
            {
                case typeFb2Zip: bookFormatName = bookFormatFb2; bookLoadCommand = "catalogview_btn_loadFb2Book"; return true;
                case typeEPubZip: bookFormatName = bookFormatEpub; bookLoadCommand = "catalogview_btn_loadEpubBook"; return true;
                case typeMobi: bookFormatName = bookFormatMobi; bookLoadCommand = "catalogview_btn_loadMobiBook"; return true;
                case typePdf: bookFormatName = bookFormatPdf; bookLoadCommand = "catalogview_btn_loadPdfBook"; return true;
                case typeTxtZip: bookFormatName = bookFormatTxtZip; bookLoadCommand = "catalogview_btn_loadTextZipBook"; return true;
                case typeText: bookFormatName = bookFormatTxt; bookLoadCommand = "catalogview_btn_loadTextBook"; return true;
                case typeHtml: bookFormatName = bookFormatUnknown; bookLoadCommand = "catalogview_btn_loadHtmlBook"; return false;
                default: bookFormatName = bookFormatUnknown; bookLoadCommand = "catalogview_btn_loadHtmlZipBook"; return false;
            }
        }

        /// <summary>
        /// Prices starts empty; in ParseLink the facet values come from attributes, and a missing
        /// count arrives as 0.
        /// </summary>
        internal OpdsLink(
          string href,
          string type,
          string rel,
          string title,
          string facetGroup,
          string activeFacet,
          int count)
        {
            this.Href = href;
            this.Mimetype = type;
            this.Rel = rel;
            this.title = title;
            this.FacetGroup = facetGroup;
            this.ActiveFacet = activeFacet;
            this.Count = count;
            this.Prices = new List<OpdsPrice>();
        }

        internal string Title { get { return title; } }

        internal bool IsAcquisitionLink { get { return isAcquisitionLink; } }

        internal bool IsFree { get { return isFree; } }

        internal bool IsForeign { get { return isForeign; } }

        /// <summary>
        /// Returns null for links without an href and for image links. Every other link is returned
        /// and added to exactly one of the four lists, chosen by the first matching test below, so
        /// reordering the tests changes classification.
        /// </summary>
        internal static OpdsLink ParseLink(XElement linkElement, List<OpdsLink> freeAcquisitionLinks, List<OpdsLink> paidAcquisitionLinks, List<OpdsLink> navigationLinks, List<OpdsLink> foreignLinks, OpdsImage feedImage, OpdsImage feedThumbnail)
        {
            string href = XmlHelpers.AttributeValue(linkElement, "href", "");
            if (string.IsNullOrWhiteSpace(href))
            {
                return null;
            }
            if(href.StartsWith("http://http//"))
            { // hack for Flibusta.net RSS error
                href = "http://" + href.Substring("http://http//".Length);
            }

            // Resolved before classification so the stored href is absolute.
            href = HrefResolver.EnsureAbsoluteHref(href, false);

            string type = XmlHelpers.AttributeValue(linkElement, "type", "");
            // Any type containing "pdf" after its first character is rewritten to application/pdf.
            // For example, application/pdf+zip becomes application/pdf, while a type beginning
            // with "pdf" is left as is.
            if (!string.IsNullOrWhiteSpace(type) && type.IndexOf(bookFormatPdf) > 0) // workaround at least for xml.lib provider
            {
                type = typePdf;
            }

            string title = XmlHelpers.AttributeValue(linkElement, "title", "");
            string rel = XmlHelpers.AttributeValue(linkElement, "rel", "");
            // Image relations are not links to follow: the href is recorded under its mimetype in
            // the image or thumbnail holder, and no link object is returned.
            if (rel == relImage
                || rel == relImageStanza)
            {
                feedImage.Add(type, href);
                return null;
            }
            else if (rel == relImageThumbnail
                || rel == relImageThumbnailStanza)
            {
                feedThumbnail.Add(type, href);
                return null;
            }

            OpdsLink link = new OpdsLink(
              href,
              type,
              rel, 
              title,
              
              XmlHelpers.AttributeAnyNsValue(linkElement, attrFacetGroup),
              XmlHelpers.AttributeAnyNsValue(linkElement, attrActiveFacet),
              XmlHelpers.AttributeAnyNsIntValue(linkElement, attrCount, 0)
            );

            // Only price children whose text parses as an invariant-culture number are kept;
            // "1,299.50" yields 1299.5, and a non-numeric price is skipped silently. A missing
            // currencycode is stored as an empty string.
            foreach (XElement element in linkElement.Elements())
            {
                double priceValue;
                if (element.Name.LocalName == "price" && double.TryParse(element.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out priceValue))
                {
                    link.Prices.Add(new OpdsPrice(XmlHelpers.AttributeValue(element, "currencycode", ""), priceValue));
                }
            }

            // An untitled link gets a localized label: the paid-book text when it carries a price,
            // otherwise the related-link text formatted with its rel.
            if (string.IsNullOrWhiteSpace(link.title))
            {
                if (link.Prices.Count > 0)
                {
                    link.title = LocalizationService.GetString("catalogview_paidBook");
                }
                else
                {
                    link.title = LocalizationService.GetString("catalogview_relatedLink", new string[] { link.Rel });
                }
            }

            // Plain acquisition and open-access rels count as free.
            if (link.Rel == relAcquisitionOpenAccess || link.Rel == relAcquisition)
            {
                link.isAcquisitionLink = true;
                link.isFree = true;
                link.isForeign = false;
                freeAcquisitionLinks.Add(link);
                return link;
            }

            // Any other rel under the acquisition prefix, such as buy, borrow, sample or
            // subscribe, counts as paid. This test must come after the exact match above, because
            // the prefix test would otherwise also catch the plain acquisition rel.
            if (link.Rel.StartsWith(relAcquisition))
            {
                link.isAcquisitionLink = true;
                link.isFree = false;
                link.isForeign = false;
                paidAcquisitionLinks.Add(link);
                return link;
            }

            // A catalog profile anywhere in the type, or a bare Atom type, makes a navigation link
            // whatever its rel; application/atom+xml;profile=opds-catalog;kind=navigation lands
            // here.
            if (link.Mimetype.IndexOf(typeCatalog_ProfileCatalogPart) >= 0 || link.Mimetype == typeCatalog_AtomPart)
            {
                link.isAcquisitionLink = false;
                link.isFree = true;
                link.isForeign = false;
                navigationLinks.Add(link);
                return link;
            }

            // Known book mimetypes are treated as free downloads even without an acquisition rel.
            if (link.Mimetype == typeEPubZip
                || link.Mimetype == typePdf
                || link.Mimetype == typePdfZip
                || link.Mimetype == typeFb2Zip
                || link.Mimetype == typeHtmlZip
                || link.Mimetype == typeMobi
                || link.Mimetype == typeRtfZip
                || link.Mimetype == typeTxtZip
                || link.Mimetype == typeText)
            {
                // absense of profile & type = default acquisition
                link.isAcquisitionLink = true;
                link.isFree = true;
                link.isForeign = false;
                freeAcquisitionLinks.Add(link);
                return link;
            }

            // An alternate link to a single Atom entry is filed as a paid acquisition link. A type
            // that also carries the catalog profile was already taken as navigation above.
            if (link.Rel == relAlternate && link.Mimetype.IndexOf(typeCatalog_TypeEntry) >= 0)
            {
                link.isAcquisitionLink = true;
                link.isFree = false;
                link.isForeign = false;
                paidAcquisitionLinks.Add(link);
                return link;
            }

            // Everything unmatched is foreign, for example a text/html link with rel alternate.
            link.isAcquisitionLink = false;
            link.isFree = false;
            link.isForeign = true;
            foreignLinks.Add(link);

            return link;
        }

        /// <summary>
        /// Same text as the id that OpdsFeed2.AddImpliedEntry writes into its generated next-feed
        /// entry.
        /// </summary>
        private const string idNextSiblingFeed = "NEXT_SIBLING_FEED";
    }
}
