using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace Scriptorium
{
    public sealed class PdfBook2
    {
        private PdfNavigator                    pdfNavigator    = null;
        private StorageFile                     pdfFile         = null;
        private PdfDocument                     pdfDocument     = null;
        private byte[]                          textBytes       = new byte[80];
        private int                             textByteCount   = 0;

        private class PageBuildingState
        {
            internal readonly IList<TextRun>               textLayout;
            internal readonly CanvasPageBuilder                 canvasPageBuilder;
            internal readonly Stack<GraphicsState>              graphicsStateStack;
            internal iTextSharp.text.pdf.parser.Matrix          textMatrix;
            internal iTextSharp.text.pdf.parser.Matrix          textLineMatrix;

            internal PageBuildingState(CanvasPageBuilder canvasPageBuilder)
            {
                this.textLayout = new List<TextRun>();
                this.graphicsStateStack = new Stack<GraphicsState>();
                this.canvasPageBuilder = canvasPageBuilder;
            }
        };

        /// <summary>
        /// Resets the file, the document and the navigator before searching, so that a failed load
        /// leaves no part of the previous book in use. Text layout then builds a fresh navigator
        /// from the new file on its next call.
        /// </summary>
        internal async Task<bool> LoadPdfBookInternal(StorageFolder libraryFolder, string bookKey)
        {
            this.pdfFile = null;
            this.pdfDocument = null;
            if (this.pdfNavigator != null)
            {
                this.pdfNavigator.Close();
                this.pdfNavigator = null;
            }
            StorageFolder bookFolder = await libraryFolder.GetFolderAsync(bookKey);
            foreach (StorageFile file in await bookFolder.GetFilesAsync())
            {
                // The first file whose name ends in ".pdf", in any letter case, is taken; any
                // other PDFs in the same book folder are ignored.
                if (file.Name.ToLower().EndsWith(".pdf"))
                {
                    this.pdfFile = file;
                    break;
                }
            }
            // A book folder without a PDF fails the load with an exception rather than returning
            // false.
            if (this.pdfFile == null)
            {
                throw new Exception("PDF file not found");
            }
            this.pdfDocument = await PdfDocument.LoadFromFileAsync(this.pdfFile);
            return true;
        }

        public IAsyncOperation<bool> LoadPdfBookAsync(StorageFolder libraryFolder, string bookKey)
        {
            return AsyncInfo.Run(ct => LoadPdfBookInternal(libraryFolder, bookKey));
        }

        public uint PageImageCount
        {
            get
            {
                // Reports zero pages until a book has been loaded.
                return this.pdfDocument != null ? this.pdfDocument.PageCount : 0;
            }
        }

        public IAsyncOperation<PageDescriptor> GetPageImageAsync(uint pageNumber, uint pageFrameWidth, uint pageFrameHeight)
        {
            return AsyncInfo.Run(ct => GetPageImagePrivate(pageNumber, pageFrameWidth, pageFrameHeight));
        }

        /// <summary>
        /// Returns null when no document is loaded. The page number is passed straight to
        /// Windows.Data.Pdf GetPage, which counts pages from zero.
        /// </summary>
        private async Task<PageDescriptor> GetPageImagePrivate(uint pageNumber, uint pageFrameWidth, uint pageFrameHeight)
        {
            // this will not throw error: relies on the library caller code validation
            if (this.pdfDocument == null)
            {
                return null;
            }

            PdfPage pdfPage = this.pdfDocument.GetPage(pageNumber);
            PdfPageRenderOptions options = new PdfPageRenderOptions();
            options.BitmapEncoderId = BitmapEncoder.JpegEncoderId;
            String extension = "jpg";
            double factor = 1;
            // Decides which side of the frame binds. Fitting the page to the frame height would
            // make it this wide; if that is wider than the frame, the page is fitted to the width
            // instead. For example, a 600x800 page in a 1000x1000 frame would be 750 wide at full
            // height, so it fits the height with factor 1.25 and renders at 750x1000.
            if (((pageFrameHeight / pdfPage.Size.Height) * pdfPage.Size.Width) > pageFrameWidth)
            {
                factor = pageFrameWidth / pdfPage.Size.Width;
                // Only one destination dimension is set, so the renderer keeps the page aspect
                // ratio for the other.
                options.DestinationWidth = pageFrameWidth;
            }
            else
            {
                factor = pageFrameHeight / pdfPage.Size.Height;
                options.DestinationHeight = pageFrameHeight;
            }
            using (InMemoryRandomAccessStream randomAccessStream = new InMemoryRandomAccessStream())
            {
                await pdfPage.RenderToStreamAsync(randomAccessStream, options);
                byte[] bytes = new byte[randomAccessStream.Size];
                randomAccessStream.Seek(0);
                randomAccessStream.AsStreamForRead().Read(bytes, 0, bytes.Length);
                StringBuilder stringBuilder = new StringBuilder();
                // The result is a CSS-style url(data:...;base64,...) string, so the caller can use
                // it directly as an image source.
                stringBuilder.Append("url(data:");
                stringBuilder.Append(extension);
                stringBuilder.Append(";base64,");
                stringBuilder.Append(Convert.ToBase64String(bytes, 0, bytes.Length));
                stringBuilder.Append(")");
                // return an encoded string representing an actual image. The string will be a valid url specification: url(...) 
                return new PageDescriptor(pageNumber, (float)(pdfPage.Size.Width * factor), (float)(pdfPage.Size.Height * factor), pdfPage.Dimensions.BleedBox, stringBuilder.ToString());
            }
        }

        public IAsyncOperation<IList<TextRun>> GetTextLayoutAsync(uint pageNumber, uint pageFrameWidth, uint pageFrameHeight)
        {
            return AsyncInfo.Run(ct => GetTextLayoutInternal(pageNumber, pageFrameWidth, pageFrameHeight));
        }

        /// <summary>
        /// Requires LoadPdfBook to have set the file first. The navigator is built lazily on the
        /// first text request and reused for later pages until another book is loaded.
        /// </summary>
        internal async Task<IList<TextRun>> GetTextLayoutInternal(uint pageNumber, float pageFrameWidth, float pageFrameHeight)
        {
            if (this.pdfFile == null)
            {
                throw new Exception("PDF Book was not loaded. You must call LoadPdfBook before getting text layout");
            }
            if (this.pdfNavigator == null)
            {
                this.pdfNavigator = new PdfNavigator();
                await this.pdfNavigator.LoadPdfBook(this.pdfFile);
            }
            // The navigator receives a page number one greater than the one passed to
            // GetPageImageAsync, which takes the same page number for the same page.
            GetPageDescriptor(pageNumber + 1, pageFrameWidth, pageFrameHeight, out IList<TextRun> textLayout);
            return textLayout;
        }

        /// <summary>
        /// Walks the page content operators in stream order and keeps only text state and
        /// positions. Path, colour and state operators are still forwarded to the canvas builder so
        /// its transformation and state stack stay in step. It always returns null; the result
        /// comes back through textLayout.
        /// </summary>
        private PageDescriptor GetPageDescriptor(uint pageNumber, float pageFrameWidth, float pageFrameHeight, out IList<TextRun> textLayout)
        {
            // initialize global state
            if (this.pdfNavigator == null)
            {
                textLayout = null;
                return null;
            }
            PdfPageReader pageReader = this.pdfNavigator.GetPage((int)pageNumber, (int)pageFrameWidth, (int)pageFrameHeight);
            // Passes the point (bounding box width, 0) through the device matrix. The translated
            // coordinates give the canvas origin offset for this page.
            iTextSharp.text.pdf.parser.Matrix cropTransformation = new iTextSharp.text.pdf.parser.Matrix(pageReader.BoundingBox.Width, 0).Multiply(pageReader.deviceMatrix);
            PageBuildingState pageBuildingState = new PageBuildingState(new CanvasPageBuilder(pageNumber, cropTransformation[iTextSharp.text.pdf.parser.Matrix.I31], cropTransformation[iTextSharp.text.pdf.parser.Matrix.I32]));
            pageBuildingState.canvasPageBuilder.SetTransformationMatrix(pageReader.deviceMatrix);
            // This is the graphics state in effect; q pushes it and continues with a copy, and Q
            // puts back the saved one.
            GraphicsState topGraphicsState = new GraphicsState(pageReader.deviceMatrix);
            while (pageReader.Move())
            {
                switch (pageReader.Operator)
                {
                    // reference: pdf specs at adobe.com
                    case "Tc":
                        topGraphicsState.TextCharSpace = pageReader.TextPropertyValue;
                        break;
                    case "Tw":
                        topGraphicsState.TextWordSpace = pageReader.TextPropertyValue;
                        break;
                    case "Tz":
                        // Tz arrives as a percentage, so 100 becomes a scaling factor of 1.0.
                        topGraphicsState.TextHorizontalScaling = (float)(pageReader.TextPropertyValue / 100.0);
                        break;
                    case "TL":
                        topGraphicsState.TextLeading = pageReader.TextPropertyValue;
                        break;
                    case "Tf":
                        topGraphicsState.TextFont = pageReader.GetFont();
                        break;
                    case "Ts":
                        topGraphicsState.TextRise = pageReader.TextPropertyValue;
                        break;
                    case "Tr":
                        topGraphicsState.TextRenderingMode = (int)pageReader.TextPropertyValue;
                        break;
                    case "BT":
                        // beginText
                        pageBuildingState.textMatrix = new iTextSharp.text.pdf.parser.Matrix();
                        pageBuildingState.textLineMatrix = new iTextSharp.text.pdf.parser.Matrix();
                        // The y-flip is applied at BT and applied again at ET. The flip undoes
                        // itself, so the two must stay paired, or every later canvas command would
                        // be mirrored.
                        pageBuildingState.canvasPageBuilder.ChangeTransformationMatrix(new iTextSharp.text.pdf.parser.Matrix(1, 0, 0, -1, 0, 0));
                        break;
                    case "ET":
                        // endText
                        pageBuildingState.canvasPageBuilder.ChangeTransformationMatrix(new iTextSharp.text.pdf.parser.Matrix(1, 0, 0, -1, 0, 0));
                        pageBuildingState.textMatrix = null;
                        pageBuildingState.textLineMatrix = null;
                        break;
                    case "Tm":
                        // text matrix is absolute: replace the original matrix containing the transformations until that time
                        pageBuildingState.textLineMatrix = pageReader.TransformationMatrix;
                        pageBuildingState.textMatrix = pageBuildingState.textLineMatrix;
                        break;
                    case "Td":
                        // move current position relative to the start of the line
                        pageBuildingState.textLineMatrix = pageReader.NewLineOffset.Multiply(pageBuildingState.textLineMatrix);
                        pageBuildingState.textMatrix = pageBuildingState.textLineMatrix;
                        break;
                    case "TD":
                        // move current position relative to the start of the line and set text leading
                        pageBuildingState.textLineMatrix = pageReader.NewLineOffset.Multiply(pageBuildingState.textLineMatrix);
                        pageBuildingState.textMatrix = pageBuildingState.textLineMatrix;
                        // TD also sets the leading to the negated vertical offset. For example, "0
                        // -14 TD" leaves a leading of 14, which later T* and ' use.
                        topGraphicsState.TextLeading = -pageReader.NewLineOffset[iTextSharp.text.pdf.parser.Matrix.I32];
                        break;
                    case "T*":
                        // move to start of next line
                        pageBuildingState.textLineMatrix = new iTextSharp.text.pdf.parser.Matrix(0, -topGraphicsState.TextLeading).Multiply(pageBuildingState.textLineMatrix);
                        pageBuildingState.textMatrix = pageBuildingState.textLineMatrix;
                        break;
                    case "TJ":
                        // show text
                        PrintText(pageBuildingState, pageReader.TextChunks, topGraphicsState, pageReader);
                        break;
                    case "Tj":
                        // show text (and move the text drawing matrix)
                        PrintText(pageBuildingState, pageReader.SingleTextChunk, topGraphicsState, pageReader);
                        break;
                    case "'":
                        // move to start of next line and show text
                        pageBuildingState.textLineMatrix = new iTextSharp.text.pdf.parser.Matrix(0, -topGraphicsState.TextLeading).Multiply(pageBuildingState.textLineMatrix);
                        pageBuildingState.textMatrix = pageBuildingState.textLineMatrix;
                        PrintText(pageBuildingState, pageReader.SingleTextChunk, topGraphicsState, pageReader);
                        break;
                    case "m":
                        pageBuildingState.canvasPageBuilder.BeginPath(pageReader.GetPoint(0));
                        break;
                    case "l":
                        pageBuildingState.canvasPageBuilder.AddLineToPath(pageReader.GetPoint(0));
                        break;
                    case "h":
                        pageBuildingState.canvasPageBuilder.ClosePath();
                        break;
                    case "re":
                        // "targeted" rectangle (first parameter is the rectangle, not the path start point)
                        SRectangle r = pageReader.Rectangle;
                        pageBuildingState.canvasPageBuilder.BeginPathWithRectangle(r.Left, r.Top, r.Width, r.Height);
                        break;
                    case "S":
                        // stroke the path at the current color stroke
                        pageBuildingState.canvasPageBuilder.StrokePath();
                        break;
                    case "s":
                        // close and stroke the path at the current color stroke
                        pageBuildingState.canvasPageBuilder.ClosePath();
                        pageBuildingState.canvasPageBuilder.StrokePath();
                        break;
                    case "f":
                    case "F":
                        // fill the area enclosed by the bounding box of the path (same bounding as the nonzero winding number rule) with the current color fill
                        pageBuildingState.canvasPageBuilder.FillPath();
                        break;
                    case "f*":
                        // fill the area enclosed by the bounding box of the path (same bounding as the even-odd rule) with the current color fill
                        pageBuildingState.canvasPageBuilder.FillPath();
                        break;
                    case "B":
                    case "B*":
                        // fill the area enclosed by the bounding box of the path (same bounding as the nonzero winding number rule or the even-odd rule) with the current color fill, and with the color stroke does nothing (opposite of n)
                        pageBuildingState.canvasPageBuilder.FillPath();
                        break;
                    case "b":
                    case "b*":
                        // like B but closing stroke with l
                        pageBuildingState.canvasPageBuilder.ClosePath();
                        pageBuildingState.canvasPageBuilder.StrokePath();
                        break;
                    case "n":
                        // end the path without filling or stroking it
                        pageBuildingState.canvasPageBuilder.ClosePath();
                        break;
                    case "cm":
                        {
                            // change the transformation matrix
                            iTextSharp.text.pdf.parser.Matrix ctm = pageReader.TransformationMatrix;
                            topGraphicsState.CurrentTransformationMatrix = ctm.Multiply(topGraphicsState.CurrentTransformationMatrix);
                            pageBuildingState.canvasPageBuilder.ChangeTransformationMatrix(ctm);
                            break;
                        }
                    case "Do":
                        // image resource
                        DrawImage(pageBuildingState, pageReader.Image, pageNumber, pageReader, topGraphicsState);
                        break;
                    case "sc":
                    case "scn":
                    case "rg":
                        // set color fill
                        topGraphicsState.ColorFill = pageReader.RGBColor;
                        pageBuildingState.canvasPageBuilder.SetFillColor(topGraphicsState.ColorFill);
                        break;
                    case "SC":
                    case "SCN":
                    case "RG":
                        // set color stroke
                        topGraphicsState.ColorStroke = pageReader.RGBColor;
                        pageBuildingState.canvasPageBuilder.SetStrokeColor(topGraphicsState.ColorStroke);
                        break;
                    case "g":
                        // set gray fill
                        topGraphicsState.ColorFill = pageReader.GrayColor;
                        pageBuildingState.canvasPageBuilder.SetFillColor(topGraphicsState.ColorFill);
                        break;
                    case "G":
                        // set gray stroke
                        topGraphicsState.ColorStroke = pageReader.GrayColor;
                        pageBuildingState.canvasPageBuilder.SetStrokeColor(topGraphicsState.ColorStroke);
                        break;
                    case "q":
                        // save the graphics state. A copy is created
                        pageBuildingState.graphicsStateStack.Push(topGraphicsState);
                        topGraphicsState = new GraphicsState(topGraphicsState);
                        pageBuildingState.canvasPageBuilder.SaveState();
                        break;
                    case "Q":
                        // restore the graphics state (take one from the stack)
                        PopGraphicsState(pageBuildingState, topGraphicsState, out topGraphicsState);
                        pageBuildingState.canvasPageBuilder.RestoreState();
                        break;
                    case "W":
                        // ignore this operator. Related with paths
                        break;
                    case "W*":
                        // ignore this operator. Related with paths
                        break;
                }
            }
            AdjustTextLayout(pageBuildingState.textLayout);
            textLayout = pageBuildingState.textLayout;
            return null;
        }

        /// <summary>
        /// Shows one text operation and records where it lands. All chunks of a TJ array are
        /// measured together and the text matrix is advanced once by the total width, instead of
        /// once per chunk.
        /// </summary>
        private void PrintText(PageBuildingState state, List<STextChunk> textChunks, GraphicsState graphicsState, PdfPageReader pageReader)
        {
            // position of text drawing is specified through text matrix

            // matrix composition: it first move the point (0,0) of text matrix to the position defined by the rise and ajust height above or below baseline 
            // then matrix is multiplied by current text matrix and then prior graphic state current transformation matrix
            iTextSharp.text.pdf.CMapAwareDocumentFont font = graphicsState.TextFont.FontEncoding;
            // Scales text space by font size, with horizontal scaling applied to x only, and lifts
            // it by the text rise.
            iTextSharp.text.pdf.parser.Matrix heightMatrix = new iTextSharp.text.pdf.parser.Matrix(graphicsState.TextFont.FontSize * graphicsState.TextHorizontalScaling, 0, 0, graphicsState.TextFont.FontSize, 0, graphicsState.TextRise);
            // this is the actual drawing matrix for the text being printed (and the one that is modified with text drawing movement)
            // retrieve the scale for the width and height of the fonts (acording to last transformation matrix), useful to set the font size
            // and to transform text width and height in units in the pdf text coordinate space to units in canvas space
            float scale = state.textLineMatrix.Multiply(graphicsState.CurrentTransformationMatrix)[iTextSharp.text.pdf.parser.Matrix.I11];
            float scaledFontSize = graphicsState.TextFont.FontSize * scale;
            // calculating ajust in text showing command (array)
            float textShowingAjust = 0;
            // textBytes is a buffer kept on the instance and reused across calls. Only the first
            // textByteCount bytes are valid for the current operation.
            textByteCount = 0;
            for (int i = 0; i < textChunks.Count; i++)
            {
                // get raw byte from the text chunk and append that to the total byte count
                byte[] newBytes = textChunks[i].TextBytes;
                if (textBytes.Length < (textByteCount + newBytes.Length))
                {
                    // Grows the buffer to at least double its size. For example, 80 bytes plus a
                    // 100-byte chunk needs 180, which beats 160, so the buffer becomes 180.
                    byte[] newArray = new byte[Math.Max(textBytes.Length * 2, textByteCount + newBytes.Length)];
                    Array.Copy(textBytes, newArray, textByteCount);
                    textBytes = newArray;
                }
                Array.Copy(newBytes, 0, textBytes, textByteCount, newBytes.Length);
                textByteCount += newBytes.Length;
                // TJ adjustments are in thousandths of text space. A value of 250 adds 0.25, which
                // is later subtracted from the width, so positive numbers pull the next glyph
                // back.
                textShowingAjust += textChunks[i].PositionAdjust / 1000f;
            }
            // decode the raw bytes (using the font encoding) => to string or characters
            string text = font.Decode(textBytes, 0, textByteCount);
            // replace control characters with ? (placeholder indicating failure in character decoding)
            text = Regex.Replace(text, "[\\x00-\\x1F]", "?");
            // get the number of breakable characters
            int breakableByteCount = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Unicode C# recognition of breakable character
                if (char.IsWhiteSpace(text[i]))
                {
                    breakableByteCount++;
                }
            }
            // specification of text showing format: [(Text1) number (Text2) number (Text3)...]TJ
            // the text showing procedure is to show each text, move the text matrix, show each text...
            // we calculate beforehand the total width of the texts, then we move the text matrix at once covering the text show operation
            float horizMovement = ((GetTextWidth(textBytes, textByteCount, graphicsState) - textShowingAjust) * graphicsState.TextFont.FontSize + (textByteCount * graphicsState.TextCharSpace) + (breakableByteCount * graphicsState.TextWordSpace)) * graphicsState.TextHorizontalScaling;
            iTextSharp.text.pdf.parser.Matrix textDrawMatrix = heightMatrix.Multiply(state.textMatrix).Multiply(graphicsState.CurrentTransformationMatrix);
            // current position means initial drawing position
            float currentX = textDrawMatrix[iTextSharp.text.pdf.parser.Matrix.I31];
            float currentY = textDrawMatrix[iTextSharp.text.pdf.parser.Matrix.I32];
            // after calculating drawing positions => move the text drawing matrix to the end of the text portion
            state.textMatrix = new iTextSharp.text.pdf.parser.Matrix(horizMovement, 0).Multiply(state.textMatrix);
            // The width is measured in canvas space as the difference in x before and after the
            // advance, so it includes the CTM scaling.
            float calcWidth = heightMatrix.Multiply(state.textMatrix).Multiply(graphicsState.CurrentTransformationMatrix)[iTextSharp.text.pdf.parser.Matrix.I31] - currentX;
            // check whether the current text chunk is space... these spaces are relevant since we must know where begins a text in relation to a previous one
            if (state.textLayout.Count == 0)
            {
                state.textLayout.Add(new TextRun(text, currentX, currentY, calcWidth, scaledFontSize));
            }
            else
            {
                TextRun lastentry = state.textLayout[state.textLayout.Count - 1];
                // A fragment is merged into the previous one only if it has exactly the same y and
                // exactly the same height, and it starts within half a unit of where the previous
                // one ended. Otherwise a new fragment is started.
                if (lastentry.Y == currentY && Math.Abs(lastentry.X + lastentry.Width - currentX) < 0.5 && lastentry.Height == scaledFontSize)
                {
                    lastentry.Text += text;
                    lastentry.Width += calcWidth;
                }
                else
                {
                    state.textLayout.Add(new TextRun(text, currentX, currentY, calcWidth, scaledFontSize));
                }
            }
        }

        /// <summary>
        /// Runs after the whole page has been read and changes fragments in place. Each height
        /// becomes the distance from the top of its line band, y is pushed down by 20% of the
        /// original height, spaces are added between separate fragments, and fragments on one line
        /// share the same y.
        /// </summary>
        private static void AdjustTextLayout(IList<TextRun> textLayout)
        {
            // procedure is specifically for perfectly lined documents
            float minY = float.MaxValue;
            for (int i = 0; i < textLayout.Count; i++)
            {
                TextRun blockText = textLayout[i];
                // if lined text (either same line or (no new extend) new line in the same huge height block)
                if (blockText.Y < minY || ((blockText.Y - minY) > blockText.Height * 5))
                {
                    minY = Math.Max(0, blockText.Y - blockText.Height * 1.4f);
                }
                float hDiff = blockText.Height * 0.2f;
                blockText.Height = blockText.Y - minY;
                if (i + 1 < textLayout.Count)
                {
                    TextRun blockTextNext = textLayout[i + 1];
                    // Fragments whose y values differ by more than 2 count as separate lines.
                    // Moving down a line uses this line as the next band top; moving up restarts
                    // the search.
                    bool newLine = Math.Abs(blockTextNext.Y - blockText.Y) > 2;
                    if (newLine)
                    {
                        if (blockTextNext.Y > blockText.Y)
                        {
                            minY = blockText.Y;
                        }
                        else
                        {
                            minY = float.MaxValue;
                        }
                    }
                    if (newLine || Math.Abs(blockText.X + blockText.Width - blockTextNext.X) > 2)
                    {
                        // A single space is added only when neither side already has one, so
                        // joined fragments do not run words together or double the spaces.
                        if (blockText.Text.Length > 0 && blockText.Text[blockText.Text.Length - 1] != ' ' && blockTextNext.Text.Length > 0 && blockTextNext.Text[0] != ' ')
                        {
                            blockText.Text += " ";
                        }
                    }
                    if (!newLine && blockTextNext.X > blockText.X + blockText.Width)
                    {
                        // On the same line, the width is stretched up to the next fragment, so the
                        // gap between them is included in this fragment.
                        blockText.Width = (blockTextNext.X - blockText.X);
                    }
                    if (!newLine)
                    {
                        // The next fragment is snapped to this y before the loop reaches it. Small
                        // baseline jitter of up to 2 units is therefore flattened to one line.
                        blockTextNext.Y = blockText.Y;
                    }
                }
                blockText.Y += hDiff;
            }
        }

        private float GetStringWidth(string text, GraphicsState graphicsState)
        {
            iTextSharp.text.pdf.CMapAwareDocumentFont font = graphicsState.TextFont.FontEncoding;
            float totalWidth = 0;
            for (int k = 0; k < text.Length; k++)
            {
                int charWidth = font.GetWidth((int)text[k]);
                totalWidth += (charWidth / 1000f);
            }
            return totalWidth;
        }

        /// <summary>
        /// Looks up widths by raw byte value, so each byte is treated as one glyph code from 0 to
        /// 255. Multi-byte encodings are measured one byte at a time.
        /// </summary>
        private float GetTextWidth(byte[] text, int textByteCount, GraphicsState graphicsState)
        {
            iTextSharp.text.pdf.CMapAwareDocumentFont font = graphicsState.TextFont.FontEncoding;
            float totalWidth = 0;
            for (int k = 0; k < textByteCount; k++)
            {
                int charWidth = font.widths[text[k]];
                totalWidth += (charWidth / 1000f);
            }
            return totalWidth;
        }

        /// <summary>
        /// Derives the family and style for the canvas from the PDF font name. For example,
        /// "ABCDEF+Helvetica-Bold" becomes family "Helvetica" with style "Bold ". A name with no
        /// known style part gets an empty style.
        /// </summary>
        private void ParseFontName(PageBuildingState state, GraphicsState topGraphicsState, PdfPageReader pageReader)
        {
            // get the font name with general font style
            // calculate the font height by multiplying the height scale with the font size
            float scaleHeight = state.textLineMatrix[iTextSharp.text.pdf.parser.Matrix.I11];
            float scaledHeight = (float)Math.Round(topGraphicsState.TextFont.FontSize * scaleHeight);
            string font1 = topGraphicsState.TextFont.FontName;
            // remove font prefix (font subsets)
            if (font1.Contains("+"))
            {
                // Keeps only the text between the first and second "+". Anything after a second
                // "+" is dropped.
                font1 = font1.Split('+')[1];
            }
            // remove font style from font name
            string[] parts = { font1 };
            // dash has priority before comma/slash if present
            if (font1.Contains("-"))
            {
                parts = font1.Split('-');
            }
            else if (font1.Contains(","))
            {
                parts = font1.Split(',');
            }
            // font with no style
            string font = parts[0];
            // set the font style
            string fontStyle = "";
            if (parts.Length > 1)
            {
                // cases: Helvetica-Bold, Arial-BoldMT, Helvetica-Italic, ZapfDingbats-BoldItalic, Helvetica-BoldOblique
                string part = parts[1].ToLower();
                if (part == "bold" || part == "boldmt")
                {
                    fontStyle = "Bold ";
                }
                else if (part == "italic")
                {
                    fontStyle = "Italic ";
                }
                else if (part == "bolditalic")
                {
                    fontStyle = "Bold Italic ";
                }
            }
            // update the font object keeping properties (since we had to modify the name)
            topGraphicsState.TextFont = new SFont(topGraphicsState.TextFont.FontName, topGraphicsState.TextFont.FontEncoding, fontStyle, topGraphicsState.TextFont.FontSize);
            state.canvasPageBuilder.SetFont(fontStyle, scaledHeight, font);
        }

        private void DrawImage(PageBuildingState state, SImage image, uint pageNumber, PdfPageReader pageReader, GraphicsState graphicsState)
        {
        }

        /// <summary>
        /// Sends the canvas only the colours and font that differ between the discarded state and
        /// the restored one. Font size is compared in its unscaled form, and nothing is sent when
        /// the restored font has no encoding or a zero size.
        /// </summary>
        private void PopGraphicsState(PageBuildingState state, GraphicsState oldGraphicsState, out GraphicsState newGraphicsState)
        {
            // restore the graphics state (take one from the stack)
            newGraphicsState = state.graphicsStateStack.Pop();
            // retore the color fill/text if changed
            if (newGraphicsState.ColorFill != oldGraphicsState.ColorFill)
            {
                state.canvasPageBuilder.SetFillColor(newGraphicsState.ColorFill);
            }
            if (newGraphicsState.ColorStroke != oldGraphicsState.ColorStroke)
            {
                state.canvasPageBuilder.SetStrokeColor(newGraphicsState.ColorStroke);
            }
            if (newGraphicsState.TextFont.FontEncoding != null && newGraphicsState.TextFont.FontSize > 0)
            {
                if (newGraphicsState.TextFont.FontName != oldGraphicsState.TextFont.FontName || newGraphicsState.TextFont.FontSize != oldGraphicsState.TextFont.FontSize)
                {
                    // set the font and size of the canvas back to what is before "q"
                    state.canvasPageBuilder.SetFont(newGraphicsState.TextFont.FontProperties, newGraphicsState.TextFont.FontSize, newGraphicsState.TextFont.FontName);
                }
            }
        }

        public static bool IsAlpha([In] char c)
        {
            return Char.IsLetter(c);
        }

        public static bool IsDigit([In] char c)
        {
            return Char.IsDigit(c);
        }

        public static bool IsPunctuation([In] char c)
        {
            return Char.IsPunctuation(c);
        }

        public static bool IsSeparator([In] char c)
        {
            return Char.IsSeparator(c);
        }

        public static bool IsWhiteSpace([In] char c)
        {
            return Char.IsWhiteSpace(c);
        }

        public static bool IsControl([In] char c)
        {
            return Char.IsControl(c);
        }

        /// <summary>
        /// For "word", a boundary is reported at any punctuation or separator on either side.
        /// Between two other characters, it is reported only going from a non-whitespace character
        /// to whitespace. For example, 'a' then ' ' is a boundary, but 'a' then 'b' is not. Unknown
        /// units never report a boundary.
        /// </summary>
        public static bool IsUnitBoundary([In] string unit, [In] char previousChar, [In] char nextChar)
        {
            switch (unit)
            {
                case "word":
                    bool prevNotPunctOrWhitespace = !Char.IsPunctuation(previousChar) && !Char.IsSeparator(previousChar);
                    bool prevNotWhitespace = !Char.IsWhiteSpace(previousChar);
                    bool nextNotPunctOrWhitespace = !Char.IsPunctuation(nextChar) && !Char.IsSeparator(nextChar);

                    if (prevNotPunctOrWhitespace && nextNotPunctOrWhitespace && (prevNotWhitespace || Char.IsWhiteSpace(nextChar)))
                    {
                        return prevNotWhitespace && Char.IsWhiteSpace(nextChar);
                    }
                    return true;

                case "sentence":
                    // A sentence boundary depends only on the previous character; the next
                    // character is ignored.
                    return (previousChar == '.' || previousChar == '!' || previousChar == '?' || previousChar == ';');

                default:
                    return false;
            }
        }
    };
}
