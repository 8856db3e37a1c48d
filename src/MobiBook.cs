/*
 * Reads a Mobipocket book from raw bytes and produces an HTML text, an NCX table of contents, an
 * OPF package and a set of image and font items, served by name through a book container. Open
 * builds the section collection, and the constructor processes the header in section 0 at once, so
 * parse errors surface from Open. ProcessMobiHeader first walks the resource sections to fill
 * mobiItems, then builds NCX, HTML, guide and OPF text, because the HTML image links and the OPF
 * depend on those items. Only non-K8 headers get this far; K8 ones throw InvalidDataException once
 * their resources are read. The HTML is then cleaned up: page break tags become br elements,
 * missing svg and xlink namespace declarations are added, and the metadata and guide elements are
 * cut out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Scriptorium
{
    class MobiBook
    {
        /// <summary>
        /// Serves the generated texts and the items as named entries; each lookup also records the
        /// name later returned by GetLastEntryName.
        /// </summary>
        private class MobiBookContainer: ABookContainer
        {
            MobiBook mobiBook;
            private string lastEntryName;
            public MobiBookContainer(MobiBook mobiBook, bool mobi8, string mimetype): base(mimetype)
            {
                this.mobiBook = mobiBook;
            }

            internal override byte[] GetEntry(string entryName)
            {
                lastEntryName = entryName;

                // "*.opf" acts as an alias for the package file, and the alias is recorded under
                // the real name.
                if (entryName == "*.opf" || entryName == opfFileName)
                {
                    lastEntryName = opfFileName;
                    return Encoding.UTF8.GetBytes(mobiBook.opfText);
                }
                else if (entryName == ncxFileName)
                {
                    return Encoding.UTF8.GetBytes(mobiBook.ncxText);
                }
                else if (entryName == htmlFileName)
                {
                    return Encoding.UTF8.GetBytes(mobiBook.htmlText);
                }
                else
                {
                    // Items are matched by name in a linear search; an unknown name returns null.
                    foreach (var mobiItem in mobiBook.mobiItems.Values)
                    {   
                        if (mobiItem.Name == entryName)
                        {
                            byte[] data = new byte[mobiItem.Data.Length];
                            // The stream is rewound first because item streams can sit at their
                            // end, as the inflated font MemoryStream does after CopyTo.
                            mobiItem.Data.Seek(0, SeekOrigin.Begin);
                            mobiItem.Data.Read(data, 0, data.Length);
                            return data;
                        }
                    }
                }
                return null;
            }

            internal override string GetLastEntryName()
            {
                return lastEntryName;
            }
        }

        /// <summary>
        /// Returns null when the data does not form a section collection; header problems throw
        /// from the constructor instead.
        /// </summary>
        public static MobiBook Open(byte[] data, string sourceUrl, string sourceFileName)
        {
            var book = SectionCollection.CreateSectionCollection(data);
            if (book == null) return null;
            return new MobiBook(book, sourceUrl, sourceFileName);
        }

        private string sourceUrl;
        private string sourceFileName;
        private SectionCollection mobiSections;
        private ByteSpan originalEpub;
        private int mobiItemCount;
        private const string htmlFileName = "content.html";
        private const string ncxFileName = "toc.ncx";
        private const string opfFileName = "package.opf";
        private string htmlText;
        private string ncxText;
        private string opfText;
        private Dictionary<int, MobiItem> mobiItems = new Dictionary<int, MobiItem>();

        private MobiBook(SectionCollection mobiSections, string sourceUrl, string sourceFileName)
        {
            this.mobiSections = mobiSections;
            this.sourceUrl = sourceUrl;
            this.sourceFileName = sourceFileName;
            

            List<MobiHeader> mobiHeaders = new List<MobiHeader>();
            int mobiHeader = ProcessMobiHeader(0);

            // ProcessMobiHeader returns the index of a BOUNDARY section or -1, and finding one is
            // reported under code 107.
            if (mobiHeader != -1)
            {
                AnalyticsTracker.CountError(107);
            }
        }

        /// <summary>
        /// A default ByteSpan has length 0, so this stays false unless an SRCS section was found.
        /// </summary>
        public bool HasOriginalEpub { get { return originalEpub.Length != 0; } }

        public bool HasMobi7Book { get; private set; }

        public bool HasMobi8Book { get; private set; }

        public  bool IsPrintReplica { get; private set; }

        public Stream OriginalEpub { get { return originalEpub.CreateStream(); } }

        /// <summary>
        /// Each access creates a new container over the same book.
        /// </summary>
        public ABookContainer Mobi7Book { get { return new MobiBookContainer(this, false, "application/x-mobipocket-ebook"); } }

        public ABookContainer Mobi8Book { get { return new MobiBookContainer(this, false, "application/x-mobipocket-ebook"); } }

        private int ProcessMobiHeader(int headerSection)
        {
            MobiHeader mobiHeader = new MobiHeader(mobiSections, headerSection);

            // Encrypted and print replica books throw FormatException; the replica case sets
            // IsPrintReplica before throwing.
            if (mobiHeader.IsEncrypted) throw new FormatException();

            if (mobiHeader.IsPrintReplica)
            {
                IsPrintReplica = true;
                throw new FormatException();
            }

            if (mobiHeader.IsK8)
            {
                HasMobi8Book = true;
            }
            else
            {
                HasMobi7Book = true;
            }

            int boundary = -1;

            List<string> fontNames = new List<string>();

            // Every visited section, skipped ones included, takes the next resourceIndex. Item
            // keys and file names therefore follow section order from the first resource section,
            // and this is the 0-based numbering HtmlBuilder maps recindex values onto.
            for (int i = mobiHeader.firstResourceSectionIndex; i < mobiSections.sectionCount; i++)
            {
                int resourceIndex = mobiItemCount++;
                ByteSpan section = mobiSections.LoadSection(i);
                ByteSpan section4 = section.Span(0, 4);
                // The whole section is compared, so only a section of exactly these 8 bytes ends
                // the walk.
                if (section == "BOUNDARY")
                {
                    boundary = i;
                    break;
                }
                else if (
                    section4 == "FLIS" || section4 == "FCIS" || 
                    section4 == "FDST" || section4 == "DATP" ||
                    section4 == "CMET" || (section4 == "\u00E9\u008E\r\n" && section.Length == 4) ||
                    section4 == "RESC")
                {
                    /* skip */;
                }
                else if (section4 == "SRCS")
                {
                    // The first 16 bytes are skipped and the rest is kept as the original EPUB,
                    // sharing the loaded section's bytes.
                    originalEpub = section.Tail(16);
                }
                else if (section4 == "FONT")
                {
                    // Any exception while reading a font section is swallowed; the section gets no
                    // item, though it has still used up a resourceIndex.
                    try
                    {
                        Utilities.UnpackInt(section, 4); // uncompressedLength
                        int flags = Utilities.UnpackInt(section, 8); // flags
                        int dataStart = Utilities.UnpackInt(section, 12); // dataStart
                        int xorKeyLen = Utilities.UnpackInt(section, 16); // xorKeyLength
                        int xorKeyStart = Utilities.UnpackInt(section, 20); // xorKeyStart

                        var fontData = section.Tail(dataStart);

                        // begin font decode
                        int dataEnd = fontData.Length;
                        // At most the first 1040 bytes of the font data are XORed.
                        dataEnd = Math.Min(dataEnd, 1040);

                        ByteSpan fontHeader = section.Span(dataStart, dataStart + 4);
                        string fontExtension;
                        // The four bytes at dataStart choose the extension; any other value gets
                        // .dat and is counted under code 108.
                        if (fontHeader == "\0\x1\0\0" || fontHeader == "true" || fontHeader == "ttcf")
                        {
                            fontExtension = ".ttf";
                        }
                        else if (fontHeader == "OTTO")
                        {
                            fontExtension = ".otf";
                        }
                        else
                        {
                            fontExtension = ".dat";
                            AnalyticsTracker.CountError(108);
                        }

                        string fontName = string.Format("Fonts/font{0}{1}", resourceIndex, fontExtension);

                        if ((flags & 0x2) != 0)
                        {
                            // de-obfuscate section
                            var xorKey = section.Span(xorKeyStart, xorKeyStart + xorKeyLen);
                            // The key repeats every xorKeyLen bytes. Because fontData shares the
                            // section's array, the XOR changes the bytes that the streams below
                            // read.
                            for (int index = 0; index < dataEnd; index++)
                            {
                                fontData[index] ^= xorKey[index % xorKeyLen];
                            }
                            if (fontExtension == ".ttf" || fontExtension == ".otf")
                            {
                                fontNames.Add(fontName);
                            }
                        }

                        var content = fontData.AsStream();
                        Stream output = content;
                        // Compressed fonts skip two bytes before the data given to DeflateStream,
                        // and the result is a new MemoryStream left positioned at its end.
                        if ((flags & 0x1) != 0)
                        {
                            output = new MemoryStream();
                            using (var inflater = new DeflateStream(fontData.Tail(2).AsStream(), CompressionMode.Decompress))
                            {
                                inflater.CopyTo(output);
                            }
                        }
                        mobiItems[resourceIndex] = new MobiItem { SectionIndex = i, Name = fontName, Data = output };
                    }
                    catch
                    {
                    }
                }
                else 
                {
                    // Every other section is treated as an image, and an unrecognised format still
                    // becomes an item with a .dat name.
                    string extension = Utilities.DetectImageExtension(section);
                    if (extension == null) extension = ".dat";

                    string imageFileName = string.Format("Images/image{0}{1}", resourceIndex, extension);
                    mobiItems[resourceIndex] = new MobiItem { SectionIndex = i, Name = imageFileName, Data = section.CreateStream() };
                }
            }

            // K8 headers end here, after their resources are read; only the older format goes on
            // to build texts.
            if (mobiHeader.IsK8)
            {
                throw new InvalidDataException();
            }
            else
            {
                var metadata = mobiHeader.BuildMetadata();

                var ncxBuilder = new NcxBuilder(mobiHeader, htmlFileName);
                ncxBuilder.ParseNcx();

                // Title and UniqueID must each have at least one value in the metadata.
                ncxText = ncxBuilder.BuildNcx(metadata[MobiTag.Title][0], metadata[MobiTag.UniqueID][0]);
                // The index data parsed for the NCX supplies anchor positions to the HTML.
                htmlText = HtmlBuilder.BuildHtmlText(mobiHeader, metadata, mobiItems, ncxBuilder.indexData);

                // The guide is read out of htmlText here, before RemoveBogusElement below cuts it
                // out.
                var guideText = BuildGuideText();
                var opfBuilder = new OpfBuilder(metadata, new[]{ htmlFileName}, mobiItems, mobiHeader, guideText);
                opfText = opfBuilder.BuildOpf(ncxFileName, false);

                // A self-closing tag ending in pagebreak, such as <x:pagebreak/>, becomes a br
                // element; the next line does the same for an empty open and close pair.
                htmlText = Regex.Replace(htmlText, "<[^>]+pagebreak/>", "<br class='bbr-pagebreak'/>");
                htmlText = Regex.Replace(htmlText, "<[^>]*pagebreak></[^>]*pagebreak>", "<br class='bbr-pagebreak'/>");
                
                // These run on the finished HTML so that any svg: or xlink: prefix left in it gets
                // a declaration.
                EnsureNamespaceDefinition("svg", "http://www.w3.org/2000/svg");
                EnsureNamespaceDefinition("xlink", "http://www.w3.org/1999/xlink");
                RemoveBogusElement("metadata");
                RemoveBogusElement("guide");
            }
            return boundary;
        }

        /// <summary>
        /// When the prefix occurs after the first character and no xmlns declaration exists, the
        /// declaration goes just before the first '&gt;' in the text. It therefore lands on the
        /// first tag, so "&lt;html&gt;&lt;body&gt;" becomes "&lt;html
        /// xmlns:svg='...'&gt;&lt;body&gt;".
        /// </summary>
        private void EnsureNamespaceDefinition(string prefix, string namespaceName)
        {
            var xmlnsPrefix = prefix + ":";
            if (htmlText.IndexOf(xmlnsPrefix) > 0 && htmlText.IndexOf("xmlns:" + prefix) < 0)
            {
                var xlinkUsePosition = htmlText.IndexOf(">");
                htmlText = htmlText.Substring(0, xlinkUsePosition)
                         + " xmlns:" + prefix + "='" + namespaceName + "'"
                         + htmlText.Substring(xlinkUsePosition);
            }
        }

        /// <summary>
        /// Cuts from the first "&lt;tag" through the first closing tag, inclusive; nothing happens
        /// unless both are found after position 0.
        /// </summary>
        private void RemoveBogusElement(string tag)
        {
            int pos = htmlText.IndexOf("<" + tag);
            if (0 < pos)
            {
                int endPosition = htmlText.IndexOf("</" + tag + ">");
                if (0 < endPosition)
                {
                    htmlText = htmlText.Substring(0, pos) + htmlText.Substring(endPosition + ("</" + tag + ">").Length);
                }
            }
        }

        /// <summary>
        /// Returns the inner text of the first guide element, matched case-insensitively, with
        /// position links pointed into the HTML file; otherwise it returns an empty string.
        /// </summary>
        private string BuildGuideText()
        {
            string guideText = "";
            int pos = htmlText.IndexOf("<guide>", StringComparison.OrdinalIgnoreCase);
            if (0 <= pos)
            {
                pos += "<guide>".Length;
                int posEnd = htmlText.IndexOf("</guide>", pos, StringComparison.OrdinalIgnoreCase);
                if (pos < posEnd)
                {
                    guideText = htmlText.Substring(pos, posEnd - pos);

                    var htmlFileRef = string.Format("href='{0}#filepos$1'", htmlFileName);
                    // filepos='0012' becomes href='content.html#filepos12', matching the anchor
                    // ids HtmlBuilder inserted. The next replace drops any filepos attribute left
                    // whose value does not start with a quote.
                    guideText = Regex.Replace(guideText, "filepos=['\"]?0*(\\d+)['\"]?", htmlFileRef, RegexOptions.IgnoreCase);
                    guideText = Regex.Replace(guideText, "filepos=[^'\"][^ >]*", "", RegexOptions.IgnoreCase);

                    guideText += "\n";
                }
            }
            return guideText;
        }
    }
}
