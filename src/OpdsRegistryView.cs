/*
 * Gathers static commands for a list of OPDS sources: reorder, select by item id, insert, edit,
 * delete and confirm deletion. Every body is empty.
 */
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class OpdsRegistryView
    {
        public OpdsRegistryView() { }

        public static void BringOpdsSourceToBegin() { }
        public static void BringOpdsSourceToEnd() { }
        public static void ClickOnSource(string sourceItemId) { }
        public static void DeleteOpdsSource() { }
        /// <summary>
        /// The index to delete arrives as a string, not an int.
        /// </summary>
        public static void DeleteOpdsSource_OK(string indexString) { }
        public static void EditOpdsSource() { }
        public static void InitializeView() { }
        public static void InsertNewOpdsSource() { }
        public static void MoveOpdsSourceDown() { }
        public static void MoveOpdsSourceUp() { }
    }
}
