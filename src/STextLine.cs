/*
 * Wraps a single line of text in one internal field.
 */
namespace Scriptorium
{
    struct STextLine
    {
        internal string Text;
    }
}
