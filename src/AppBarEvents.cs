namespace Scriptorium
{
    /// <summary>
    /// The events AppBar2 fires, by the names the interface listens to them with.
    /// </summary>
    public static class AppBarEvents
    {
        public const string BeforeShow = "beforeshow";
        public const string BeforeHide = "beforehide";
        public const string AfterShow = "aftershow";
        public const string AfterHide = "afterhide";

        /// <summary>
        /// Flyouts are the interface's own elements and the bridge has no event that closes one,
        /// so there is nothing open on this side to close before the bar shows.
        /// </summary>
        internal static void HideFlyoutAndAppBar()
        {
        }
    }
}
