/*
 * Offers two static entry points with empty bodies: a click on a CardTree item, given by id and
 * button, and an action that takes a book key.
 */
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class MruList
    {
        public static void PointerClick(CardTree cardTree, string itemId, int button) { }
        public static void StartReading_DownloadBookFromLibrary(string bookKey) { }
    }
}
