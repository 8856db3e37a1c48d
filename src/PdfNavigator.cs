using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using Windows.Storage;

namespace Scriptorium
{
    /// <summary>
    /// Opens a PDF book with iTextSharp and hands out its pages as operator readers. The whole file
    /// is read into memory on load. Fonts are read once per document and shared by its pages.
    /// </summary>
    internal sealed class PdfNavigator
    {
        private DocumentReader pdfReader = null;
        private readonly Dictionary<string, CMapAwareDocumentFont> fontsByReference = new Dictionary<string, CMapAwareDocumentFont>();
        private readonly Dictionary<PdfObject, CMapAwareDocumentFont> directFonts = new Dictionary<PdfObject, CMapAwareDocumentFont>(ReferenceEqualityComparer.Instance);
        private CMapAwareDocumentFont missingFont = null;

        /// <summary>
        /// The reader of the loaded document; null before LoadPdfBook and after Close.
        /// </summary>
        internal DocumentReader PdfReader
        {
            get { return this.pdfReader; }
        }

        internal async Task LoadPdfBook(StorageFile pdfFile)
        {
            byte[] pdfData = await File.ReadAllBytesAsync(pdfFile.Path);
            Close();
            this.pdfReader = new DocumentReader(pdfData);
        }

        /// <summary>
        /// The page number counts from 1. The reader maps the page's crop box, as shown with its
        /// rotation, into a frame of the given size: scaled to fit the frame as PdfBook2 fits the
        /// page image, origin at the top left, y growing downwards.
        /// </summary>
        internal PdfPageReader GetPage(int pageNumber, int pageFrameWidth, int pageFrameHeight)
        {
            PdfDictionary page = this.pdfReader.GetPageN(pageNumber);
            if (page == null)
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumber), "The PDF book has no page " + pageNumber + ".");
            }
            return new PdfPageReader(this, this.pdfReader.GetPageContent(pageNumber), page.GetAsDict(PdfName.Resources),
                this.pdfReader.GetCropBox(pageNumber), this.pdfReader.GetPageRotation(pageNumber), pageFrameWidth, pageFrameHeight);
        }

        /// <summary>
        /// The font that a resource dictionary names, read on first use. iTextSharp reads fonts by
        /// reference, so a font given directly in the resources is first added to the document's
        /// objects. A missing font is taken as Helvetica with WinAnsi encoding.
        /// </summary>
        internal CMapAwareDocumentFont GetFont(PdfObject fontObject)
        {
            CMapAwareDocumentFont font;
            if (fontObject is PrIndirectReference reference)
            {
                string key = reference.Number + " " + reference.Generation;
                if (!this.fontsByReference.TryGetValue(key, out font))
                {
                    font = new CMapAwareDocumentFont(reference);
                    this.fontsByReference.Add(key, font);
                }
                return font;
            }
            if (fontObject is PdfDictionary fontDictionary)
            {
                if (!this.directFonts.TryGetValue(fontDictionary, out font))
                {
                    font = new CMapAwareDocumentFont(this.pdfReader.AddPdfObject(fontDictionary));
                    this.directFonts.Add(fontDictionary, font);
                }
                return font;
            }
            if (this.missingFont == null)
            {
                PdfDictionary helvetica = new PdfDictionary(PdfName.Font);
                helvetica.Put(PdfName.Subtype, PdfName.Type1);
                helvetica.Put(PdfName.Basefont, PdfName.Helvetica);
                helvetica.Put(PdfName.Encoding, PdfName.WinAnsiEncoding);
                this.missingFont = new CMapAwareDocumentFont(this.pdfReader.AddPdfObject(helvetica));
            }
            return this.missingFont;
        }

        internal void Close()
        {
            if (this.pdfReader != null)
            {
                this.pdfReader.Close();
                this.pdfReader = null;
            }
            this.fontsByReference.Clear();
            this.directFonts.Clear();
            this.missingFont = null;
        }

        /// <summary>
        /// iTextSharp 5 gave the document information as a Dictionary; iTextSharp.LGPLv2.Core gives
        /// an INullValueDictionary, copied here into a Dictionary.
        /// </summary>
        internal sealed class DocumentReader : iTextSharp.text.pdf.PdfReader
        {
            internal DocumentReader(byte[] pdfData) : base(pdfData)
            {
            }

            internal new Dictionary<string, string> Info
            {
                get { return new Dictionary<string, string>(base.Info); }
            }
        }
    }

    /// <summary>
    /// Reads the content of one page operator by operator: Move steps to the next operator, and the
    /// other members read its operands. The content of a form XObject is read in place of its Do,
    /// between a q and a Q, after a cm with the form's matrix; an image XObject stays a Do. Inline
    /// images are skipped. Content that cannot be parsed ends where it breaks.
    /// </summary>
    internal sealed class PdfPageReader
    {
        // Forms nested deeper than this are drawn as a Do, so that a form that draws itself ends.
        private const int MaximumFormDepth = 16;

        /// <summary>
        /// Maps the page's user space into the frame given to PdfNavigator.GetPage.
        /// </summary>
        internal readonly Matrix deviceMatrix;

        private readonly PdfNavigator navigator;
        private readonly Stack<KeyValuePair<PdfContentParser, PdfDictionary>> contents = new Stack<KeyValuePair<PdfContentParser, PdfDictionary>>();
        private List<PdfObject> operands = new List<PdfObject>();
        private PdfArray pendingFormMatrix = null;

        internal PdfPageReader(PdfNavigator navigator, byte[] content, PdfDictionary resources, iTextSharp.text.Rectangle cropBox, int rotation, int pageFrameWidth, int pageFrameHeight)
        {
            this.navigator = navigator;
            this.contents.Push(new KeyValuePair<PdfContentParser, PdfDictionary>(new PdfContentParser(new PrTokeniser(content ?? new byte[0])), resources));
            float left = cropBox.Left, bottom = cropBox.Bottom, right = cropBox.Right, top = cropBox.Top;
            this.BoundingBox = new SRectangle(left, bottom, cropBox.Width, cropBox.Height);
            rotation = ((rotation % 360) + 360) % 360;
            float shownWidth = rotation % 180 == 0 ? cropBox.Width : cropBox.Height;
            float shownHeight = rotation % 180 == 0 ? cropBox.Height : cropBox.Width;
            // The same choice as PdfBook2.GetPageImagePrivate: fit the height, unless the page
            // would then be wider than the frame.
            float scale = ((pageFrameHeight / shownHeight) * shownWidth > pageFrameWidth) ? pageFrameWidth / shownWidth : pageFrameHeight / shownHeight;
            // The page turns clockwise by its rotation; the shown top left corner becomes the origin.
            switch (rotation)
            {
                case 90:
                    this.deviceMatrix = new Matrix(0, scale, scale, 0, -bottom * scale, -left * scale);
                    break;
                case 180:
                    this.deviceMatrix = new Matrix(-scale, 0, 0, scale, right * scale, -bottom * scale);
                    break;
                case 270:
                    this.deviceMatrix = new Matrix(0, -scale, -scale, 0, top * scale, right * scale);
                    break;
                default:
                    this.deviceMatrix = new Matrix(scale, 0, 0, -scale, -left * scale, top * scale);
                    break;
            }
        }

        /// <summary>
        /// The page's crop box in user space: Left and Top are its lower left x and y.
        /// </summary>
        internal SRectangle BoundingBox { get; }

        /// <summary>
        /// The current operator, e.g. "Tj", "cm" or "q"; null before the first Move.
        /// </summary>
        internal string Operator { get; private set; }

        internal bool Move()
        {
            if (this.pendingFormMatrix != null)
            {
                this.operands = new List<PdfObject>(this.pendingFormMatrix.ArrayList);
                this.pendingFormMatrix = null;
                this.Operator = "cm";
                return true;
            }
            while (this.contents.Count > 0)
            {
                PdfContentParser parser = this.contents.Peek().Key;
                IList<PdfObject> parsed;
                try
                {
                    parsed = parser.Parse(this.operands);
                }
                catch (Exception)
                {
                    parsed = null;
                }
                if (parsed == null || parsed.Count == 0 || parsed[parsed.Count - 1].Type != PdfContentParser.COMMAND_TYPE)
                {
                    // This content has ended; a form's content is closed by the Q that balances its q.
                    this.contents.Pop();
                    this.operands = new List<PdfObject>();
                    if (this.contents.Count == 0)
                    {
                        this.Operator = null;
                        return false;
                    }
                    this.Operator = "Q";
                    return true;
                }
                this.operands = parsed as List<PdfObject> ?? new List<PdfObject>(parsed);
                this.Operator = this.operands[this.operands.Count - 1].ToString();
                this.operands.RemoveAt(this.operands.Count - 1);
                if (this.Operator == "BI")
                {
                    // The inline image's dictionary follows as the operands of ID.
                    continue;
                }
                if (this.Operator == "ID")
                {
                    SkipInlineImageData(parser.Tokeniser);
                    continue;
                }
                if (this.Operator == "Do")
                {
                    // A form becomes its q here; an image stays the Do.
                    EnterForm();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The operand of Tc, Tw, Tz, TL, Ts and Tr.
        /// </summary>
        internal float TextPropertyValue
        {
            get { return GetNumber(0); }
        }

        /// <summary>
        /// The font and size of Tf. The style stays empty; PdfBook2 derives it from the name.
        /// </summary>
        internal SFont GetFont()
        {
            PdfName resourceName = this.operands.Count > 0 ? this.operands[0] as PdfName : null;
            PdfDictionary fonts = this.contents.Peek().Value?.GetAsDict(PdfName.Font);
            PdfObject fontObject = (resourceName != null && fonts != null) ? fonts.Get(resourceName) : null;
            CMapAwareDocumentFont font = this.navigator.GetFont(fontObject);
            string fontName = "Helvetica";
            if (iTextSharp.text.pdf.PdfReader.GetPdfObject(fontObject) is PdfDictionary fontDictionary)
            {
                // A Type3 font has no base name; its resource name stands in.
                PdfName baseFont = iTextSharp.text.pdf.PdfReader.GetPdfObject(fontDictionary.Get(PdfName.Basefont)) as PdfName;
                fontName = PdfName.DecodeName((baseFont ?? resourceName).ToString());
            }
            return new SFont(fontName, font, "", GetNumber(1));
        }

        /// <summary>
        /// The matrix of Tm and cm.
        /// </summary>
        internal Matrix TransformationMatrix
        {
            get { return new Matrix(GetNumber(0), GetNumber(1), GetNumber(2), GetNumber(3), GetNumber(4), GetNumber(5)); }
        }

        /// <summary>
        /// The offset of Td and TD as a translation.
        /// </summary>
        internal Matrix NewLineOffset
        {
            get { return new Matrix(GetNumber(0), GetNumber(1)); }
        }

        /// <summary>
        /// The array of TJ, one chunk per element: a string with no adjustment, or a number with no
        /// bytes.
        /// </summary>
        internal List<STextChunk> TextChunks
        {
            get
            {
                List<STextChunk> chunks = new List<STextChunk>();
                if (this.operands.Count > 0 && this.operands[0] is PdfArray array)
                {
                    foreach (PdfObject element in array.ArrayList)
                    {
                        if (element is PdfString text)
                        {
                            chunks.Add(new STextChunk(text.GetOriginalBytes(), 0));
                        }
                        else if (element is PdfNumber number)
                        {
                            chunks.Add(new STextChunk(new byte[0], number.FloatValue));
                        }
                    }
                }
                return chunks;
            }
        }

        /// <summary>
        /// The string of Tj, ' and " (the last string operand) as a single chunk.
        /// </summary>
        internal List<STextChunk> SingleTextChunk
        {
            get
            {
                List<STextChunk> chunks = new List<STextChunk>();
                for (int i = this.operands.Count - 1; i >= 0; i--)
                {
                    if (this.operands[i] is PdfString text)
                    {
                        chunks.Add(new STextChunk(text.GetOriginalBytes(), 0));
                        break;
                    }
                }
                return chunks;
            }
        }

        /// <summary>
        /// The index-th point of a path operator (m and l have one), in user space.
        /// </summary>
        internal SPoint GetPoint(int index)
        {
            return new SPoint(GetNumber(2 * index), GetNumber(2 * index + 1));
        }

        /// <summary>
        /// The operands of re: x, y, width, height in user space.
        /// </summary>
        internal SRectangle Rectangle
        {
            get { return new SRectangle(GetNumber(0), GetNumber(1), GetNumber(2), GetNumber(3)); }
        }

        /// <summary>
        /// The image of Do.
        /// </summary>
        internal SImage Image
        {
            get { return new SImage(); }
        }

        /// <summary>
        /// The colour of rg, RG, sc, scn, SC and SCN as "#RRGGBBAA": the numeric operands read as
        /// gray (one), RGB (three) or CMYK (four); anything else, such as a pattern, is black.
        /// </summary>
        internal string RGBColor
        {
            get
            {
                List<float> components = new List<float>();
                foreach (PdfObject operand in this.operands)
                {
                    if (operand is PdfNumber number)
                    {
                        components.Add(number.FloatValue);
                    }
                }
                switch (components.Count)
                {
                    case 1:
                        return ToColor(components[0], components[0], components[0]);
                    case 3:
                        return ToColor(components[0], components[1], components[2]);
                    case 4:
                        float black = 1 - components[3];
                        return ToColor((1 - components[0]) * black, (1 - components[1]) * black, (1 - components[2]) * black);
                    default:
                        return ToColor(0, 0, 0);
                }
            }
        }

        /// <summary>
        /// The colour of g and G as "#RRGGBBAA".
        /// </summary>
        internal string GrayColor
        {
            get { return ToColor(GetNumber(0), GetNumber(0), GetNumber(0)); }
        }

        private float GetNumber(int index)
        {
            return (index < this.operands.Count && this.operands[index] is PdfNumber number) ? number.FloatValue : 0;
        }

        private static string ToColor(float red, float green, float blue)
        {
            return "#" + ToColorByte(red) + ToColorByte(green) + ToColorByte(blue) + "FF";
        }

        private static string ToColorByte(float component)
        {
            return ((int)Math.Round(Math.Clamp(component, 0f, 1f) * 255)).ToString("X2");
        }

        /// <summary>
        /// For a Do that names a form XObject: starts reading the form's content (with its own
        /// resources, else the current ones) and makes the current operator its q.
        /// </summary>
        private bool EnterForm()
        {
            PdfName name = this.operands.Count > 0 ? this.operands[0] as PdfName : null;
            PdfDictionary resources = this.contents.Peek().Value;
            PdfDictionary xObjects = resources?.GetAsDict(PdfName.Xobject);
            if (name == null || xObjects == null || this.contents.Count > MaximumFormDepth)
            {
                return false;
            }
            if (!(iTextSharp.text.pdf.PdfReader.GetPdfObject(xObjects.Get(name)) is PrStream form) || !PdfName.Form.Equals(form.GetAsName(PdfName.Subtype)))
            {
                return false;
            }
            byte[] content;
            try
            {
                content = iTextSharp.text.pdf.PdfReader.GetStreamBytes(form);
            }
            catch (Exception)
            {
                return false;
            }
            this.contents.Push(new KeyValuePair<PdfContentParser, PdfDictionary>(new PdfContentParser(new PrTokeniser(content)), form.GetAsDict(PdfName.Resources) ?? resources));
            this.pendingFormMatrix = form.GetAsArray(PdfName.Matrix);
            this.operands = new List<PdfObject>();
            this.Operator = "q";
            return true;
        }

        /// <summary>
        /// Skips an inline image's data: after one white-space byte, up to the EI that stands
        /// between white space (or the end).
        /// </summary>
        private static void SkipInlineImageData(PrTokeniser tokeniser)
        {
            int previous = tokeniser.Read();
            int current = tokeniser.Read();
            while (current != -1)
            {
                int next = tokeniser.Read();
                if (current == 'E' && next == 'I' && IsWhiteSpace(previous))
                {
                    int after = tokeniser.Read();
                    if (after == -1 || IsWhiteSpace(after))
                    {
                        return;
                    }
                    previous = next;
                    current = after;
                    continue;
                }
                previous = current;
                current = next;
            }
        }

        private static bool IsWhiteSpace(int c)
        {
            return c == ' ' || c == '\n' || c == '\r' || c == '\t' || c == '\f' || c == 0;
        }
    }
}
