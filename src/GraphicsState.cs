/*
 * Holds the current drawing and text parameters for a page: the transformation matrix, the fill
 * and stroke colors, and the text spacing, scaling, leading, font, rendering mode and rise. One
 * constructor starts from a given device matrix and default values. The other copies every field
 * from an existing state, so the copy's fields can then be reassigned without touching the
 * original.
 */
using iTextSharp.text.pdf.parser;

namespace Scriptorium
{

    internal class GraphicsState
    {
        public Matrix CurrentTransformationMatrix;

        public string ColorFill;
        public string ColorStroke;
        public float TextCharSpace;
        public float TextWordSpace;
        public float TextHorizontalScaling;
        public float TextLeading;
        public SFont TextFont;
        public int TextRenderingMode;
        public float TextRise;

        public GraphicsState(Matrix deviceMatrix)
        {
            CurrentTransformationMatrix = deviceMatrix;

            // initialize to default PDF values
            ColorFill = "#000000FF";
            ColorStroke = "#000000FF";
            TextCharSpace = 0.0f;
            TextWordSpace = 0.0f;
            // Scaling is kept as a factor, so 1.0 leaves glyph widths unchanged.
            TextHorizontalScaling = 1.0f;
            TextLeading = 0.0f;
            TextFont = new SFont();
            TextRenderingMode = 0;
            TextRise = 0.0f;
        }

        public GraphicsState(GraphicsState that)
        {
            CurrentTransformationMatrix = that.CurrentTransformationMatrix;
            ColorFill = that.ColorFill;
            ColorStroke = that.ColorStroke;
            TextCharSpace = that.TextCharSpace;
            TextWordSpace = that.TextWordSpace;
            TextHorizontalScaling = that.TextHorizontalScaling;
            TextLeading = that.TextLeading;
            TextFont = that.TextFont;
            TextRenderingMode = that.TextRenderingMode;
            TextRise = that.TextRise;
        }
    }
}
