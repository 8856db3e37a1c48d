/*
 * Holds an author's role, name and e-mail as three public string fields.
 */
namespace Scriptorium
{
    public struct SAuthor
    {
        public string Role;
        public string Name;
        public string EMail;
    }
}
