using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    /// <summary>
    /// The interface's window: its orientation and sizes, and the view state they make
    /// (the numbers are AppSettings.VIEWSTATE_*).
    /// </summary>
    public sealed class Window
    {
        public Window(string orientation, int screenLeft, int screenTop, int screenWidth, int screenHeight,
            int windowInnerWidth, int windowInnerHeight)
        {
            Orientation = orientation;
            ScreenLeft = screenLeft;
            ScreenTop = screenTop;
            ScreenWidth = screenWidth;
            ScreenHeight = screenHeight;
            WindowInnerWidth = windowInnerWidth;
            WindowInnerHeight = windowInnerHeight;
        }

        public string Orientation { get; }
        public int ScreenLeft { get; }
        public int ScreenTop { get; }
        public int ScreenWidth { get; }
        public int ScreenHeight { get; }
        public int WindowInnerWidth { get; }
        public int WindowInnerHeight { get; }

        // A window of the snapped width (320 pixels) is snapped; a portrait screen is portrait;
        // a landscape window narrower than its screen is filled.
        public ViewState ViewState
        {
            get
            {
                if (WindowInnerWidth <= 320) return ViewState.Snapped;
                if (Orientation != null && Orientation.StartsWith("portrait")) return ViewState.Portrait;
                return WindowInnerWidth < ScreenWidth ? ViewState.Filled : ViewState.Landscape;
            }
        }
    }

    public enum ViewState
    {
        Landscape = AppSettings.VIEWSTATE_LANDSCAPE,
        Filled = AppSettings.VIEWSTATE_FILLED,
        Snapped = AppSettings.VIEWSTATE_SNAPPED,
        Portrait = AppSettings.VIEWSTATE_PORTRAIT
    }
}
