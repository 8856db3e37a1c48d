namespace Scriptorium {
	using Windows.UI.Xaml;
	using Windows.UI.Xaml.Media;

	public sealed partial class VoiceNoteService {

		// Speak adds this handler each time it plays; once the element has stopped or paused,
		// the handler takes itself off again, so the subscriptions don't pile up.
		private void media_CurrentStateChanged(object sender, RoutedEventArgs e) {
			if (media.CurrentState == MediaElementState.Stopped || media.CurrentState == MediaElementState.Paused) {
				media.CurrentStateChanged -= media_CurrentStateChanged;
			}
		}
	}
}
