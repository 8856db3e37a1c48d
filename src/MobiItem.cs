/*
 * Holds one extracted resource: its section index, entry name, data stream and whether an img tag
 * referenced it.
 */
namespace Scriptorium
{
    class MobiItem
    {
        public int SectionIndex { get; set; }

        public string Name { get; set; }

        public bool Used { get; set; }

        public System.IO.Stream Data { get; set; }
    }
}
