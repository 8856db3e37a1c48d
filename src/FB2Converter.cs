/*
 * Turns a parsed FictionBook XML document into XHTML section files, an NCX table of contents, a
 * book manifest and a layout file inside a storage folder. A family of _parse methods walks the
 * XML through the generic _parseElement and writes HTML into one shared buffer. Open tags are
 * tracked on a stack, so once the buffer passes a size threshold they can be closed, the buffer
 * saved as a finished section, and the tags reopened in the next one. While writing, the walk
 * records which section each id lands in, where each href value sits, a character count per
 * section, and a tree of nav points that mirrors bodies, sections and poems. ConvertBook parses
 * everything before it stores any file, so links are rewritten to section file names only once
 * every id is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using System.Xml.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.IO.Compression;


namespace Scriptorium
{
    /// <summary>
    /// The fields hold the state of one conversion and are filled in step by step as ConvertBook
    /// parses and then stores the book.
    /// </summary>
    class FB2Converter
	{
        string sourceUrl;
        XDocument fb2Document;
        StorageFolder bookFolder;
        bool loadingFromCloud;
        BookManifestBuilder book;
        /// <summary>
        /// _htmlTexts, _characterCounts and _hyperlinkLocationsList are parallel lists: index i
        /// holds finished section i's HTML, its counted characters and the href positions inside
        /// that HTML. All three are appended together, in _checkSectionLimit and at the end of
        /// parsing in ConvertBook.
        /// </summary>
        List<String> _htmlTexts = new List<String>();
        List<int> _characterCounts = new List<int>();
        List<List<HyperlinkLocation>> _hyperlinkLocationsList = new List<List<HyperlinkLocation>>();
        /// <summary>
        /// _characterCount, _htmlText and _hyperlinkLocations describe the section still being
        /// written, whose index is _htmlTexts.Count.
        /// </summary>
        int _characterCount = 0;
        StringBuilder _htmlText = new StringBuilder();
        List<HyperlinkLocation> _hyperlinkLocations = new List<HyperlinkLocation>();
        /// <summary>
        /// Tags opened but not yet closed, innermost last; _checkSectionLimit closes and reopens
        /// them across a split.
        /// </summary>
        List<String> _htmlStack = new List<String>();
        string coverImagePath = null;
        string coverImageDataUri = null;
        /// <summary>
        /// Set while a body is parsed, so that section titles can check whether that body has a
        /// name attribute.
        /// </summary>
        XElement currentBody = null;
        /// <summary>
        /// Raised before a section's children are parsed, so a top-level section's title becomes
        /// h1, a section nested once inside it gets h2, and so on.
        /// </summary>
        int sectionDepth = 0;
        XElement ncx;
        XElement navMap;
        XElement navListOfImages;
        XElement navListOfTables;
        XElement navListOfPoems;
        XElement navListOfQuotes;
        /// <summary>
        /// The NCX element that new nav points are added under. It starts at navMap and moves down
        /// in OpenNavPoint and back up in CloseNavPoint.
        /// </summary>
        XElement currentNavPoint;
        /// <summary>
        /// Numbers the generated nav point ids; it advances for every nav point, including those
        /// that keep the element's own id.
        /// </summary>
        int sectionCounter = 0;
        /// <summary>
        /// Maps each id written into the HTML to the index of the section holding it; when an id
        /// repeats, the later section replaces the earlier one.
        /// </summary>
        Dictionary<string, int> idSection = new Dictionary<string, int>();
        private const string fb2ns = "http://www.gribuser.ru/xml/fictionbook/2.0";
        private const string fb2GenresNs = "http://www.gribuser.ru/xml/fictionbook/2.0/genres";
        private const string xmlNs = "http://www.w3.org/2000/xmlns/";
        private const string xlinkNs = "http://www.w3.org/1999/xlink";
        private const string ncxNs = "http://www.daisy.org/z3986/2005/ncx/";
        /// <summary>
        /// Past the soft limit a section is split only before one of the structural elements named
        /// in _checkSectionLimit; past the hard limit it is split before any element that triggers
        /// the check.
        /// </summary>
        private const int softSectionSizeThreshold = 60000;
        private const int hardSectionSizeThreshold = 80000;

        internal FB2Converter(string sourceUrl, string sourceFileName, string externalCoverUrl, XDocument fb2Document, StorageFolder bookFolder, bool loadingFromCloud, DateTime timeLoaded)
        {
            this.sourceUrl = sourceUrl;
            this.fb2Document = fb2Document;
            this.bookFolder = bookFolder;
            this.loadingFromCloud = loadingFromCloud;
            // The manifest is created empty here and receives its fields one by one while the
            // document is parsed.
            this.book = new BookManifestBuilder(sourceUrl, sourceFileName, externalCoverUrl, "application/fb2+zip", timeLoaded);
            // This must run before parsing, since OpenNavPoint adds to currentNavPoint, which
            // starts at the navMap created here.
            this.InitializeNcxRoots();
        }

        internal async Task ConvertBook()
        {
            // initialize
            this.book.PackageVersion = "FB2";
            // Parsing comes first because it is what sets coverImagePath and coverImageDataUri
            // when the title info names a cover image.
            this._parseFictionBook(this.fb2Document.Root);
            try
            {
                // An embedded cover is saved from its data URI. Otherwise BookFileHelper is asked
                // for an external cover, and a null file name leaves CoverPageImage unset.
                if (this.coverImagePath != null)
                {
                    await BookFileHelper.SaveImageAsync(this.bookFolder, this.coverImagePath, this.coverImageDataUri);
                    this.book.CoverPageImage = BookFileHelper.GetCoverImageFileName(this.coverImagePath);
                }
                else
                {
                    string coverFileName = await BookFileHelper.SaveExternalCoverImage(this.bookFolder, this.book, this.loadingFromCloud);
                    if (coverFileName != null)
                    {
                        this.book.CoverPageImage = BookFileHelper.GetCoverImageFileName(coverFileName);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while storing the cover is counted under a fixed number and
                // swallowed, so the rest of the book is still converted without a cover.
                AnalyticsTracker.CountError(33);
            }
            // The last section is flushed in the same way as in _checkSectionLimit. This always
            // happens, so even a book with no content produces a Section0.
            this._htmlTexts.Add(this._htmlText.ToString());
            this._htmlText.Clear();
            this._characterCounts.Add(this._characterCount);
            this._characterCount = 0;
            this._hyperlinkLocationsList.Add(this._hyperlinkLocations);
            // Section files are written only after the whole parse, so CorrectHyperlinks can
            // resolve links that point to ids appearing later in the book.
            await this.CreateNcxFile();
            await this._createSectionFiles();
            // The manifest is stored after _createSectionFiles, since that method fills in its
            // Sections list and Size.
            await this.book.StoreBookManifest(this.bookFolder);
            await StoreBookLayout(this.bookFolder, this._characterCounts);
        }

        /// <summary>
        /// Builds BookLayout.json by hand, with one character count per section in section order.
        /// For the counts 120 and 45 the array reads "characterCounts": [ 120, 45].
        /// </summary>
        internal static async Task StoreBookLayout(StorageFolder bookFolder, List<int> characterCounts)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{ \"layoutFormatVersion\": \"1.0\",");
            sb.AppendLine("    \"sectionMeasures\": {");
            sb.Append("        \"characterCounts\": [");
            for (int i = 0; i < characterCounts.Count; ++i) {
                if (i > 0) {
                    sb.Append(",");
                }
                sb.AppendFormat(" {0}", characterCounts[i]);
            }	
            sb.AppendLine("]");
            sb.AppendLine("    }");
            sb.AppendLine("}");
            await BookFileHelper.CreateFileByPathAsync(bookFolder, "BookLayout.json", sb.ToString());
        }

        /// <summary>
        /// Writes SectionN.xhtml for each finished section N after its links are rewritten, and
        /// adds each name to the manifest. Size is the sum of the rewritten section strings'
        /// lengths in characters.
        /// </summary>
        private async Task _createSectionFiles()
        {
            this.book.Size = 0;
            for (int i = 0; i < this._htmlTexts.Count; i++)
            {
                string section = "Section" + i + ".xhtml";
                this._htmlTexts[i] = this.CorrectHyperlinks(this._htmlTexts[i], this._hyperlinkLocationsList[i]);
                this.book.Sections.Add(section);
                await BookFileHelper.CreateFileByPathAsync(this.bookFolder, section, this._htmlTexts[i]);
                this.book.Size += this._htmlTexts[i].Length;
            }
        }

        /// <summary>
        /// Rewrites each recorded href value in one section. Going from the last location to the
        /// first keeps the earlier start indexes valid, because each edit changes only text at or
        /// after its own position.
        /// </summary>
        private string CorrectHyperlinks(string sectionText, List<HyperlinkLocation> hyperlinkLocations)
        {
            for (int i = hyperlinkLocations.Count; --i >= 0; )
            {
                HyperlinkLocation hl = hyperlinkLocations[i];
                string link = sectionText.Substring(hl.StartIndex, hl.Length);
                // An internal "#id" link is kept and prefixed with the file of the section holding
                // the id. With idSection["n1"] = 3, "#n1" becomes "Section3.xhtml#n1". If the id
                // is unknown, the value is cut out and the href is left empty.
                if (link[0] == '#')
                {
                    int so;
                    if (this.idSection.TryGetValue(link.Substring("#".Length), out so))
                    {
                        string newLink = "Section" + so + ".xhtml";
                        sectionText = sectionText.Substring(0, hl.StartIndex) + newLink + sectionText.Substring(hl.StartIndex);
                    }
                    else
                    {
                        sectionText = sectionText.Substring(0, hl.StartIndex) + sectionText.Substring(hl.StartIndex + hl.Length);
                    }
                    continue;
                }
                // An absolute URL goes through BookFileHelper.UpdateAbsoluteUrl and is replaced
                // only when that call returns a different string.
                if (Uri.IsWellFormedUriString(link, UriKind.Absolute))
                {
                    string newLink = BookFileHelper.UpdateAbsoluteUrl(link);
                    if (newLink != link)
                    {
                        sectionText = sectionText.Substring(0, hl.StartIndex) + newLink + sectionText.Substring(hl.StartIndex + hl.Length);
                    }
                    continue;
                }
                // remove wrong relative path link
                sectionText = sectionText.Substring(0, hl.StartIndex) + sectionText.Substring(hl.StartIndex + hl.Length);
            }
            return sectionText;
        }

        /// <summary>
        /// The navMap receives the nav point tree during parsing, while each of the four navList
        /// elements is given only its fixed label here.
        /// </summary>
        private void InitializeNcxRoots()
        {
            // Create ncx xml root.
            this.ncx = new XElement(XName.Get("ncx", ncxNs));
            this.navMap = new XElement(XName.Get("navMap", ncxNs));
            this.ncx.Add(this.navMap);
            this.currentNavPoint = this.navMap;

            // Add <navList> - list of images
            navListOfImages = new XElement(XName.Get("navList", ncxNs));
            ncx.Add(navListOfImages);
            XElement navLabel = new XElement(XName.Get("navLabel", ncxNs));
            navListOfImages.Add(navLabel);
            XElement navLabelText = new XElement(XName.Get("text", ncxNs));
            navLabel.Add(navLabelText);
            navLabelText.Add(new XText("ListOfImages"));

            // Add <navList> - list of tables
            navListOfTables = new XElement(XName.Get("navList", ncxNs));
            ncx.Add(navListOfTables);
            navLabel = new XElement(XName.Get("navLabel", ncxNs));
            navListOfTables.Add(navLabel);
            navLabelText = new XElement(XName.Get("text", ncxNs));
            navLabel.Add(navLabelText);
            navLabelText.Add(new XText("ListOfTables"));

            // Add <navList> - list of poems
            navListOfPoems = new XElement(XName.Get("navList", ncxNs));
            ncx.Add(navListOfPoems);
            navLabel = new XElement(XName.Get("navLabel", ncxNs));
            navListOfPoems.Add(navLabel);
            navLabelText = new XElement(XName.Get("text", ncxNs));
            navLabel.Add(navLabelText);
            navLabelText.Add(new XText("ListOfPoems"));

            // Add <navList> - list of quotes
            navListOfQuotes = new XElement(XName.Get("navList", ncxNs));
            ncx.Add(navListOfQuotes);
            navLabel = new XElement(XName.Get("navLabel", ncxNs));
            navListOfQuotes.Add(navLabel);
            navLabelText = new XElement(XName.Get("text", ncxNs));
            navLabel.Add(navLabelText);
            navLabelText.Add(new XText("ListOfQuotes"));
        }

        /// <summary>
        /// Opens a nav point and the matching div in the HTML. The id is the element's own id,
        /// otherwise "navId" plus the counter, such as navId0 for the first one. The content src
        /// names the section being written, so a caller that may split must call _checkSectionLimit
        /// before this. The id is set on the still-open div through _setAttribute, which records it
        /// in idSection, so links to this element resolve to the div's section.
        /// </summary>
        private void OpenNavPoint(XElement fbElement)
        {
            string id = "navId" + sectionCounter++;
            XElement navPoint = new XElement(XName.Get("navPoint", ncxNs));
            this.currentNavPoint.Add(navPoint);
            this.currentNavPoint = navPoint;
            XAttribute idAttribute = fbElement.Attribute("id");
            if (idAttribute != null)
            {
                id = idAttribute.Value;
            }
            navPoint.Add(new XAttribute("id", id));
            navPoint.Add(new XAttribute("class", fbElement.Name.LocalName));
            XElement navContent = new XElement(XName.Get("content", ncxNs));
            navPoint.Add(navContent);
            navContent.Add(new XAttribute("src", "Section" + this._htmlTexts.Count + ".xhtml#" + id));
            this._createElement("div", fbElement.Name.LocalName);
            this._setAttribute("id", id);
        }

        /// <summary>
        /// Moves the NCX position up one level and closes the div that OpenNavPoint opened. A nav
        /// point with no child nav points and no label text (only the first node of the first
        /// navLabel is read) is removed. The parent is read before Remove, because a removed
        /// element no longer has one.
        /// </summary>
        private void CloseNavPoint()
        {
            bool isEmpty = this.currentNavPoint.Elements(XName.Get("navPoint", ncxNs)).Count() == 0;
            XElement navLabel = this.currentNavPoint.Element(XName.Get("navLabel", ncxNs));
            XElement labelText = (navLabel == null ? null : navLabel.Element(XName.Get("text", ncxNs)));
            XNode node = (labelText == null ? null : labelText.FirstNode);
            string text = ((node != null) && (node is XText) ? ((XText)node).Value : "");
            XElement current = this.currentNavPoint.Parent;
            if (isEmpty && text.Trim().Length == 0) {
                this.currentNavPoint.Remove();
            }
            this.currentNavPoint = current;
            this._closeElement("div");
        }

        /// <summary>
        /// Each title parsed while a nav point is open adds another navLabel to it; CloseNavPoint
        /// only looks at the first one.
        /// </summary>
        private void AddNavLabel(string labelText)
        {
            // A title comes as HTML (a span per paragraph); the label is its text.
            labelText = PlainText(labelText);
            XElement navLabel = new XElement(XName.Get("navLabel", ncxNs));
            this.currentNavPoint.Add(navLabel);
            XElement navLabelText = new XElement(XName.Get("text", ncxNs));
            navLabel.Add(navLabelText);
            navLabelText.Add(new XText(labelText));
        }

        /// <summary>
        /// The ncx tree is serialized as it stands after parsing, with empty nav points already
        /// pruned by CloseNavPoint.
        /// </summary>
        private async Task CreateNcxFile()
        {
            // Store in file
            this.book.TableOfContents = "TableOfContents.ncx";
            await BookFileHelper.CreateFileByPathAsync(
                this.bookFolder, this.book.TableOfContents, this.ncx.ToString());
        }

        /// <summary>
        /// Decides, before nextFbElement is written, whether to start a new section. With 65000
        /// characters buffered, a section element triggers a split while a p element does not; with
        /// 85000 buffered, either one does.
        /// </summary>
        private void _checkSectionLimit(XElement nextFbElement)
        {
            if (this._htmlText.Length > softSectionSizeThreshold)
            {
                if (
                    nextFbElement.Name.LocalName == "section" ||
                    nextFbElement.Name.LocalName == "title" ||
                    nextFbElement.Name.LocalName == "subtitle" ||
                    nextFbElement.Name.LocalName == "table" ||
                    nextFbElement.Name.LocalName == "poem" ||
                    nextFbElement.Name.LocalName == "epigraph" ||
                    this._htmlText.Length > hardSectionSizeThreshold
                    )
                {
                    // close all opened elements
                    Stack<string> reopenStack = new Stack<string>();

                    // Closing from the innermost tag outward keeps the HTML well nested, and the
                    // stack makes the loop below reopen them outermost first. Reopened tags are
                    // written bare, without the class or attributes they had at first.
                    while (this._htmlStack.Count > 0)
                    {
                        string tag = this._htmlStack[this._htmlStack.Count - 1];
                        reopenStack.Push(tag);
                        this._closeElement(tag);
                    }
                    // save current section
                    this._htmlTexts.Add(this._htmlText.ToString());
                    this._htmlText.Clear();
                    this._characterCounts.Add(this._characterCount);
                    this._characterCount = 0;
                    this._hyperlinkLocationsList.Add(this._hyperlinkLocations);
                    this._hyperlinkLocations = new List<HyperlinkLocation>();

                    // reopen the closed elements in the new section
                    while (reopenStack.Count > 0)
                    {
                        string tag = reopenStack.Pop();
                        this._createElement(tag);
                    }
                }
            }
        }

        /// <summary>
        /// Finishes any pending opening tag, then starts a new one and leaves it unterminated, so
        /// _setAttribute can still add attributes until the next element, text or close ends it.
        /// The class and style values are written as given, with no escaping.
        /// </summary>
        private void _createElement(string tag, string classNames, string styleCssText)
        {
            this._completeOpeningTag(false);
            this._htmlText.Append('<');
            this._htmlText.Append(tag);
            if (classNames != null)
            {
                this._htmlText.Append(" class=\"");
                this._htmlText.Append(classNames);
                this._htmlText.Append('"');
            }
            if (styleCssText != null)
            {
                this._htmlText.Append(" style=\"");
                this._htmlText.Append(styleCssText);
                this._htmlText.Append('"');
            }
            this._htmlStack.Add(tag);
            this._tagOpened = true;
        }

        private void _createElement(string tag, string classNames)
        {
            this._createElement(tag, classNames, null);
        }

        private void _createElement(string tag)
        {
            this._createElement(tag, null, null);
        }

        /// <summary>
        /// Ends a pending opening tag with "&gt;", or with " /&gt;" for an element with no content.
        /// It does nothing when no tag is pending, so callers may call it freely.
        /// </summary>
        private void _completeOpeningTag(bool asNoscope)
        {
            if (this._tagOpened)
            {
                if (asNoscope)
                {
                    this._htmlText.Append(" />");
                }
                else
                {
                    this._htmlText.Append('>');
                }
                this._tagOpened = false;
            }
        }

        /// <summary>
        /// Appends to the pending opening tag, so it must run after _createElement and before any
        /// child content. An id records the current section in idSection. An href records where its
        /// escaped value sits: if the buffer is 50 long after writing href="#a", then StartIndex is
        /// 50 - 1 - 2 = 47 and Length is 2.
        /// </summary>
        private void _setAttribute(string attributeName, string attributeValue)
        {
            this._htmlText.Append(' ');
            this._htmlText.Append(attributeName);
            this._htmlText.Append("=\"");
            string entitizedValue = this.Entititize(attributeValue, true);
            this._htmlText.Append(entitizedValue);
            this._htmlText.Append('"');
            if (attributeName == "id")
            {
                this.idSection[attributeValue] = this._htmlTexts.Count;
            }
            else if (attributeName == "href")
            {
                HyperlinkLocation hl = new HyperlinkLocation();
                // The recorded start assumes the closing quote has just been appended; the value
                // is measured as written, since &, <, > and " are longer once escaped.
                hl.StartIndex = this._htmlText.Length - "'".Length - entitizedValue.Length;
                hl.Length = entitizedValue.Length;
                this._hyperlinkLocations.Add(hl);
            }
        }



        /// <summary>
        /// Writes the escaped text, then adds its trimmed length to the section count with a
        /// minimum of 1 per node. So "  Hi  " counts 2 and a node of only whitespace counts 1.
        /// </summary>
        private void _createTextNode(string text)
        {
            this._completeOpeningTag(false);
            this._htmlText.Append(this.Entititize(text, false));

            text = text.Trim();
            this._characterCount += Math.Max(1, text.Length);
        }

        /// <summary>
        /// Pops the innermost entry from the stack and writes the closing tag for the tag passed
        /// in, so callers must pass the tag they opened. A br or img that is still pending becomes
        /// self-closing.
        /// </summary>
        private void _closeElement(string tag)
        {
            /* we could do a sanity check but let us not, it is not worth it.*/
            String lastTag = this._htmlStack[this._htmlStack.Count - 1];
            this._htmlStack.RemoveAt(this._htmlStack.Count - 1);
            if (tag == "br" || tag == "img")
            {
                this._completeOpeningTag(true);
            }
            else
            {
                this._completeOpeningTag(false);
                this._htmlText.Append("</");
                this._htmlText.Append(tag);
                this._htmlText.Append('>');
            }
        }

        // just reject text node
        private void _rejectTextNode(XElement fbParent, string text)
        {
        }

        // just reject unknown attribute
        private void _rejectAttribute(XElement fbElement, XName attributeName, string attributeValue)
        {
        }

        /*
         * return text after converting all special characters to entities.
         */
        private string Entititize(string text, bool forAttributes)
        {
            // The & is replaced first, so the & of entities added by the later steps is not
            // escaped again: "a<b" becomes "a&lt;b", not "a&amp;lt;b". Quotes are escaped only for
            // attribute values.
            text = (new Regex("&")).Replace(text, "&amp;");
            text = (new Regex("<")).Replace(text, "&lt;");
            text = (new Regex(">")).Replace(text, "&gt;");
            if (forAttributes)
            {
                text = (new Regex("\"")).Replace(text, "&quot;");
            }
            return text;
        }

        /// <summary>
        /// True while an opening tag written by _createElement still lacks its closing "&gt;".
        /// </summary>
        private bool _tagOpened = false;

        /// <summary>
        /// A generic walk: it opens tag (if given) with the FB2 local name as its class, passes on
        /// the attributes, then the children in document order, and finally closes tag. Because
        /// attributes are handled before any child, their _setAttribute calls land inside the
        /// still-open tag.
        /// </summary>
        private void _parseElement(XElement fbElement, string tag, Action<XName, string> attributeCallback, Action<XElement> childElementCallback, Action<string> childTextCallback)
        {
            if (tag != null)
            {
                this._createElement(tag, fbElement.Name.LocalName);
            }
            if (attributeCallback != null)
            {
                foreach (XAttribute a in fbElement.Attributes())
                {
                    // Attributes in the xmlns namespace are skipped, values are trimmed, and empty
                    // values are dropped. A lang attribute is copied straight into the output for
                    // any element; with no attribute callback, no attribute is read at all, lang
                    // included.
                    if (a.Name.NamespaceName != xmlNs)
                    {
                        string attributeValue = a.Value.Trim();
                        if (attributeValue.Length > 0)
                        {
                            if (a.Name.LocalName == "lang")
                            {
                                this._setAttribute("lang", attributeValue);
                            }
                            else
                            {
                                attributeCallback(a.Name, attributeValue);
                            }
                        }
                    };
                }
            }
            // Child elements go to childElementCallback and non-empty text goes to
            // childTextCallback. Other node kinds, and any kind whose callback is null, are
            // dropped.
            foreach (XNode node in fbElement.Nodes())
            {
                if (node is XElement)
                {
                    if (childElementCallback != null)
                    {
                        childElementCallback((XElement)node);
                    }
                }
                else if (node is XText)
                {
                    if (childTextCallback != null)
                    {
                        string text = ((XText)node).Value;
                        if (text.Length > 0)
                        {
                            childTextCallback(text);
                        }
                    }
                }
            }
            if (tag != null)
            {
                this._closeElement(tag);
            }
        }
        
        /// <summary>
        /// Only body, description and binary children of the root are handled; root attributes are
        /// ignored. Binary elements write nothing here, since images read them directly through
        /// _getDataUri.
        /// </summary>
        private void _parseFictionBook(XElement fbElement)
		{
			this._parseElement(fbElement, null, delegate(XName attributeName, string attributeValue)
			{
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "body":
					this._parseBody(fbChildElement);
					break;
				case "description":
					this._parseDescription(fbChildElement);
					break;
				case "binary":
					this._parseBinary(fbChildElement);
					break;
				}
			}, delegate(string text)
			{
				this._rejectTextNode(fbElement, text);
			});
		}
        
        private void _parseBody(XElement fbElement)
		{
            // Each body becomes a top-level nav point. currentBody lets section titles inside a
            // named body be rendered as plain divs.
            this.OpenNavPoint(fbElement);
            this.currentBody = fbElement;
			this._parseElement(fbElement, null, delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "name")
				{
				}
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "image":
					this._parseImageType(fbChildElement, false);
					break;
				case "title":
					// The body title is written as an h1, and its text becomes the body nav
					// point's label.
					this.AddNavLabel(this._parseTitleType(fbChildElement, "h1", "title body-title"));
					break;
				case "epigraph":
					this._parseEpigraphType(fbChildElement);
					break;
				case "section":
					this._parseSectionType(fbChildElement);
					break;
				}
			}, delegate(string text)
			{
				this._rejectTextNode(fbElement, text);
			});
            this.currentBody = null;
            this.CloseNavPoint();
		}

        private void _parseBinary(XElement fbElement)
		{
        }
        
        private void _parseDescription(XElement fbElement)
		{
			// The metadata is written into the section HTML inside a div, in the same way as the
			// book text, while the field handlers also fill the manifest.
			this._parseElement(fbElement, "div", delegate(XName attributeName, string attributeValue)
			{
				this._rejectAttribute(fbElement, attributeName, attributeValue);
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "title-info":
					this._parseTitleInfo(fbChildElement);
					break;
				case "src-title-info":
					this._parseTitleInfo(fbChildElement);
					break;
				case "document-info":
					this._parseDocumentInfo(fbChildElement);
					break;
				case "publish-info":
					this._parsePublishInfo(fbChildElement);
					break;
				case "custom-info":
					this._parseCustomInfo(fbChildElement);
					break;
				}
			}, delegate(string text)
			{
				this._rejectTextNode(fbElement, text);
			});
		}

        private void _parseGenreType(XElement fbElement)
		{
            // Writes an empty center element with class genre; the genre text itself goes only to
            // the manifest.
            this._createElement("center", fbElement.Name.LocalName);
			string text = fbElement.Value.Trim();
			this.book.AddGenre(text);
            this._closeElement("center");
		}

        private void _parseId(XElement fbElement)
		{
            // In the same way as a genre, the id text is stored only as the manifest identifier,
            // with an empty center left in the HTML.
            this._createElement("center", fbElement.Name.LocalName);
			string text = fbElement.Value.Trim();
			this.book.Identifier = text;
            this._closeElement("center");
        }

        private void _parseTitleInfo(XElement fbElement)
		{
			// Because src-title-info also runs through this method, its genres, authors,
			// annotation, language and sequence are applied as well, and its single-value fields
			// replace earlier ones.
			this._parseElement(fbElement, "center", delegate(XName attributeName, string attributeValue)
			{
				this._rejectAttribute(fbElement, attributeName, attributeValue);
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "genre":
					this._parseGenreType(fbChildElement);
					break;
				case "author":
					this._parseAuthorType(fbChildElement, "author");
					break;
				case "book-title":
					// The heading is written only while the title is still empty, so a later
					// book-title, for example from src-title-info, adds neither a heading nor a
					// new title.
					if (this.book.Title == null || this.book.Title.Length == 0)
					{
						this.book.Title = this._parseTextFieldTypeForMetadata(fbChildElement);
					}
					break;
				case "annotation":
					// The annotation's HTML, sanitized, becomes the description; a later
					// annotation replaces an earlier one.
					this.book.Description = this._parseAnnotationType(fbChildElement);
					break;
				case "keywords":
					this._parseTextFieldType(fbChildElement, "center");
					break;
				case "date":
					this._parseDateType(fbChildElement, true);
					break;
				case "coverpage":
					// Only image children of the cover page are handled, and they are flagged as
					// cover images; the first one becomes the cover.
					this._parseElement(fbChildElement, "center", null, delegate(XElement fbImageElement)
					{
						string localName = fbImageElement.Name.LocalName;
						if (localName == "image")
						{
							this._parseImageType(fbImageElement, true);
						}
					}, null);
					break;
				case "lang":
					this.book.Language = fbChildElement.Value.Trim();
					break;
				case "src-lang":
					this.book.SourceLanguage = fbChildElement.Value.Trim();
					break;
				case "translator":
					this._parseAuthorType(fbChildElement, "translator");
					break;
				case "sequence":
					this._parseSequenceType(fbChildElement);
					break;
				}
			}, delegate(string text)
			{
				this._rejectTextNode(fbElement, text);
			});
		}

        private void _parseDocumentInfo(XElement fbElement)
		{
			// Authors listed here are added to the manifest with the role author, just like the
			// book's own authors.
			this._parseElement(fbElement, "center", delegate(XName attributeName, string attributeValue)
			{
				this._rejectAttribute(fbElement, attributeName, attributeValue);
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "author":
					this._parseAuthorType(fbChildElement, "author");
					break;
				case "program-used":
					this._parseTextFieldType(fbChildElement, "center");
					break;
				case "date":
					this._parseDateType(fbChildElement, true);
					break;
				case "src-url":
					this._parseTextFieldType(fbChildElement, "center");
					break;
				case "src-ocr":
					this._parseTextFieldType(fbChildElement, "center");
					break;
				case "id":
					this._parseId(fbChildElement);
					break;
				case "version":
					this._parseTextFieldType(fbChildElement, "center");
					break;
				case "history":
					// The history is written into the HTML, and the text returned by
					// _parseAnnotationType is not used.
					this._parseAnnotationType(fbChildElement);
					break;
				}
			}, delegate(string text)
			{
				this._rejectTextNode(fbElement, text);
			});
		}
        
        private void _parsePublishInfo(XElement fbElement)
		{
			this._parseElement(fbElement, "center", delegate(XName attributeName, string attributeValue)
			{
				this._rejectAttribute(fbElement, attributeName, attributeValue);
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "book-name":
					this._parseTextFieldType(fbChildElement, "center");
					break;
				case "publisher":
					this._parseTextFieldType(fbChildElement, "center");
					break;
				case "city":
					this._parseTextFieldType(fbChildElement, "center");
					break;
				case "isbn":
					this._parseTextFieldType(fbChildElement, "center");
					break;
				case "sequence":
					// A sequence here goes through the same handler as in title-info, so it
					// replaces the series name and number set there.
					this._parseSequenceType(fbChildElement);
					break;
				case "year":
					this._parseTextFieldType(fbChildElement, "center");
					break;
				}
			}, delegate(string text)
			{
				this._rejectTextNode(fbElement, text);
			});
		}

        private void _parseCustomInfo(XElement fbElement)
		{
			// The text of custom-info is written as it is, and its child elements are dropped.
			this._parseElement(fbElement, "center", delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "info-type")
				{
				}
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				}
			}, delegate(string text)
			{
				this._createTextNode(text);
			});
		}
        
        private void _parseStylesheet(XElement fbElement)
		{
			this._parseElement(fbElement, null, delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "type")
				{
				}
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				}
			}, delegate(string text)
			{
			});
		}
        
        private void _parseSectionType(XElement fbElement)
		{
            // The split check runs before OpenNavPoint, so that after a split the nav point's src
            // and the div both belong to the new section.
            this._checkSectionLimit(fbElement);
            this.OpenNavPoint(fbElement);
            ++sectionDepth;
			this._parseElement(fbElement, null, delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "id")
				{
				}
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "title":
                    {
                        // At depth 2 this gives "h2"; the depth has no upper cap.
                        string h = "h" + sectionDepth;
                        string cn = "title section-title";
                        // A body with a non-empty name attribute gets its titles as divs with a
                        // separate class.
                        if (this.currentBody.Attribute("name") != null && this.currentBody.Attribute("name").Value.Length > 0) {
                            // Titles inside a named (notes) body are not headings
                            h = "div";
                            cn = "title note-section-title";
                        }
                        this.AddNavLabel(this._parseTitleType(fbChildElement, h, cn));
                        break;
                    }
                case "epigraph":
					this._parseEpigraphType(fbChildElement);
					break;
				case "image":
					this._parseImageType(fbChildElement, false);
					break;
				case "annotation":
					this._parseAnnotationType(fbChildElement);
					break;
				case "section":
					this._parseSectionType(fbChildElement);
					break;
				case "p":
					this._parsePType(fbChildElement, "div");
					break;
				case "poem":
					this._parsePoemType(fbChildElement);
					break;
				case "subtitle":
					this._parsePType(fbChildElement, "div");
					break;
				case "cite":
					this._parseCiteType(fbChildElement);
					break;
				case "empty-line":
                    // An empty line becomes <br class="empty-line" />.
                    this._createElement("br", fbChildElement.Name.LocalName);
                    this._closeElement("br");
                    break;
                case "table":
					this._parseTableType(fbChildElement);
					break;
				}
			}, delegate(string text)
			{
				this._createTextNode(text);
			});
            --sectionDepth;
            this.CloseNavPoint();
        }
        
        private void _parseStyleType(XElement fbElement, string tag)
		{
			// Same as _parseNamedStyleType except for the attribute it checks; both hand child
			// elements to _parseStyleTypeChild, so inline styles can nest.
			this._parseElement(fbElement, tag, delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "href")
				{
				}
			}, this._parseStyleTypeChild, delegate(string text)
			{
				this._createTextNode(text);
			});
		}
        
        private void _parseNamedStyleType(XElement fbElement, string tag)
		{
			this._parseElement(fbElement, tag, delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "name")
				{
				}
			}, this._parseStyleTypeChild, delegate(string text)
			{
				this._createTextNode(text);
			});
		}
        
        private void _parseLinkType(XElement fbElement)
		{
			// An FB2 link becomes an a element. The href passes through _setAttribute, which
			// records it so that CorrectHyperlinks can rewrite it later.
			this._parseElement(fbElement, "a", delegate(XName attributeName, string attributeValue)
			{
				string localName = attributeName.LocalName;
				if (localName != "type")
				{
					if (localName == "href")
					{
						this._setAttribute("href", attributeValue);
					}
				}
				else
				{
                    // A type attribute is copied only when it is in the xlink or FB2 namespace;
                    // one with no namespace is dropped.
                    if (attributeName.NamespaceName == xlinkNs)
                    {
                        this._setAttribute("type", attributeValue);
                    }
                    else if (attributeName.NamespaceName == fb2ns) {
                        this._setAttribute("type", attributeValue);
                    }
                }
			}, delegate(XElement fbChildElement)
			{
				// Inside a link only strong, emphasis and style children are kept; other elements,
				// such as images or nested links, are dropped.
				switch (fbChildElement.Name.LocalName)
				{
				case "strong":
					this._parseStyleLinkType(fbChildElement, "b");
					break;
				case "emphasis":
					this._parseStyleLinkType(fbChildElement, "i");
					break;
				case "style":
					this._parseStyleLinkType(fbChildElement, "span");
					break;
				}
			}, delegate(string text)
			{
				this._createTextNode(text);
			});
		}
        
        private void _parseStyleLinkType(XElement fbElement, string tag)
		{
			// Styled text inside a link: it can nest further styles but drops any other element.
			this._parseElement(fbElement, tag, delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "type")
				{
				}
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "strong":
					this._parseStyleLinkType(fbChildElement, "b");
					break;
				case "emphasis":
					this._parseStyleLinkType(fbChildElement, "i");
					break;
				case "style":
					this._parseStyleLinkType(fbChildElement, "span");
					break;
				}
			}, delegate(string text)
			{
				this._createTextNode(text);
			});
		}
        
        private void _parseSequenceType(XElement fbElement)
		{
			// The name and number attributes set the manifest series fields. A nested sequence is
			// handled afterwards, so the innermost one wins. The HTML gets only an empty center,
			// since text is ignored.
			this._parseElement(fbElement, "center", delegate(XName attributeName, string attributeValue)
			{
				string localName = attributeName.LocalName;
                if (localName != "name")
                {
                    if (localName == "number")
                    {
                        this.book.SeriesNumber = BookFileHelper.Sanitize(attributeValue);
                    }
                }
                else
                {
                    this.book.Series = BookFileHelper.Sanitize(attributeValue);
                }
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "sequence":
					this._parseSequenceType(fbChildElement);
					break;
				}
			}, delegate(string text)
			{
			});
		}
        
        private void _parseTableType(XElement fbElement)
		{
            // Only tr rows and td cells are kept; other children such as th are dropped. Cells go
            // through _parsePType, so a long table can be split between cells, with table and tr
            // reopened bare in the next section.
            this._parseElement(fbElement, "table", delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "align")
				{
				}
			}, delegate(XElement fbTrElement)
			{
				string localName = fbTrElement.Name.LocalName;
				if (localName == "tr")
				{
					this._parseElement(fbTrElement, "tr", delegate(XName attributeName, string attributeValue)
					{
						string text = attributeName.LocalName;
						if (text == "align")
						{
						}
					}, delegate(XElement fbTdElement)
					{
						string localName2 = fbTdElement.Name.LocalName;
						if (localName2 == "td")
						{
							this._parsePType(fbTdElement, "td");
						}
					}, delegate(string text)
					{
						this._rejectTextNode(fbTrElement, text);
					});
				}
			}, delegate(string text)
			{
				this._rejectTextNode(fbElement, text);
			});
		}

        private void _parseAuthorType(XElement fbElement, string role)
		{
			Author author = new Author(role);
			
			// Name parts are read from the child elements' full text, not written as HTML, so the
			// output holds only an empty center classed author.
			this._parseElement(fbElement, "center", delegate(XName attributeName, string attributeValue)
			{
				this._rejectAttribute(fbElement, attributeName, attributeValue);
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "first-name":
					author.FirstName = fbChildElement.Value.Trim();
					break;
				case "middle-name":
					author.MiddleName = fbChildElement.Value.Trim();
					break;
				case "last-name":
					author.LastName = fbChildElement.Value.Trim();
					break;
				case "nickname":
					author.NickName = fbChildElement.Value.Trim();
					break;
				case "home-page":
					author.HomePage = fbChildElement.Value.Trim();
					break;
				case "email":
					author.Email = fbChildElement.Value.Trim();
					break;
				}
			}, delegate(string text)
			{
				this._rejectTextNode(fbElement, text);
			});
            // The name falls back from last name to first name, nickname, home page and email,
            // taking the first one that is given (an absent part is null).
            author.Name = BookFileHelper.Sanitize(!string.IsNullOrEmpty(author.LastName) ? author.LastName : !string.IsNullOrEmpty(author.FirstName) ? author.FirstName : !string.IsNullOrEmpty(author.NickName) ? author.NickName : !string.IsNullOrEmpty(author.HomePage) ? author.HomePage : author.Email);
			// The author is added only when the sanitized name is not null.
			if (author.Name != null)
			{
				this.book.Authors.Add(author);
			}
		}

        private void _parseTextFieldType(XElement fbElement, string tag)
		{
			// Writes the escaped text inside tag, or bare text when tag is null; child elements
			// are dropped.
			this._parseElement(fbElement, tag, delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "attr1")
				{
				}
			}, null, delegate(string text)
			{
				this._createTextNode(text);
			});
		}
        
        private string _parseTextFieldTypeForMetadata(XElement fbElement)
		{
            // The title is written into the HTML as a book heading, and its text is returned for
            // the manifest.
            this._createElement("h1", "title book-title");
            // The pending "<h1 ...>" is completed first, so the captured text starts after its
            // ">".
            this._completeOpeningTag(false);
            int tc = this._htmlTexts.Count;
            int tx = this._htmlText.Length;
            this._parseTextFieldType(fbElement, null);
            // The captured range runs from the saved position to the current end, with the length
            // clamped at zero.
            string st = this._htmlText.ToString(tx, Math.Max(this._htmlText.Length - tx,0));
            this._closeElement("h1");
            return BookFileHelper.Sanitize(PlainText(st));
        }

        // The text of an HTML fragment written by this converter: tags read as spaces, entities decoded.
        private static string PlainText(string html)
        {
            // Example: "<span>Part</span><span>One</span>" becomes " Part  One ", then " Part One
            // ", and is trimmed to "Part One"; an entity such as &amp; is turned back into &.
            return System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), "\\s+", " ")).Trim();
        }
        
        private void _parseDateType(XElement fbElement, bool isBookDate)
		{
			// Attributes are handled before text, so a value attribute sets DatePublished first
			// and any text inside the element then replaces it. Dates that are not book dates,
			// such as a poem's, are only written.
			this._parseElement(fbElement, "center", delegate(XName attributeName, string attributeValue)
			{
				string localName = attributeName.LocalName;
				if (localName == "value")
				{
					if (isBookDate)
					{
						this.book.DatePublished = BookFileHelper.Sanitize(attributeValue);
					}
				}
			}, null, delegate(string text)
			{
				if (isBookDate)
				{
					this.book.DatePublished = text.Trim();
				}
				this._createTextNode(text);
			});
		}
        
        /// <summary>
        /// Writes a title inside tag and returns the HTML it produced, which then becomes a nav
        /// label. A one-paragraph title "Part One" returns &lt;span class="p"&gt;Part
        /// One&lt;/span&gt;; when nothing is written, the result is "???".
        /// </summary>
        private string _parseTitleType(XElement fbElement, string tag, string classNames)
		{
            this._createElement(tag, classNames);
            // Completing the opening tag first keeps its ">" out of the returned HTML.
            this._completeOpeningTag(false);

            int beforePos = this._htmlText.Length;
			this._parseElement(fbElement, null, delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "id")
				{
				}
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "p":
					this._parsePType(fbChildElement, "span");
					break;
				case "empty-line":
                    this._createElement("br");
                    this._closeElement("br");
                    break;
				}
			}, delegate(string text)
			{
				this._createTextNode(text);
			});
            int afterPos = this._htmlText.Length;
            string ret = beforePos < afterPos ? this._htmlText.ToString(beforePos, afterPos - beforePos) : "???";
            this._closeElement(tag);
            return ret;
        }

        /// <summary>
        /// Looks for a root-level binary element whose id matches and builds a data URI from its
        /// content type and base64 text, such as "data:image/jpeg;base64,...". If no match is
        /// found, the id is returned unchanged.
        /// </summary>
        private string _getDataUri(XElement fbElement, string uri)
        {
            foreach (XElement e in fbElement.Document.Root.Elements())
            {
                if (e.Name.LocalName == "binary" && e.Attribute("id").Value == uri)
                {
                    return "data:" + e.Attribute("content-type").Value + ";base64," + ((XText)e.FirstNode).Value;
                }
            }
            return uri;
        }
        
        private void _parseImageType(XElement fbElement, bool isCoverPageImage)
		{
            // The img element is wrapped in a center element classed image-wrapper. Images have no
            // child elements, and any text inside them is dropped.
            this._createElement("center", "image-wrapper");
            this._parseElement(fbElement, "img", delegate(XName attributeName, string attributeValue)
            {
				string localName = attributeName.LocalName;
				if (localName == "href")
				{
					// The first character of href is dropped, so "#pic" gives the id "pic". The
					// data URI is written as the img's title attribute.
					string id = attributeValue.Substring(1);
					string uri = this._getDataUri(fbElement, id);
					this._setAttribute("title", uri);
                    // Only the first cover image is remembered, under the path "images/" plus its
                    // id, such as images/pic; ConvertBook saves it later.
                    if (isCoverPageImage && this.coverImagePath == null)
                    {
                        this.coverImagePath = "images/" + id;
                        this.coverImageDataUri = uri;
                    }
				}
				else if (localName == "alt")
				{
					this._setAttribute("alt", attributeValue);
				}
			}, null, delegate(string text)
			{
				this._rejectTextNode(fbElement, text);
			});
            this._closeElement("center");
		}
        
        private void _parseStyleTypeChild(XElement fbChildElement)
		{
            switch (fbChildElement.Name.LocalName)
            {
                case "strong":
                    this._parseStyleType(fbChildElement, "b");
                    break;
                case "emphasis":
                    this._parseStyleType(fbChildElement, "i");
                    break;
                case "style":
                    this._parseNamedStyleType(fbChildElement, "span");
                    break;
                case "sup":
                    this._parseNamedStyleType(fbChildElement, "sup");
                    break;
                case "sub":
                    this._parseNamedStyleType(fbChildElement, "sub");
                    break;
                case "a":
                    this._parseLinkType(fbChildElement);
                    break;
                case "image":
                    this._parseImageType(fbChildElement, false);
                    break;
                case "code":
                    this._parseStyleType(fbChildElement, "code");
                    break;
                // Any other inline element is wrapped in u and keeps its content.
                default:
                    this._parseStyleType(fbChildElement, "u");
                    break;
            }
        }
        
        private void _parsePType(XElement fbElement, string tag)
		{
            // The split check runs before the paragraph's tag opens, so splits fall between
            // paragraphs, lines or cells and never inside their own text.
            this._checkSectionLimit(fbElement);

            this._parseElement(fbElement, tag, delegate(XName attributeName, string attributeValue)
			{
				string localName = attributeName.LocalName;
				// Only id is copied to the output; style, align and valign are read and dropped.
				if (localName == "id")
				{
					this._setAttribute("id", attributeValue);
					return;
				}
				if (localName == "style" || localName == "align" || localName == "valign")
				{
				}
			}, this._parseStyleTypeChild, delegate(string text)
			{
				this._createTextNode(text);
			});
		}
        
        private void _parseCiteType(XElement fbElement)
		{
			// A cite becomes a blockquote, and its text-author is written as a nested blockquote.
			this._parseElement(fbElement, "blockquote", delegate(XName attributeName, string attributeValue)
			{
				string localName = attributeName.LocalName;
				if (localName == "id")
				{
					this._setAttribute("id", attributeValue);
				}
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "p":
					this._parsePType(fbChildElement, "div");
					break;
				case "poem":
					this._parsePoemType(fbChildElement);
					break;
				case "empty-line":
                    this._createElement("br");
                    this._closeElement("br");
                    break;
				case "text-author":
					this._parseTextFieldType(fbChildElement, "blockquote");
					break;
				}
			}, delegate(string text)
			{
				this._createTextNode(text);
			});
        }
        
        private void _parsePoemType(XElement fbElement)
		{
            // A poem gets its own nav point with class poem, but no split check of its own; its
            // lines are checked one by one in _parseStanza.
            this.OpenNavPoint(fbElement);

            this._parseElement(fbElement, null, delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "id")
				{
				}
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "title":
					// A poem title is written as a div, not a heading, and labels the poem's nav
					// point.
					this.AddNavLabel(this._parseTitleType(fbChildElement, "div", "title poem-title"));
					break;
				case "epigraph":
					this._parseEpigraphType(fbChildElement);
					break;
				case "stanza":
					this._parseStanza(fbChildElement);
					break;
				case "text-author":
					this._parseTextFieldType(fbChildElement, "blockquote");
					break;
				case "date":
					this._parseDateType(fbChildElement, false);
					break;
				}
			}, delegate(string text)
			{
				this._createTextNode(text);
			});
            this.CloseNavPoint();
        }
        
        private void _parseStanza(XElement fbElement)
		{
            // A stanza becomes a blockquote, and each v line becomes a div through _parsePType, so
            // a long poem can be split between lines.
            this._parseElement(fbElement, "blockquote", delegate(XName attributeName, string attributeValue)
			{
				string text = attributeName.LocalName;
				if (text == "id")
				{
				}
			}, delegate(XElement fbChildElement)
			{
				string localName = fbChildElement.Name.LocalName;
				if (localName == "v")
				{
					this._parsePType(fbChildElement, "div");
				}
			}, delegate(string text)
			{
				this._createTextNode(text);
			});
		}
        
        private void _parseEpigraphType(XElement fbElement)
		{
			// An epigraph becomes a blockquote with its id kept, holding paragraphs, poems, cites,
			// empty lines and a nested text-author blockquote.
			this._parseElement(fbElement, "blockquote", delegate(XName attributeName, string attributeValue)
			{
				string localName = attributeName.LocalName;
				if (localName == "id")
				{
					this._setAttribute("id", attributeValue);
				}
			}, delegate(XElement fbChildElement)
			{
				switch (fbChildElement.Name.LocalName)
				{
				case "p":
					this._parsePType(fbChildElement, "div");
					break;
				case "poem":
					this._parsePoemType(fbChildElement);
					break;
				case "cite":
					this._parseCiteType(fbChildElement);
					break;
				case "empty-line":
                    this._createElement("br");
                    this._closeElement("br");
                    break;
				case "text-author":
					this._parseTextFieldType(fbChildElement, "blockquote");
					break;
				}
			}, delegate(string text)
			{
				this._createTextNode(text);
			});
		}

        /// <summary>
        /// Writes an annotation and returns its HTML, even if sections were split along the way.
        /// The pending opening tag is completed first, so its "&gt;" is not captured.
        /// </summary>
        private string _parseAnnotationType(XElement fbElement)
        {
            this._completeOpeningTag(false);
            int tc = this._htmlTexts.Count;
            int tx = this._htmlText.Length;
            this._parseElement(fbElement, "center", delegate (XName attributeName, string attributeValue)
            {
                string localName = attributeName.LocalName;
                if (localName == "id")
                {
                    this._setAttribute("id", attributeValue);
                }
            }, delegate (XElement fbChildElement)
            {
                switch (fbChildElement.Name.LocalName)
                {
                    case "p":
                        this._parsePType(fbChildElement, "div");
                        break;
                    case "poem":
                        this._parsePoemType(fbChildElement);
                        break;
                    case "cite":
                        this._parseCiteType(fbChildElement);
                        break;
                    case "empty-line":
                        this._createElement("br");
                        this._closeElement("br");
                        break;
                }
            }, delegate (string text)
            {
                this._createTextNode(text);
            });
            StringBuilder sb = new StringBuilder();
            // After a split, the start lies in an already saved section. With tx = 59000 and one
            // split, the result is _htmlTexts[tc] from offset 59000, then any whole sections saved
            // in between, then the whole current buffer.
            if (tc < this._htmlTexts.Count) 
            {
                sb.Append(this._htmlTexts[tc].Substring(tx));
                ++tc;
                tx = 0;
                for (; tc < this._htmlTexts.Count; ++tc)
                {
                    sb.Append(this._htmlTexts[tc]);
                }
                sb.Append(this._htmlText.ToString(tx, this._htmlText.Length - tx));
            }
            else
            {
                sb.Append(this._htmlText.ToString(tx, this._htmlText.Length - tx));
            }
            return BookFileHelper.Sanitize(sb.ToString());
        }
    }
}
