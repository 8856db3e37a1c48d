using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    /// <summary>
    /// Every constructor argument is discarded.
    /// </summary>
    public sealed class Window
    {
        public Window(string orientation, int screenLeft, int screenTop, int screenWidth, int screenHeight,
            int windowInnerWidth, int windowInnerHeight) { }
    }
}
