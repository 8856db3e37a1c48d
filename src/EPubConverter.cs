/*
 * Converts an ePUB archive into a folder of Scriptorium files: it finds the package document,
 * reads its metadata and cover hints into a BookManifestBuilder, turns the spine's HTML items into
 * size-bounded section XHTML files, rewrites the NCX table of contents, saves a cover, and then
 * writes the manifest and BookLayout.json. ConvertBook fixes the call order. GetPackageOpf must
 * run first, because every manifest href is resolved against packageOpfDirectory. Cover hints are
 * read before sections so the cover page can be recognised while translating. The TOC is rewritten
 * after sections because it depends on the hrefMap those passes fill. All passes share
 * per-instance state, so one converter handles one book.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    /// <summary>
    /// Logic to convert ePUB files into Scriptorium format
    /// </summary>
    class EPubConverter
    {
        /// <summary>
        /// Once a section reaches this size it is closed and a new section is started
        /// </summary>
        private const int MaxSectionSize = 80000;

        /// <summary>
        /// Passed to SaveExternalCoverImage when the cover is stored.
        /// </summary>
        private bool loadingFromCloud = false;
        private ABookContainer bookContainer;
        private StorageFolder bookFolder;
        /// <summary>
        /// Keys are lower-cased archive paths of GIF, JPEG and PNG manifest items; values are
        /// complete base64 data URLs. ConvertImages fills it before any item is translated.
        /// </summary>
        private Dictionary<string, string> dataUrls = new Dictionary<string, string>();
        /// <summary>
        /// Directory of the OPF file with a trailing slash, or empty when the OPF sits at the
        /// archive root. It is the base for every manifest href.
        /// </summary>
        private string packageOpfDirectory = null;
        /// <summary>
        /// Set when the cover reference points to an HTML page rather than an image. The first
        /// image met while translating that page then becomes the cover.
        /// </summary>
        private string coverPageImagePath = null;
        /// <summary>
        /// Collects metadata, section names, size and cover settings, and is written out as the
        /// book manifest at the end.
        /// </summary>
        private BookManifestBuilder book;
        /// <summary>
        /// Closed sections in output order; they are hyperlink-corrected and written only after
        /// every spine item is translated.
        /// </summary>
        private List<SectionData> sections = new List<SectionData>();
        /// <summary>
        /// Maps an original archive path, optionally with "#id", to its new location, such as
        /// "Section2.xhtml#i5" or "Section2.xhtml#i5_note3". TOC entries and hyperlinks are
        /// resolved through it.
        /// </summary>
        private Dictionary<string, string> hrefMap = new Dictionary<string, string>();
        /// <summary>
        /// Item path to its "i&lt;index&gt;" key; a spine item already present here is not
        /// converted again.
        /// </summary>
        private Dictionary<string, string> itemMap = new Dictionary<string, string>();
        /// <summary>
        /// Nodes are queued here rather than removed at once, because TranslateElement is still
        /// enumerating their parent's children. CollectCurrentPart removes them.
        /// </summary>
        private List<XNode> nodesToDelete = new List<XNode>();
        /// <summary>
        /// Reused for each element so attributes are removed only after the Attributes()
        /// enumeration finishes.
        /// </summary>
        private List<XAttribute> attributesToDelete = new List<XAttribute>();

        /// <summary>
        /// Set by WriteSection when any section embeds original CSS; reported in BookLayout.json.
        /// </summary>
        private bool hasOriginalStyle = false;
        /// <summary>
        /// When true, CSS is not embedded and images count at their full data-URL length toward
        /// section size.
        /// </summary>
        private bool version_2_6_compatibile = false;

        /// <summary>
        /// Divisor applied to an IMG data-URL length when adding it to the item size outside
        /// compatibility mode.
        /// </summary>
        const int ImageSizeByteRatio = 16;
        /// <summary>
        /// 3 * 1024 * 1000 = 3,072,000 characters; any image whose data URL is longer is dropped
        /// from the text.
        /// </summary>
        const int MaxDataUrlSize = 3 * 1024 * 1000;

        /// <summary>
        /// The fields from here down hold traversal state for the item currently being converted.
        /// ConvertItem sets it and TranslateElement and CollectCurrentPart consume it.
        /// </summary>
        private SectionData currentSection;
        private XElement currentRoot;
        private int currentItemIndex;
        private string currentItemPath;
        private string currentItemDirectory;
        /// <summary>
        /// True only while translating the item whose path equals coverPageImagePath, and only if
        /// no cover image is set yet. It is cleared by the first image found.
        /// </summary>
        private bool nextImageIsCover = false;
        /// <summary>
        /// Path of the first image seen in the book, overwritten by the cover page's image.
        /// StoreCoverImage falls back to it.
        /// </summary>
        private string coverPageImageHint = null;
        private XElement currentItemBody;
        /// <summary>
        /// Weighted size of the current item: the text length plus data-URL or SVG lengths. Added
        /// to the section size when the part is collected.
        /// </summary>
        private long currentItemSize;
        /// <summary>
        /// Readable characters of the current item; SVG, style and script text is excluded.
        /// </summary>
        private long currentItemCharacterCount;
        private string currentNcxDirectoryPath;
        /// <summary>
        /// Returned by ConvertBook. It is set when an item, the NCX or the cover could not be read
        /// or stored.
        /// </summary>
        private bool dataLossWarningEncountered = false;

        const string xmlnsCX = "urn:oasis:names:tc:opendocument:xmlns:container";

        const string cxContainer = "container";
        const string cxRootfiles = "rootfiles";
        const string cxRootfile = "rootfile";

        const string xmlnsOPF = "http://www.idpf.org/2007/opf";
        const string xmlnsDC = "http://purl.org/dc/elements/1.1/";
        const string xmlnsDCMOBI = "http://purl.org/metadata/dublin_core";

        const string opfPackage = "package";
        const string opfMetadata = "metadata";
        const string opfDcMetadata = "dc-metadata";
        const string opfXMetadata = "x-metadata";
        const string opfEmbeddedCover = "embeddedcover";

        const string dcTitle = "title";
        const string dcCreator = "creator";
        const string dcSubject = "subject";
        const string dcDescription = "description";
        const string dcPublisher = "publisher";
        const string dcContributor = "contributor";
        const string dcDate = "date";
        const string dcType = "type";
        const string dcFormat = "format";
        const string dcIdentifier = "identifier";
        const string dcSource = "source";
        const string dcLanguage = "language";
        const string dcRelation = "relation";
        const string dcCoverpage = "coverpage";
        const string dcRights = "rights";

        const string opfFileAs = "file-as";
        const string opfRole = "role";

        /// <summary>
        /// Meta names are matched as substrings of the lower-cased name, so "series_index" contains
        /// "index" and is read as a number.
        /// </summary>
        const string dcSeries = "series";
        const string dcSeriesVolume1 = "index";
        const string dcSeriesVolume2 = "number";
        const string dcSeriesVolume3 = "volume";
        const string dcSequence = "sequence";

        const string opfManifest = "manifest";
        const string opfItem = "item";

        const string opfSpine = "spine";
        const string opfItemref = "itemref";

        const string opfGuide = "guide";
        const string opfReference = "reference";

        const string opfMeta = "meta";

        /// <summary>
        /// Stores the flags and container and creates the manifest builder with the ePUB mime type
        /// and load time. No archive reading happens until ConvertBook.
        /// </summary>
        internal EPubConverter(string sourceUrl,
                                        string sourceFileName,
                                        string externalCoverUrl,
                                        ABookContainer bookContainer,
                                        StorageFolder bookFolder,
                                        bool loadingFromCloud,
                                        DateTime timeLoaded,
                                        bool version_2_6_compatibile)
        {
            this.bookContainer = bookContainer; // We now own bookContainer and will dispose it
            this.bookFolder = bookFolder;
            this.loadingFromCloud = loadingFromCloud;
            this.version_2_6_compatibile = version_2_6_compatibile;
            this.book = new BookManifestBuilder(sourceUrl, sourceFileName, externalCoverUrl, "application/epub+zip", timeLoaded);
        }

        /// <summary>
        /// Runs every conversion stage in order and reports whether any content was lost.
        /// Exceptions from GetPackageOpf, GetMetadata and CreateSections propagate to the caller.
        /// </summary>
        internal async Task<bool> ConvertBook()
        {
            var packageDocument = GetPackageOpf();

            GetMetadata(packageDocument);
            // Must precede CreateSections, since it sets coverPageImagePath and possibly
            // CoverPageImage, which decide nextImageIsCover for each item.
            GetCoverImageFromGuide(packageDocument);
            await CreateSections(packageDocument);

            // Needs hrefMap, which is fully built only after CreateSections.
            await ExtractTableOfContents(packageDocument);
            // Comes after sections so the first-image hint gathered during translation is
            // available as a fallback.
            await StoreCoverImage();

            // At the end write the manifest and the layout
            await book.StoreBookManifest(this.bookFolder);
            await this.StoreBookLayout(this.bookFolder);

            // The value signals partial loss, not success; a book with no sections throws instead.
            return dataLossWarningEncountered;
        }

        /// <summary>
        /// Locate the package.opf file and return it as parsed XML
        /// outputs packageOpfDirectory
        /// </summary>
        /// <returns></returns>
        private XDocument GetPackageOpf()
        {
            // Reads the container first; when it is absent, the first "*.opf" entry is used and
            // GetLastEntryName reports which entry matched.
            var containerXml = bookContainer.ReadXml(@"META-INF/container.xml", null, false);

            XDocument packageDocument = null;
            string packageFilePath = null;
            if (containerXml == null)
            {
                // Per ePub specification, we should use a file with media-type attribute of "application/oebps-package+xml" instead
                packageDocument = bookContainer.ReadXml("*.opf", null, true);
                if (packageDocument != null)
                {
                    packageFilePath = bookContainer.GetLastEntryName();
                }
            }
            else
            {
                foreach (var rootFile in containerXml.ElementAnyNs(cxContainer).ElementAnyNs(cxRootfiles).ElementsAnyNs(cxRootfile))
                {
                    // NOTE: There may be more than a single rootfile; the last matching one is used
                    if (rootFile.Attribute("media-type").Value == "application/oebps-package+xml")
                    {
                        // Each matching rootfile replaces the previous one, so with several
                        // candidates the document from the last one is kept.
                        packageFilePath = rootFile.Attribute("full-path").Value;
                        packageDocument = bookContainer.ReadXml(packageFilePath, null, true);
                    }
                }
            }

            // The exception reaches ConvertBook's caller and nothing is written.
            if (packageDocument == null)
            {
                throw new InvalidDataException("OPF file cannot be found in the EPUB archive");
            }

            // For example, "OEBPS/content.opf" gives "OEBPS", which becomes "OEBPS/";
            // "content.opf" gives "" and stays empty.
            this.packageOpfDirectory = Path.GetDirectoryName(packageFilePath);

            if (this.packageOpfDirectory != "") this.packageOpfDirectory += "/";

            return packageDocument;
        }

        /// <summary>
        /// Joins packageOpfDirectory and the manifest-relative path; every href from the OPF goes
        /// through this.
        /// </summary>
        private string GetPathFromPackageOpf(string pathRelativeToPackageOpf)
        {
            return BookFileHelper.CombinePaths(packageOpfDirectory, pathRelativeToPackageOpf);
        }

        /// <summary>
        /// The role attribute goes to the constructor, "file-as" becomes Key, and the element text
        /// becomes Name, each sanitized. The same shape serves creators, publishers and
        /// contributors.
        /// </summary>
        Author GetAuthorFromMetadata(XElement authorElement)
        {
            return new Author(BookFileHelper.Sanitize(authorElement.AttributeAnyNsValue(opfRole))) { Key = BookFileHelper.Sanitize(authorElement.AttributeAnyNsValue(opfFileAs)), Name = BookFileHelper.Sanitize(authorElement.Value) };
        }

        /// <summary>
        /// This goes through the metadata section of the OPF file and extracts
        /// maximum metadata that it can find there
        /// </summary>
        /// <param name="packageDocument">Parsed package.opf file</param>
        private void GetMetadata(XDocument packageDocument)
        {
            const string uniqueIdAttribute = "unique-identifier";
            var packageElement = packageDocument.ElementAnyNs(opfPackage);
            this.book.PackageVersion = packageElement.AttributeAnyNsValue("version");
            // The identifier element whose id equals this value becomes book.Identifier; other
            // identifiers are ignored.
            string uniqueId = packageElement.AttributeAnyNsValue(uniqueIdAttribute);
            var metadata = packageElement.ElementAnyNs(opfMetadata);
            if (metadata != null)
            {
                // Dublin core attributes can come without a prefix, so lets try this too
                var alternateMetadata = metadata.ElementAnyNs(opfDcMetadata);
                var rootNode = metadata;
                while (rootNode != null)
                {
                    foreach (var element in rootNode.Elements())
                    {
                        // Single-valued fields such as Title take the last matching element.
                        // Authors, publishers, contributors and genres accumulate.
                        if (dcTitle == element.Name.LocalName)
                        {
                            this.book.Title = BookFileHelper.Sanitize(element.Value);
                        }
                        else if (dcCreator == element.Name.LocalName)
                        {
                            // Here we have both name and display name ("file-as")
                            this.book.Authors.Add(GetAuthorFromMetadata(element));
                        }
                        else if (dcSubject == element.Name.LocalName)
                        {
                            // Both subject and type feed the genre list.
                            this.book.AddGenre(element.Value);
                        }
                        else if (dcDescription == element.Name.LocalName)
                        {
                            // Observed to contain html tags and even empty lines
                            this.book.Description = BookFileHelper.Sanitize(element.Value);
                        }
                        else if (dcPublisher == element.Name.LocalName)
                        {
                            this.book.Publishers.Add(GetAuthorFromMetadata(element));
                        }
                        else if (dcContributor == element.Name.LocalName)
                        {
                            this.book.Contributors.Add(GetAuthorFromMetadata(element));
                        }
                        else if (dcDate == element.Name.LocalName)
                        {
                            // Observed to have relics of html tags, need to strip them
                            this.book.DatePublished = BookFileHelper.Sanitize(element.Value);
                        }
                        else if (dcType == element.Name.LocalName)
                        {
                            this.book.AddGenre(element.Value);
                        }
                        else if (dcFormat == element.Name.LocalName)
                        {
                            // Not used
                            // Should equal to "application/epub+zip"
                        }
                        else if (dcIdentifier == element.Name.LocalName)
                        {
                            // We just use the unique identifier that is referenced in the package header
                            var identifierAttributeValue = element.AttributeAnyNsValue("id");
                            if (identifierAttributeValue == uniqueId) this.book.Identifier = BookFileHelper.Sanitize(element.Value);
                        }
                        else if (dcSource == element.Name.LocalName)
                        {
                            this.book.Source = BookFileHelper.Sanitize(element.Value);
                        }
                        else if (dcLanguage == element.Name.LocalName)
                        {
                            this.book.Language = BookFileHelper.Sanitize(element.Value);
                        }
                        else if (dcRelation == element.Name.LocalName)
                        {
                            // Not used
                        }
                        else if (dcCoverpage == element.Name.LocalName)
                        {
                            // Not used
                        }
                        else if (dcRights == element.Name.LocalName)
                        {
                            this.book.Rights = BookFileHelper.Sanitize(element.Value);
                        }
                        else if (element.Name.LocalName == opfMeta)
                        {
                            // This is any optional thingie, and not recommended:
                            // <dc:meta name="index" content="2" /><dc:meta name="number" content="2" /><dc:meta name="series" content="The Night Circus" /><dc:meta name="volume" content="2" />";
                            var metaName = element.AttributeAnyNsValue("name").ToLower();
                            var metaContent = element.AttributeAnyNsValue("content");
                            // This is checked before "series", so "series_index" with content "2"
                            // sets SeriesNumber. A value must start with a digit: "2" is accepted,
                            // "II" is ignored.
                            if (metaName.IndexOf(dcSeriesVolume1) >= 0 || metaName.IndexOf(dcSeriesVolume2) >= 0 || metaName.IndexOf(dcSeriesVolume3) >= 0)
                            {
                                var number = BookFileHelper.Sanitize(metaContent);
                                if (number.Length > 0 && Char.IsDigit(number[0])) book.SeriesNumber = number;
                            }
                            else if (metaName.IndexOf(dcSeries) >= 0)
                            {
                                book.Series = BookFileHelper.Sanitize(metaContent);
                            }
                            else if (metaName.IndexOf(dcSequence) >= 0)
                            {
                                // The expected form is "Name; n=3". Series becomes "Name", and the
                                // part after "=" in the second field is parsed as the number 3.
                                // Content with no ";" sets only Series.
                                var sequence = metaContent.Split(';');
                                book.Series = sequence[0].Trim();
                                if (sequence.Length > 1)
                                {
                                    sequence = sequence[1].Split('=');
                                    if (sequence.Length > 1) {
                                        int number;
                                        if (int.TryParse(sequence[1], out number)) {
                                            book.SeriesNumber = number.ToString();
                                        }
                                    }
                                }

                                // Parses the number again from the text after the first "=" in the
                                // whole content. For "Saga;n=4" this also yields 4; content
                                // without "=" leaves SeriesNumber unchanged.
                                var index = metaContent.IndexOf('=');
                                if (index > 0)
                                {
                                    int number;
                                    if (int.TryParse(metaContent.Substring(index + 1), out number))
                                    {
                                        book.SeriesNumber = number.ToString();
                                    }
                                }
                            }
                        }
                    }

                    // The second pass covers dc-metadata. When that element is null, the loop ends
                    // after the first pass.
                    if (rootNode == metadata)
                    {
                        rootNode = alternateMetadata;
                    }
                    else
                    {
                        rootNode = null;
                    }
                }
            }
        }

        /// <summary>
        /// Build up section table of contents, convert to Scriptorium format and store it in the object
        /// </summary>
        /// <param name="packageDocument"></param>
        /// <returns></returns>
        private async Task ExtractTableOfContents(XDocument packageDocument)
        {
            // Any failure here is counted as a TOC error and the book simply has no table of
            // contents; conversion continues.
            try
            {
                var package = packageDocument.ElementAnyNs(opfPackage);
                var manifest = package.ElementAnyNs(opfManifest);
                var spine = package.ElementAnyNs(opfSpine);

                IEnumerable<XElement> manifestItems = manifest.ElementsAnyNs(opfItem);

                string tocPath = null;
                // The TOC is found through the spine's toc attribute, which names a manifest id.
                // Failing that, the first manifest item with the NCX media type is used.
                string tocId = spine.AttributeAnyNsValue("toc");
                XElement item = manifestItems.ElementByRef("id", tocId);
                if (item != null)
                {
                    tocPath = item.AttributeAnyNsValue("href");
                }
                if (tocPath == null)
                {
                    item = manifestItems.ElementByRef("media-type", "application/x-dtbncx+xml");
                    if (item != null)
                    {
                        tocPath = item.AttributeAnyNsValue("href");
                        tocPath = System.Uri.UnescapeDataString(tocPath);
                    }
                }
                // A book without an NCX gets no TableOfContents and no warning.
                if (tocPath == null) return;

                // Load up the .ncx file
                var ncxPath = GetPathFromPackageOpf(tocPath);
                XDocument ncxDocument = bookContainer.ReadXml(ncxPath, null, false);
                // An NCX listed in the manifest but unreadable counts as data loss.
                if (ncxDocument == null)
                {
                    this.dataLossWarningEncountered = true;
                    return;
                }
                // Relative content src values in the NCX resolve against this directory; for
                // example, "OEBPS/toc.ncx" gives "OEBPS/".
                currentNcxDirectoryPath = Path.GetDirectoryName(ncxPath);
                if (currentNcxDirectoryPath != "") currentNcxDirectoryPath = currentNcxDirectoryPath + "/";

                // TOC references SECTION
                TranslateReferences(ncxDocument.Root, "content", "src", currentNcxDirectoryPath, null);

                book.TableOfContents = "TableOfContents.ncx";
                // Written unformatted, so the NCX is a single line.
                await BookFileHelper.CreateFileByPathAsync(this.bookFolder, book.TableOfContents, ncxDocument.Root.ToString(SaveOptions.DisableFormatting));
            }
            catch (Exception)
            {
                AnalyticsTracker.CountError(ErrorCategory.TocConversion);
            }
        }

        /// <summary>
        /// Iterate through the element and its descendants and translate hyperlinks to the converted sections
        /// </summary>
        private void TranslateReferences(XElement element, string elementName, string attributeName, string baseDirectoryPath, string itemPath)
        {
            if (element.Name.LocalName.ToLower() == elementName)
            {
                var hrefAttribute = element.Attribute(attributeName);
                if (hrefAttribute != null)
                {
                    var attributeValue = hrefAttribute.Value;
                    string destinationUrl = null;

                    if (Uri.IsWellFormedUriString(attributeValue, UriKind.Absolute))
                    {
                        destinationUrl = BookFileHelper.UpdateAbsoluteUrl(attributeValue);
                    }
                    else if (attributeValue.Length > 0)
                    {
                        // Only "%20" is decoded here before the lookup.
                        attributeValue = attributeValue.Replace("%20", " ");
                        // A fragment-only link refers to the current item. With itemPath
                        // "OEBPS/ch1.xhtml", "#n1" becomes "OEBPS/ch1.xhtml#n1", the form
                        // TranslateElementId stores.
                        if (attributeValue[0] == '#')
                        {
                            if (itemPath != null) attributeValue = itemPath + attributeValue;
                        }
                        else if (attributeValue[0] != '/')
                        {
                            // Relative links are prefixed with the linking file's directory; for
                            // example, "OEBPS/" plus "ch2.xhtml#p3" gives "OEBPS/ch2.xhtml#p3".
                            attributeValue = baseDirectoryPath + attributeValue;
                        }
                        else
                        {
                            // This is an absolute path
                            attributeValue = baseDirectoryPath + attributeValue;
                        }
                        // Map the original path to the reference in the translated file
                        if (!this.hrefMap.TryGetValue(attributeValue, out destinationUrl))
                        {
                            destinationUrl = null;
                        }
                    }
                    // An empty value also ends up here with a null destination, so its attribute
                    // is removed.
                    if (destinationUrl != null)
                    {
                        element.SetAttributeValue(attributeName, destinationUrl);
                    }
                    else
                    {
                        hrefAttribute.Remove();
                    }
                }
            }

            // Children are visited whether or not this element matched, so nested links are
            // reached at any depth.
            foreach (var childElement in element.Elements())
            {
                TranslateReferences(childElement, elementName, attributeName, baseDirectoryPath, itemPath);
            }
        }

        /// <summary>
        /// Fills dataUrls with one data URL per GIF, JPEG or PNG manifest item; every other media
        /// type reaches continue and is skipped. "break" leaves the switch and proceeds to
        /// encoding, while "continue" moves to the next item.
        /// </summary>
        private void ConvertImages(IEnumerable<XElement> items)
        {
            // First, load all images used by the book
            StringBuilder dataUrlBuilder = new StringBuilder();

            foreach (var item in items)
            {
                var mediaType = item.AttributeAnyNsValue("media-type");

                switch (mediaType)
                {
                    case "image/gif":
                    case "image/jpeg":
                    case "image/jpg":
                    case "image/png":
                        break;
                    case "image/svg+xml":
                        continue;
                    // Filtering all other types just because we don't need them
                    case "application/xhtml+xml":
                    case "text/x-oeb1-document":
                    case "text/html":
                    case "application/x-dtbook+xml":
                    case "text/css":
                    case "application/xml":
                    case "application/x-dtbncx+xml":
                        continue;
                    default:
                        // For example: media=type="application/font-sfnt":
                        continue;
                }

                var itemPath = GetPathFromPackageOpf(item.AttributeAnyNsValue("href"));
                itemPath = System.Uri.UnescapeDataString(itemPath);
                // Images named in the manifest but missing from the archive are skipped; their IMG
                // elements are dropped later because no data URL exists.
                var bytes = this.bookContainer.GetEntry(itemPath);
                if (bytes == null) continue;

                dataUrlBuilder.Clear();
                dataUrlBuilder.Append("data:");
                // The media type "image/jpeg" is written as "jpg", giving "data:jpg;base64,...".
                // Other types keep the full type, as in "data:image/png;base64,...".
                dataUrlBuilder.Append(mediaType == "image/jpeg" ? "jpg" : mediaType);
                dataUrlBuilder.Append(";base64,");
                dataUrlBuilder.Append(Convert.ToBase64String(bytes, 0, bytes.Length));

                // The key is lower-cased, so lookups in TranslateElement ignore case. A later
                // manifest entry with the same lower-cased path overwrites the earlier one.
                this.dataUrls[itemPath.ToLower()] = dataUrlBuilder.ToString();
                dataUrlBuilder.Clear();
            }
        }

        /// <summary>
        /// Go through items listed in spine, process recognized item types from manifest and build section data
        /// </summary>
        /// <param name="packageDocument"></param>
        /// <returns></returns>
        private async Task CreateSections(XDocument packageDocument)
        {
            var package = packageDocument.ElementAnyNs(opfPackage);
            var manifest = package.ElementAnyNs(opfManifest);
            var spine = package.ElementAnyNs(opfSpine);

            IEnumerable<XElement> items = manifest.ElementsAnyNs(opfItem);
            IEnumerable<XElement> itemrefs = spine.ElementsAnyNs(opfItemref);

            ConvertImages(items);

            // Size is rebuilt by WriteSection as the sum of section character counts.
            this.book.Size = 0;
            // The first section is "Section0.xhtml" when the book has no sections yet; later names
            // follow the count at each collection.
            this.currentSection = new SectionData("Section" + (book.Sections.Count) + ".xhtml");
            this.currentItemIndex = 0;
            foreach (var itemref in itemrefs)
            {
                var itemId = itemref.AttributeAnyNsValue("idref");
                var item = items.ElementByRef("id", itemId);
                if (item != null)
                {
                    string mediaType = item.AttributeAnyNsValue("media-type");

                    // Spine entries with other media types, or idrefs with no manifest item, are
                    // skipped without a warning.
                    if (mediaType == "application/xhtml+xml" || mediaType == "text/x-oeb1-document" || mediaType == "text/html")
                    {
                        string itemPath = GetPathFromPackageOpf(item.AttributeAnyNsValue("href"));
                        itemPath = System.Uri.UnescapeDataString(itemPath);

                        string itemDirectory = Path.GetDirectoryName(itemPath);
                        if (itemDirectory != "") itemDirectory += "/";

                        XDocument xml = bookContainer.ReadXml(itemPath, mediaType, false);

                        // An unreadable spine item is left out and flagged as data loss; the
                        // remaining items still convert.
                        if (xml == null)
                        {
                            this.dataLossWarningEncountered = true;
                        }
                        else
                        {
                            ConvertItem(itemPath, itemDirectory, xml);
                        }
                    }
                }
            }

            // Collect the last part of the last section - it is not closed at this point
            CollectCurrentSection();

            // Links are corrected only now because a link can target an item that was translated
            // after it.
            for (int i = 0; i < sections.Count; i++)
            {
                CorrectHyperlinks(sections[i]);
                await WriteSection(sections[i]);
            }

            // Thrown when no spine item produced a body, so there is nothing to read.
            if (sections.Count == 0)
            {
                throw new InvalidDataException("No text sections found in the book");
            }
        }

        /// <summary>
        /// Translates one spine item into the current section and registers it in itemMap and
        /// hrefMap. The first new item gets index 1 and id "i1". Its body is collected as the last
        /// part of the item.
        /// </summary>
        private void ConvertItem(string itemPath, string itemDirectory, XDocument xml)
        {
            this.currentRoot = xml.Root;
            this.currentItemPath = itemPath;
            this.currentItemDirectory = itemDirectory;
            // The per-item state is reset before the duplicate check, so a repeated item leaves
            // clean state but adds nothing.
            nextImageIsCover = (this.coverPageImagePath == itemPath && (this.book.CoverPageImage == null || this.book.CoverPageImage == ""));
            this.currentItemSize = 0;
            this.currentItemCharacterCount = 0;
            this.currentItemBody = null;

            // Check if the file was not already encountered
            if (this.itemMap.ContainsKey(itemPath)) return;
            this.currentItemIndex++;
            this.itemMap.Add(itemPath, "i" + this.currentItemIndex);

            // Records the section that holds the item's start; if TranslateElement later splits
            // the item, links to the item still land on its first part.
            this.hrefMap.Add(this.currentItemPath, this.currentSection.Name + "#i" + this.currentItemIndex);

            TranslateElement(xml.Root);
            CollectCurrentPart(this.currentItemBody, false);
        }

        /// <summary>
        /// Flushes the queued deletions and appends the body to the current section. The body is
        /// tagged with basePath and itemPath for CorrectHyperlinks, and the item's size and
        /// character count are added. The section closes at 80,000 or more, or when a break is
        /// forced. For example, 70,000 plus 15,000 gives 85,000 and closes it.
        /// </summary>
        private void CollectCurrentPart(XElement body, bool forceSectionBreak)
        {
            foreach (var node in this.nodesToDelete)
            {
                node.Remove();
            }

            nodesToDelete.Clear();

            // A null body, such as from an item without a BODY element, adds nothing, and the
            // counters keep their values.
            if (body != null)
            {
                body.SetAttributeValue("basePath", this.currentItemDirectory);
                body.SetAttributeValue("itemPath", this.currentItemPath);
                this.currentSection.Bodies.Add(body);

                this.currentSection.Size += this.currentItemSize;
                this.currentSection.CharacterCount += this.currentItemCharacterCount;

                this.currentItemSize = 0;
                this.currentItemCharacterCount = 0;

                if (this.currentSection.Size >= MaxSectionSize || forceSectionBreak)
                {
                    // A forced break comes from splitting an item mid-way, so the new section
                    // keeps the same stylesheet list for the remainder of that item.
                    var styles = this.currentSection.Styles;
                    CollectCurrentSection();

                    if (forceSectionBreak)
                    {
                        currentSection.Styles = styles;
                    }
                }
            }
        }

        /// <summary>
        /// Given a raw element from original book, locate reference-able ids in it and update the section file in the new package.
        /// Note that we disregard all IDs in SVG tree, since there is a potentially very large amount of them, and we are not likely to need those
        /// </summary>
        /// <param name="element"></param>
        private void TranslateElementId(XElement element)
        {
            // The body keeps the "i<index>" id it was given, which hrefMap holds for the whole item.
            if (element.Name.NamespaceName != "http://www.w3.org/2000/svg" && element != this.currentItemBody)
            {
                // For item 3, id "note5" becomes "i3_note5", and "OEBPS/ch3.xhtml#note5" maps to,
                // for example, "Section1.xhtml#i3_note5".
                if (element.Attribute("id") != null)
                {
                    var id = element.Attribute("id").Value;
                    var translatedId = "i" + this.currentItemIndex + "_" + id;
                    element.SetAttributeValue("id", translatedId);

                    var hrefKey = this.currentItemPath + "#" + id;
                    string existingHref;
                    // The first element with a given id keeps the link target; any later duplicate
                    // in the same item loses its id.
                    if (this.hrefMap.TryGetValue(hrefKey, out existingHref))
                    {
                        // If this target was previously defined, remove the id, since duplicate ids are not allowed.
                        element.Attribute("id").Remove();
                        return;
                    }

                    // The section recorded is the one current when this element finishes
                    // translating, which reflects any split made while visiting it.
                    this.hrefMap.Add(hrefKey, this.currentSection.Name + "#" + translatedId);
                }
            }

        }

        /// <summary>
        /// Transform individual content elements to remove or modify nodes depending on the nature of the element.
        /// The resulting content should be standard and self-contained.
        /// </summary>
        /// <param name="element"></param>
        private void TranslateElement(XElement element)
        {
            string elementName;
            string elementNameUpper = element.Name.LocalName.ToUpper();
            switch (elementNameUpper)
            {
                case "BODY":
                    // The body id "i<index>" is the target that hrefMap assigned to the whole
                    // item.
                    this.currentItemBody = element;
                    element.SetAttributeValue("id", "i" + currentItemIndex);
                    break;

                // An attribute whose name matches "viewbox" in any case, but is not exactly
                // "viewBox", is replaced by a correctly cased "viewBox" with the same value.
                case "SVG":
                    XAttribute sizedViewBox = null;
                    foreach (var attribute in element.Attributes())
                    {
                        elementName = attribute.Name.LocalName.ToLower();
                        if (elementName == "viewbox" && attribute.Name != "viewBox")
                        {
                            sizedViewBox = attribute;
                        }
                    }

                    if (sizedViewBox != null)
                    {
                        element.SetAttributeValue("viewBox", sizedViewBox.Value);
                        sizedViewBox.Remove();
                    }
                    break;

                case "IMAGE":
                    var hrefAttribute = element.Attribute(XName.Get("href", "http://www.w3.org/1999/xlink"));
                    // SVG image elements need an xlink:href; without one they are removed.
                    if (hrefAttribute == null)
                    {
                        nodesToDelete.Add(element);
                        return;
                    }

                    var srcPath = BookFileHelper.CombinePaths(currentItemDirectory, hrefAttribute.Value);
                    srcPath = System.Uri.UnescapeDataString(srcPath);

                    // The hint becomes the first image in the book, unless a cover page supplies
                    // its own image.
                    if (nextImageIsCover || coverPageImageHint == null)
                    {
                        coverPageImageHint = BookFileHelper.GetCoverImageFileName(srcPath);
                    }

                    if (nextImageIsCover)
                    {
                        this.book.CoverPageImage = BookFileHelper.GetCoverImageFileName(srcPath);
                        nextImageIsCover = false;
                    }

                    string dataUrl;
                    if (!this.dataUrls.TryGetValue(srcPath.ToLower(), out dataUrl))
                    {
                        nodesToDelete.Add(element);
                        return;
                    }

                    // Data URLs over 3,072,000 characters are dropped rather than embedded.
                    if (dataUrl.Length > MaxDataUrlSize)
                    {
                        nodesToDelete.Add(element);
                        return;
                    }

                    // The data URL is stored in an SVG description element
                    element.SetAttributeValue(XName.Get("href", "http://www.w3.org/1999/xlink"), "");
                    var imageElement = new XElement(XName.Get("desc", "http://www.w3.org/2000/svg"));
                    var imageText = new XText(dataUrl);
                    imageElement.Add(imageText);
                    element.AddFirst(imageElement);

                    this.currentItemSize += dataUrl.Length;
                    break;

                case "IMG":
                    // Only convert image sources which we are actually embedding
                    var srcAttribute = element.Attribute("src");
                    if (srcAttribute == null)
                    {
                        nodesToDelete.Add(element);
                        return;
                    }

                    var path = BookFileHelper.CombinePaths(currentItemDirectory, srcAttribute.Value);
                    path = System.Uri.UnescapeDataString(path);

                    if (nextImageIsCover || coverPageImageHint == null)
                    {
                        coverPageImageHint = BookFileHelper.GetCoverImageFileName(path);
                    }

                    if (nextImageIsCover)
                    {
                        this.book.CoverPageImage = BookFileHelper.GetCoverImageFileName(path);
                        nextImageIsCover = false;
                    }

                    // An SVG is embedded inline rather than referenced by "img"
                    if (path.ToLower().EndsWith(".svg"))
                    {
                        var svgBytes = this.bookContainer.GetEntry(path);
                        if (svgBytes != null)
                        {
                            var svgString = ABookContainer.GetDecodedText(svgBytes, true);
                            this.currentItemSize += svgString.Length;
                            try
                            {
                                XElement svgElement = XDocument.Parse(svgString, LoadOptions.PreserveWhitespace).Root;
                                TranslateElement(svgElement);
                                element.AddBeforeSelf(svgElement);
                            }
                            catch (Exception)
                            {
                                AnalyticsTracker.CountError(ErrorCategory.ConvertingSvgToSectionData);
                            }
                        }
                        nodesToDelete.Add(element);
                        return;
                    }

                    if (!this.dataUrls.TryGetValue(path.ToLower(), out dataUrl))
                    {
                        nodesToDelete.Add(element);
                        return;
                    }

                    if (dataUrl.Length > MaxDataUrlSize)
                    {
                        nodesToDelete.Add(element);
                        return;
                    }

                    // We are using title to store the dataURL since it is otherwise useless for service, and it can contain longer text.
                    element.SetAttributeValue("title", dataUrl);
                    element.SetAttributeValue("src", "");

                    // Unless in compatibility mode, decrease the apparent size of the images
                    if (version_2_6_compatibile)
                    {
                        this.currentItemSize += dataUrl.Length;
                    }
                    else
                    {
                        // For example, a 160,000-character data URL adds 10,000 to the item size,
                        // so image-heavy items split less often.
                        this.currentItemSize += dataUrl.Length / ImageSizeByteRatio;
                    }
                    break;

                // Stylesheets are collected per section and embedded when the section is written
                case "LINK":
                    var hrefAttribute2 = element.Attribute("href");
                    // Only links to .css files survive; any other link is removed.
                    if (hrefAttribute2 == null || !hrefAttribute2.Value.ToLower().EndsWith(".css"))
                    {
                        nodesToDelete.Add(element);
                        return;
                    }
                    // Hrefs are stored lower-cased and once per section, relative to the item;
                    // WriteSection later uses only the file name.
                    if (!this.currentSection.Styles.Contains(hrefAttribute2.Value.ToLower()))
                    {
                        this.currentSection.Styles.Add(hrefAttribute2.Value.ToLower());
                    }
                    break;

                // Not needed in ebooks:
                case "COMMAND":
                // These elements are removed together with everything inside them.
                case "EMBED":
                case "INPUT":
                case "META":
                case "PARAM":
                case "SOURCE":
                case "OBJECT":
                case "IFRAME":
                case "SCRIPT":
                    nodesToDelete.Add(element);
                    return;
            }

            // Setting Value to an empty string on an empty non-void element makes it serialize as
            // "<p></p>" rather than the self-closing "<p/>".
            if (element.IsEmpty)
            {
                elementName = element.Name.LocalName.ToUpper();
                if (elementName != "BR" && elementName != "HR" && elementName != "COL" && elementName != "IMG")
                {
                    element.Value = string.Empty;
                }
            }
            else
            {
                // Remove children from void elements
                elementName = element.Name.LocalName.ToUpper();
                // Void elements that arrived with content keep the tag but lose their children.
                if (elementName == "BR" || elementName == "HR" || elementName == "COL" || elementName == "IMG")
                {
                    element.RemoveNodes();
                }

                // Break off main sections to new files whenever necessary:
                if (
                    (this.currentSection.Size + this.currentItemSize > MaxSectionSize && element.Name.LocalName.ToLower()[0] == 'h' && element.Name.LocalName.Length == 2) ||
                    (this.currentSection.Size + this.currentItemSize > MaxSectionSize * 2 && (element.Name.LocalName.ToLower() == "div" || element.Name.LocalName.ToLower() == "p"))
                )
                {
                    // The part returned by SplitTree is collected with a forced break, which
                    // closes the current section before the rest of the item is translated.
                    var trimmed = XmlHelpers.SplitTree(this.currentRoot, element);
                    CollectCurrentPart(trimmed, true);
                }

                // Text nodes add their full length to the item size. Readable text adds its
                // trimmed length, but at least 1, so "  Hi " counts 2 and whitespace-only text
                // counts 1.
                foreach (var childNode in element.Nodes())
                {
                    if (childNode is XText)
                    {
                        var innerText = ((XText)childNode).Value;

                        this.currentItemSize += innerText.Length;

                        // SVG, style and script text is not counted as readable characters
                        if (childNode.Parent.Name.NamespaceName != "http://www.w3.org/2000/svg" &&
                            childNode.Parent.Name.LocalName.ToUpper() != "STYLE" &&
                            childNode.Parent.Name.LocalName.ToUpper() != "SCRIPT")
                        {
                            innerText = innerText.Trim();
                            this.currentItemCharacterCount += Math.Max(1, innerText.Length);
                        }
                    }
                    else if (childNode is XElement)
                    {
                        TranslateElement((XElement)childNode);
                    }
                    else if (childNode is XComment || childNode is XCData || childNode is XContainer)
                    {
                        // These are ignored - allowed and no need to adjust;
                    }
                    else if (childNode is XProcessingInstruction)
                    {
                        // Processing instructions and any other node kinds are queued for removal.
                        nodesToDelete.Add(childNode);
                    }
                    else
                    {
                        nodesToDelete.Add(childNode);
                    }
                }
            }

            // Attributes that HtmlSchema does not accept for this element are collected first and
            // removed after the enumeration.
            attributesToDelete.Clear();
            foreach (var attribute in element.Attributes())
            {
                if (!HtmlSchema.IsHtmlAttribute(element, attribute))
                {
                    attributesToDelete.Add(attribute);
                }
            }

            for (int i = 0; i < attributesToDelete.Count; i++)
            {
                attributesToDelete[i].Remove();
            }

            // Translate ids so that we can reference them once we step outside of the original content files
            TranslateElementId(element);
        }

        /// <summary>
        /// Moves the current section into the output only when it holds a body. An empty section is
        /// reused, so section numbers have no gaps.
        /// </summary>
        private void CollectCurrentSection()
        {
            if (this.currentSection.Bodies.Count > 0)
            {
                this.book.Sections.Add(this.currentSection.Name);
                this.sections.Add(this.currentSection);
                // Named from the count just increased, so after Section0 is added the next one is
                // Section1.
                this.currentSection = new SectionData("Section" + (book.Sections.Count) + ".xhtml");
            }
        }

        /// <summary>
        /// Hyperlinks may point to targets that were not yet translated when they were first encountered.
        /// Passing through the content once again and making hyperlinks relative to the material we are producing.
        /// </summary>
        private void CorrectHyperlinks(SectionData section)
        {
            for (int i = 0; i < section.Bodies.Count; i++)
            {
                var body = section.Bodies[i];
                var basePathAttribute = body.Attribute("basePath");
                var basePath = basePathAttribute.Value;
                basePath = System.Uri.UnescapeDataString(basePath);

                var itemPathAttribute = body.Attribute("itemPath");
                var itemPath = itemPathAttribute.Value;
                itemPath = System.Uri.UnescapeDataString(itemPath);

                basePathAttribute.Remove();
                itemPathAttribute.Remove();

                TranslateReferences(body, "a", "href", basePath, itemPath);
            }
        }

        /// <summary>
        /// Save a section to file and add it to the manifest
        /// </summary>
        /// <param name="section"></param>
        private async Task WriteSection(SectionData section)
        {
            var content = new StringBuilder();
            content.Append("<section>");
            // In compatibility mode no CSS is embedded, and hasOriginalStyle stays false.
            if (section.Styles.Count > 0 && !this.version_2_6_compatibile)
            {
                this.hasOriginalStyle = true;
                // We actually use this to restore the original CSS during rendering of the sections
                content.AppendLine("<style id=\"bbz-original-css\">");
                for (int i = 0; i < section.Styles.Count; i++)
                {
                    // Only the file name is kept and matched against the archive with a leading
                    // "*", so the stylesheet's directory plays no part. Styles that cannot be read
                    // are skipped.
                    var stylePath = Path.GetFileName(section.Styles[i]);
                    stylePath = System.Uri.UnescapeDataString(stylePath);
                    var reader = this.bookContainer.ReadText("*" + stylePath, false);
                    if (reader != null) content.AppendLine(reader.ReadToEnd());
                }

                content.AppendLine("</style>");
            }

            // Emit <div> in place of <body> and a <span> carrying the body id. Add a class for page breaks between item divs
            for (int i = 0; i < section.Bodies.Count; i++)
            {
                // Extract inner xml of the body element:
                var body = section.Bodies[i];
                // The inner markup is taken by cutting after the first ">" and before the last
                // "<". For example, "<body id="i2"><p>x</p></body>" gives "<p>x</p>".
                var bodyXml = body.ToString(SaveOptions.DisableFormatting);
                var bodyTagEndIndex = bodyXml.IndexOf(">");
                bodyXml = bodyXml.Substring(bodyTagEndIndex + 1);
                var bodyEndTagIndex = bodyXml.LastIndexOf("<");
                bodyXml = bodyXml.Substring(0, bodyEndTagIndex);

                // Every item after the first in a section gets the item-break class on its marker
                // span.
                var breakClass = i == 0 ? "" : " class=\"item-break\"";
                content.AppendLine();
                content.AppendLine("<!-- ITEM -->");
                content.AppendLine("<div>");
                // The span keeps the body's "i<index>" id, the target that hrefMap entries for the
                // whole item point to.
                content.AppendLine("<span id=\"" + body.Attribute("id").Value + "\"" + breakClass + "></span>");
                content.Append(bodyXml);
                content.AppendLine("</div>");
            }
            content.Append("</section>");

            this.book.Size += section.CharacterCount;

            await BookFileHelper.CreateFileByPathAsync(this.bookFolder, section.Name, content.ToString());
        }
	
		/// <summary>
        /// Write BookLayout.json in the book directory that does not go into the book format itself
        /// </summary>
        private async Task StoreBookLayout(StorageFolder bookFolder)
        {

            var content = new StringBuilder();
            content.AppendLine("{ \"layoutFormatVersion\": \"1.0\",");
            content.AppendLine("    \"sectionMeasures\": {");
            if (hasOriginalStyle && !version_2_6_compatibile)
            {
                content.AppendLine("        \"hasOriginalStyle\": true,");
            }
            content.Append("        \"characterCounts\": [");
            for(int i = 0; i < this.sections.Count; i++)
            {
                if (i > 0) content.Append(",");
                content.AppendFormat(" {0}", this.sections[i].CharacterCount);
            }
            content.AppendLine("]");
            content.AppendLine("    }");
            content.AppendLine("}");

            await BookFileHelper.CreateFileByPathAsync(bookFolder, "BookLayout.json", content.ToString());
        }

		/// <summary>
        /// Set the cover image in the book manifest, or remember the cover page that contains it
        /// </summary>
        private bool ExtractCoverImageFromPath(string href, string mediaType, bool imagePreferred)
        {
            if (mediaType == null || mediaType == "")
            {
                // With no media type given, it is guessed from the file name.
                mediaType = BookFileHelper.GetMimetypeFromFileName(href);
            }

            // Resolved against the OPF directory so it can be compared with item paths in
            // ConvertItem.
            href = GetPathFromPackageOpf(href);

            switch (mediaType)
            {
                case "image/gif":
                case "image/jpeg":
                case "image/jpg":
                case "image/png":
                case "image/bmp":
                    imagePreferred = true;
                    break;
                case "application/xml":
                case "application/xhtml+xml":
                case "text/html":
                case "text/x-oeb1-document":
                    imagePreferred = false;
                    break;
                default:
                    break;
            }

            if (imagePreferred)
            {
                book.CoverPageImage = BookFileHelper.GetCoverImageFileName(href);
                return true;
            }

            // The image itself is picked later, when this page is translated and nextImageIsCover
            // is true for it.
            this.coverPageImagePath = href;
            return true;
        }

		/// <summary>
        /// Get cover image from various places inside the OPF file and save it as a book cover
        /// Note that we also have a fallback mechanism in place, which uses the first image found inside the content.
        /// </summary>
        /// <remarks>
        /// There are 3 main ways of making cover of the EPUB
        /// 1) guide/reference type="cover"
        /// 2) manifest/item id="cover" HTML cover page
        /// 3) manifest/item id="cover-image" JPEG cover image
        /// There should be nothing to prevent a single epub to have all 3 of those.
        ///
        /// Guide
        /// <guide>
        ///    <reference type="cover" title="Cover" href="Cover.xhtml"/>
        ///    <reference type="text" title="Beginning" href="Text/chapter1.xhtml"/>
        /// </guide>
        /// Manifest
        /// <manifest>
        ///    <item media-type="directory" id="Cover"/>
        ///    <item href="Cover/cover.html" id="cover" media-type="application/xml"/>
        ///    <item href="Cover/cover.jpeg" id="cover-image" media-type="image/jpeg"/>
        /// </manifest>
        /// Spine
        /// <spine toc="ncx">
        ///    <itemref idref="cover" linear="no"/>
        ///    <itemref idref="foreword" linear="yes"/>
        /// </spine>
        /// </remarks>
        private void GetCoverImageFromGuide(XDocument packageDocument)
        {
            var packageElement = packageDocument.ElementAnyNs(opfPackage);
            IEnumerable<XElement> items = packageElement.ElementAnyNs(opfManifest).ElementsAnyNs(opfItem);
            XElement item;
            
            // Check the guide element
            var guideElement = packageElement.ElementAnyNs(opfGuide);
            if (guideElement != null)
            {
                foreach (var reference in guideElement.ElementsAnyNs(opfReference))
                {
                    // The constant dcType ("type") is used here as an attribute name.
                    if (reference.AttributeAnyNsValue(dcType).ToLower() == "cover")
                    {
                        string href = reference.AttributeAnyNsValue("href");
                        href = System.Uri.UnescapeDataString(href);
                        if (ExtractCoverImageFromPath(href, null, false))
                        {
                            return;

                        }
                    }
                }
            }

            // Another method is used in Project Gutenberg books:
            //<metadata <meta name="cover" content="cover-image.jpg" />
            // Plus:
            //<dc:coverpage>cover-image.jpg</dc:coverpage>
            var metadata = packageElement.ElementAnyNs(opfMetadata);
            if (metadata != null)
            {
                foreach (var element in metadata.Elements())
                {
                    if (element.Name.LocalName == opfMeta && element.AttributeAnyNsValue("name").ToLower() == "cover")
                    {
                        var content = element.AttributeAnyNsValue("content");
                        item = items.ElementByRef("id", content);
                        if (item != null)
                        {
                            string mediaType = item.AttributeAnyNsValue("media-type");
                            string href = item.AttributeAnyNsValue("href");
                            href = System.Uri.UnescapeDataString(href);
                            if (ExtractCoverImageFromPath(href, mediaType, true))
                            {
                                return;
                            }
                        }
                    }

                    if (element.Name.LocalName == dcCoverpage)
                    {
                        string href = element.Value;
                        href = System.Uri.UnescapeDataString(href);
                        if (ExtractCoverImageFromPath(href, null, true))
                        {
                            return;
                        }
                    }
                    else if (element.Name.LocalName == opfDcMetadata)
                    {
                        var coverPageNode = element.ElementAnyNs(dcCoverpage);
                        if (coverPageNode != null)
                        {
                            string href = coverPageNode.Value;
                            href = System.Uri.UnescapeDataString(href);
                            if (ExtractCoverImageFromPath(href, null, true))
                            {
                                return;
                            }
                        }
                    }

                    // This method is used in some Baen's Free Library epubs
                    if (element.Name.LocalName == opfXMetadata)
                    {
                        var embeddedCoverElement = element.ElementAnyNs(opfEmbeddedCover);
                        if (embeddedCoverElement != null)
                        {
                            string href = embeddedCoverElement.Value;
                            href = System.Uri.UnescapeDataString(href);
                            if (ExtractCoverImageFromPath(href, null, true))
                            {
                                return;
                            }
                        }
                    }
                }
            }

            // An item with id "cover" defaults to being a page, while "cover-image" defaults to an
            // image. Either way, a raster media type still forces the image branch.
            var explicitCover = false;
            item = items.ElementByRef("id", "cover");
            if (item == null)
            {
                explicitCover = true;
                item = items.ElementByRef("id", "cover-image");
            }
            if (item != null)
            {
                string mediaType = item.AttributeAnyNsValue("media-type");
                string href = item.AttributeAnyNsValue("href");
                href = System.Uri.UnescapeDataString(href);

                ExtractCoverImageFromPath(href, mediaType, explicitCover);
                return;
            }
        }

		/// <summary>
        /// If the book has cover image inside, it saves it into the book folder
        /// </summary>
        private async Task StoreCoverImage()
        {
            try
            {
                var coverFileName = await BookFileHelper.SaveExternalCoverImage(
                    this.bookFolder,
                    this.book,
                    this.loadingFromCloud);

                bool coverEncountered = false;
                if (this.book.CoverPageImage == null || this.book.CoverPageImage.Length == 0)
                {
                    if (coverFileName != null)
                    {
                        this.book.CoverPageImage = BookFileHelper.GetCoverImageFileName(coverFileName);
                        coverEncountered = true;
                    }
                    else if (this.coverPageImageHint != null)
                    {
                        this.book.CoverPageImage = this.coverPageImageHint;
                    }
                }

                if (this.book.CoverPageImage != null && this.book.CoverPageImage != "" && !coverEncountered)
                {
                    int index = this.book.CoverPageImage.IndexOf('/', "ms-appdata:///local/library/".Length) + 1;
                    var relativePath = this.book.CoverPageImage.Substring(index);
                    // A result of zero drops the in-book cover and falls back to the saved
                    // external cover, or to none.
                    if (await BookFileHelper.ExtractFile(this.bookFolder, this.bookContainer, relativePath) == 0)
                    {
                        this.book.CoverPageImage = null;
                        if (coverFileName != null)
                        {
                            this.book.CoverPageImage = BookFileHelper.GetCoverImageFileName(coverFileName);
                        }
                    }
                }

                this.coverPageImagePath = null;
            }
            catch (Exception)
            {
                this.dataLossWarningEncountered = true;

                AnalyticsTracker.CountError(ErrorCategory.StoreCoverImage);
            }
        }
    }
}
