using Windows.Storage;
using Windows.Data.Json;

namespace Scriptorium
{
    /// <summary>
    /// A run of text on a PDF page and the box it takes, in the frame's coordinates.
    /// PdfBook2 joins neighbouring runs by changing them in place.
    /// </summary>
    public sealed class TextRun
    {
        public TextRun() { }

        public TextRun(string text, float x, float y, float width, float height)
        {
            Text = text;
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public string Text { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }
}
