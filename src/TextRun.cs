using Windows.Storage;
using Windows.Data.Json;

namespace Scriptorium
{
    /// <summary>
    /// Neither constructor keeps its text or coordinates.
    /// </summary>
    public sealed class TextRun
    {
        public TextRun() { }

        public TextRun(string text, float x, float y, float width, float height) { }
    }
}
