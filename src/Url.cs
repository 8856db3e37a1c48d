/*
 * Takes an href in its only constructor and keeps nothing from it.
 */
namespace Scriptorium
{
    public sealed class Url
    {
        public Url(string href) { }
    }
}
