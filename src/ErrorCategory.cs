namespace Scriptorium
{
    // Error codes that the converters count (AnalyticsTracker.CountError) under a name. The numbers
    // follow the ones the code counts directly, so no two errors share a counter.
    internal static class ErrorCategory
    {
        internal const int TocConversion = 166;
        internal const int ConvertingSvgToSectionData = 167;
        internal const int StoreCoverImage = 168;
    }

    internal enum ECatalogError
    {
        BookProcessError = 169
    }
}
