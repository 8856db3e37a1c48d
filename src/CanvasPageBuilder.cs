/*
 * Collects drawing commands for one page of a canvas: text lines and fonts, fill and stroke
 * colors, stroke width, building paths and then filling, stroking, closing or clipping them,
 * saving and restoring graphics state, setting transformation matrices, and placing images. The
 * page number, width and height are fixed when the builder is constructed and cannot change
 * afterwards. Matrices are the iTextSharp parser Matrix type that the using directive brings in.
 */
using iTextSharp.text.pdf.parser;

namespace Scriptorium
{
    internal class CanvasPageBuilder
    {

        /// <summary>
        /// These three fields are readonly and set only in the constructor, so one builder serves
        /// exactly one page and a new page needs a new instance.
        /// </summary>
        private readonly uint pageNumber;
        private readonly float pageWidth;
        private readonly float pageHeight;

        public CanvasPageBuilder(uint pageNumber, float pageWidth, float pageHeight)
        {
            this.pageNumber = pageNumber;
            this.pageWidth = pageWidth;
            this.pageHeight = pageHeight;
        }

        #region Text Drawing Commands

        public void AddTextLine(float x, float y, string textSubline)
        {
        }

        public void SetFont(string fontProperties, float fontSize, string fontName)
        {
        }

        #endregion Text Drawing Commands

        #region Colors, Styles, Shadows, and Image Data Commands

        public void SetFillColor(string fillColor)
        {
        }

        public void SetStrokeColor(string strokeColor)
        {
        }

        public void SetStrokeWidth(float width)
        {
        }

        #endregion Colors, Styles, Shadows, and Image Data Commands

        #region Path Commands

        public void BeginPath(SPoint startPoint)
        {
        }

        public void AddLineToPath(SPoint endPoint)
        {
        }

        public void BeginPathWithRectangle(float x, float y, float width, float height)
        {
        }

        public void FillPath()
        {
        }

        public void StrokePath()
        {
        }

        #endregion Path Commands

        #region Transformations commands

        public void SaveState()
        {
        }

        public void RestoreState()
        {
        }

        #endregion

        #region Transformation Matrix commands

        /// <summary>
        /// Takes the fully qualified iTextSharp parser Matrix, the same type that DrawImage
        /// receives through the using directive, so both methods accept the same matrix objects.
        /// </summary>
        public void SetTransformationMatrix(iTextSharp.text.pdf.parser.Matrix transformationMatrix)
        {
        }

        public void ChangeTransformationMatrix(iTextSharp.text.pdf.parser.Matrix transformationMatrix)
        {
        }

        #endregion Transformation Matrix commands

        #region Image rendering commands

        public void DrawImage(string imageName, string imageLocation, Matrix transformationMatrix)
        {
        }

        #endregion Image rendering commands

        #region Clipping path commands

        public void ClipPath()
        {
        }

        public void ClosePath()
        {
        }

        #endregion Clipping path commands
    }
}
