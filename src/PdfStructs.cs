namespace Scriptorium
{
    /// <summary>
    /// The font a Tf operator selects: the PDF font's base name (with any subset prefix, e.g.
    /// "ABCDEF+Helvetica-Bold"), the font that decodes and measures its strings, the style for the
    /// canvas ("Bold ", "Italic ", or "") and the size in text space units. A default SFont has no
    /// encoding and size 0.
    /// </summary>
    internal struct SFont
    {
        internal readonly string FontName;
        internal readonly iTextSharp.text.pdf.CMapAwareDocumentFont FontEncoding;
        internal readonly string FontProperties;
        internal readonly float FontSize;

        internal SFont(string fontName, iTextSharp.text.pdf.CMapAwareDocumentFont fontEncoding, string fontProperties, float fontSize)
        {
            this.FontName = fontName;
            this.FontEncoding = fontEncoding;
            this.FontProperties = fontProperties;
            this.FontSize = fontSize;
        }
    }

    /// <summary>
    /// One element of a text showing operator: the raw string bytes, still in the font's encoding,
    /// or, for a number in a TJ array, no bytes and the adjustment in thousandths of text space.
    /// </summary>
    internal struct STextChunk
    {
        internal readonly byte[] TextBytes;
        internal readonly float PositionAdjust;

        internal STextChunk(byte[] textBytes, float positionAdjust)
        {
            this.TextBytes = textBytes;
            this.PositionAdjust = positionAdjust;
        }
    }

    /// <summary>
    /// A point given by path operands, in the user space of the page.
    /// </summary>
    internal struct SPoint
    {
        internal readonly float X;
        internal readonly float Y;

        internal SPoint(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }
    }

    /// <summary>
    /// A rectangle as left, top, width and height. It serves both a PDF rectangle (the operands of
    /// "re", or a page box, as x, y, width, height in user space) and a slot of the bookshelf
    /// definition (in its design pixels).
    /// </summary>
    internal struct SRectangle
    {
        internal readonly float Left;
        internal readonly float Top;
        internal readonly float Width;
        internal readonly float Height;

        internal SRectangle(float left, float top, float width, float height)
        {
            this.Left = left;
            this.Top = top;
            this.Width = width;
            this.Height = height;
        }
    }

    /// <summary>
    /// The image a Do operator draws. PdfBook2.DrawImage reads nothing from it yet.
    /// </summary>
    internal struct SImage
    {
    }
}
