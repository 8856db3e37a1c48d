namespace Scriptorium
{
    /// <summary>
    /// Where a link's target stands in a section's text, so that FB2Converter can rewrite it
    /// once all sections are known.
    /// </summary>
    internal sealed class HyperlinkLocation
    {
        internal int StartIndex;
        internal int Length;
    }
}
