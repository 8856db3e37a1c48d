/*
 * Declares a menu whose two constructors and Hide and Show methods take their arguments and do
 * nothing with them. Show takes placement, alignment, flyout size, anchor edges and body size.
 */
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class Menu
    {
        public Menu() { }
        public Menu(string elementId) { }

        public void Hide() { }
        public void Show(string placement, string alignment,
            int flyoutWidth, int flyoutHeight,
            int anchorTop, int anchorBottom, int anchorLeft, int anchorRight,
            int bodyWidth, int bodyHeight) { }
    }
}
