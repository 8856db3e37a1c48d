/*
 * Holds one named section's running size and character totals, plus its collected XML body
 * elements and style names.
 */
using System.Collections.Generic;

namespace Scriptorium
{
    class SectionData
    {
        internal long Size;
        internal long CharacterCount;
        internal string Name;
        internal List<System.Xml.Linq.XElement> Bodies;
        internal List<string> Styles;

        internal SectionData(string name)
        {
            Name = name;
            Size = 0;
            CharacterCount = 0;
            // Both lists start empty here, so callers can append without null checks.
            Bodies = new List<System.Xml.Linq.XElement>();
            Styles = new List<string>();
        }
    }
}
