/*
 * Edits one OPDS source, either the one chosen by the constructor's index or a new one when
 * createNewSource is true. Handlers cover title, description and href changes, URL checks, search,
 * and saving or discarding. The bodies are empty.
 */
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.ApplicationModel.DataTransfer;

namespace Scriptorium
{
    public sealed class OpdsSourceView
    {
        public OpdsSourceView(int currentIndex, bool createNewSource) { }

        public void CheckOpdsUrl_ContinueEditing() { }
        public void CheckOpdsUrl_SaveSource() { }
        public void DiscardOpdsSourceChange() { }
        public void OnCheckOpdsUrlClick() { }
        public void OnDescriptionChange(string description) { }
        public void OnHrefChange(string opdsHref) { }
        public void OnSearchOpdsClick() { }
        public void OnTitleChange(string title) { }
        /// <summary>
        /// Returns false, the bool default, whatever goToOpdsView is.
        /// </summary>
        public bool SaveOpdsSource(bool goToOpdsView) { return default; }
    }
}
