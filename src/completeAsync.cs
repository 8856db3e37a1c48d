/*
 * Describes a parameterless callback that returns an async operation yielding an int.
 */
using Windows.Foundation;

namespace Scriptorium
{
    public delegate IAsyncOperation<int> completeAsync();
}
