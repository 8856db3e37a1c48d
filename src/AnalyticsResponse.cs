using System;

namespace Scriptorium
{
    /// <summary>
    /// The values the analytics server answered last (AnalyticsTracker.ExchangeAnalyticsAsync).
    /// A value the server did not send stays -1, which the readers take as "no limit".
    /// </summary>
    public sealed class AnalyticsResponse
    {
        internal static AnalyticsResponse current;

        public static AnalyticsResponse Current
        {
            get { return current; }
        }

        internal static void ClearCurrent()
        {
            current = null;
        }

        internal long pageTurnCount0 = -1;
        internal long pageTurnCount1 = -1;
        internal long pageTurnCount2 = -1;
        internal long pageTurnCount3 = -1;
        internal long pageTurnCount4 = -1;
        internal long pageTurnCount5 = -1;
        internal long pageTurnCount6 = -1;
        internal long pageTurnCount7 = -1;
        internal long pageTurnCount13 = -1;
        internal long pageTurnCount14 = -1;
    }

    /// <summary>
    /// A mode the app is in (AnalyticsTracker.InitializeAppModes) and since when.
    /// </summary>
    internal sealed class ModeState
    {
        internal string ModeValue;
        internal DateTime StartTime;
    }
}
