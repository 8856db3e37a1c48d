/*
 * Speaks text through a speech synthesizer and records, saves, checks and plays back voice notes
 * stored as mp3 files in a book's folder, one file per bookref. All recording state lives in
 * static fields shared by every caller, and a non-null recordFilename marks a recording in
 * progress. StartVoiceRecording first stops and saves any current recording, then captures audio
 * into an in-memory buffer. StopVoiceRecordingAsync writes that buffer to the file, sets the
 * card's note to an ellipsis and clears the state. Pause and resume set the flag at once without
 * awaiting the capture call.
 */
namespace Scriptorium {
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.InteropServices.WindowsRuntime;
	using System.Threading.Tasks;
	using Windows.Foundation;
	using Windows.Media.MediaProperties;
	using Windows.Media.SpeechSynthesis;
	using Windows.Storage;
	using Windows.Storage.Streams;
	using Windows.UI.Core;
	using Windows.UI.Xaml.Controls;
	using Windows.UI.Xaml.Media;
	using Windows.UI.Xaml.Media.Imaging;

	public sealed partial class VoiceNoteService: ISpeechClass {

		private SpeechSynthesizer synthesizer;
		private MediaElement media;

		// For Voice Recording
		private static Scriptorium.CardWrapper voiceMark;
		private static Scriptorium.CardWrapper markCollection;
		private static Scriptorium.CardTree2 cardTree;
		private static Windows.Storage.StorageFolder storageFolder;
		private static string recordFilename;
		private static bool isRecordingPaused;
		private static Windows.Storage.Streams.InMemoryRandomAccessStream buffer;
		private static Windows.Media.Capture.MediaCapture capture;

		public VoiceNoteService() {
			synthesizer = new SpeechSynthesizer();
			media = new MediaElement();
		}

		// Speach

		public void Speak(string text) {
			media.CurrentStateChanged += media_CurrentStateChanged;

			SpeechSynthesisStream synthesisStream = null;
			// Synthesis runs on a thread-pool task and Wait blocks the caller until it ends; any
			// failure is counted and leaves the stream null, so nothing plays.
			Task.Run(async () => {
				try {
					synthesisStream = await synthesizer.SynthesizeTextToStreamAsync(text);
				}
				catch (Exception) {
					AnalyticsTracker.CountError(35);
					synthesisStream = null;
				}
			}).Wait();
			if (synthesisStream == null) {
				return;
			}
			// Send the stream to the media object.
			media.AutoPlay = true;
			media.SetSource(synthesisStream, synthesisStream.ContentType);
			media.Play();
		}

		// Voice Recording

		public static string GetFileNameFromBookref(string bookref) {
			return bookref.Replace("bbr://", "").Replace("@", "$").Replace("/", "_").Replace(":", "'") + ".mp3";
		}

		internal static string GetBookrefFromFilename(string filename) {
			// Inverts GetFileNameFromBookref by cutting four characters off the end, so the input
			// must end in ".mp3". The round trip is exact only when the bookref itself holds no ',
			// _ or $.
			return "bbr://" + filename.Substring(0, filename.Length - ".mp3".Length).Replace("'", ":").Replace("_", "/").Replace("$", "@");
		}

		public static bool IsVoiceRecording {
			get {
				// recordFilename is assigned only after capture has started and the folder was
				// found, so this stays false during setup.
				return recordFilename != null;
			}
		}

		public static bool IsVoiceRecordingPaused {
			get {
				return IsVoiceRecording && isRecordingPaused;
			}
		}

		public static IAsyncOperation<bool> VoiceRecordExistsAsync(StorageFolder libraryFolder, string bookKey, string bookref) {
			HtmlBridge.InStr(ref bookKey, ref bookref);
			// A missing folder or file, or any other error, yields false instead of an exception.
			return AsyncInfo.Run(async ct => {
				try {
					var storageFolder = await libraryFolder.GetFolderAsync(bookKey);
					var filename = GetFileNameFromBookref(bookref);
					var file = await storageFolder.GetFileAsync(filename);
					return true;
				}
				catch (Exception) {
					return false;
				}
			});
		}

		public static void StartVoiceRecording(StorageFolder libraryFolder, string bookKey, CardWrapper voiceMark, CardWrapper markCollection, CardTree2 cardTree) {
			// The method returns before this work finishes, and the caller gets no task through
			// which to see its exceptions.
			Task.Run(async () => {
				// Stopping first saves any running recording before the static fields are
				// overwritten.
				await StopVoiceRecordingAsync();
				// Initialize
				VoiceNoteService.voiceMark = voiceMark;
				VoiceNoteService.markCollection = markCollection;
				VoiceNoteService.cardTree = cardTree;
				buffer = new InMemoryRandomAccessStream();
				var captureInitSettings = new Windows.Media.Capture.MediaCaptureInitializationSettings { StreamingCaptureMode = Windows.Media.Capture.StreamingCaptureMode.Audio };
				capture = new Windows.Media.Capture.MediaCapture();
				await capture.InitializeAsync(captureInitSettings);
				// On hitting the record limit or on failure, state is cleared and the capture and
				// buffer are disposed without writing a file.
				capture.RecordLimitationExceeded += delegate (Windows.Media.Capture.MediaCapture sender) {
					storageFolder = null;
					recordFilename = null;
					isRecordingPaused = false;
					voiceMark = null;
					sender.Dispose();
					buffer.Dispose();
				};
				capture.Failed += delegate (Windows.Media.Capture.MediaCapture sender, Windows.Media.Capture.MediaCaptureFailedEventArgs errorEventArgs) {
					storageFolder = null;
					recordFilename = null;
					isRecordingPaused = false;
					voiceMark = null;
					sender.Dispose();
					buffer.Dispose();
				};
				try {
					await capture.StartRecordToStreamAsync(MediaEncodingProfile.CreateMp3(AudioEncodingQuality.Auto), buffer);
				}
				catch (Exception exc) {
					// Rethrows an access-denied inner exception on its own, so it surfaces as
					// UnauthorizedAccessException.
					if (exc.InnerException != null && exc.InnerException.GetType() == typeof(UnauthorizedAccessException)) {
						throw exc.InnerException;
					}
					else {
						throw;
					}
				}
				storageFolder = await libraryFolder.GetFolderAsync(bookKey);
				recordFilename = GetFileNameFromBookref(voiceMark.Bookref);
				isRecordingPaused = false;
			}).Forget();
		}

		public static void StopVoiceRecording() {
			StopVoiceRecordingAsync().Forget();
		}

		internal static bool IsRecordingInProgress(Scriptorium.MarkCard markCard) {
			return voiceMark == markCard.Wrap;
		}

		private static async Task StopVoiceRecordingAsync() {
			if (IsVoiceRecording) {
				await capture.StopRecordAsync();
				// The clone reads the same buffered audio through a separate stream, which is
				// copied from position 0 into the file.
				var inputStream = buffer.CloneStream();
				using (inputStream)
				{
					var file = await storageFolder.CreateFileAsync(recordFilename, CreationCollisionOption.ReplaceExisting);
					var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
					using (stream) {
						await RandomAccessStream.CopyAndCloseAsync(inputStream.GetInputStreamAt(0), stream.GetOutputStreamAt(0));
						await inputStream.FlushAsync();
					}
				}
				AnalyticsTracker.CountVoiceNoteCreation();
				// The card may have been deleted during the recording; only a live card gets the
				// ellipsis note.
				if (voiceMark != null && !voiceMark.IsDeleted) {
					voiceMark.SetNote(CharEllipsis, markCollection, cardTree);
				}
				// The fields are cleared only after the file is written, so IsVoiceRecording stays
				// true until the save completes.
				capture.Dispose();
				buffer.Dispose();
				storageFolder = null;
				recordFilename = null;
				isRecordingPaused = false;
				voiceMark = null;
			}
		}

		public static void PauseVoiceRecording() {
			if (IsVoiceRecording && !IsVoiceRecordingPaused) {
				// The pause call is not awaited, and the flag is set even before the device has
				// paused.
				capture.PauseRecordAsync(Windows.Media.Devices.MediaCapturePauseBehavior.RetainHardwareResources).Forget();
				isRecordingPaused = true;
			}
		}

		public static void ResumeVoiceRecording() {
			if (IsVoiceRecordingPaused) {
				capture.ResumeRecordAsync().Forget();
				isRecordingPaused = false;
			}
		}

		/// <summary>
		/// Errors are swallowed, so a missing recording plays nothing; each call creates its own
		/// MediaElement.
		/// </summary>
		public static IAsyncAction PlayVoiceRecordAsync(StorageFolder libraryFolder, string bookKey, string bookref) {
			return AsyncInfo.Run(async ct => {
				try {
					var storageFolder = await libraryFolder.GetFolderAsync(bookKey);
					var filename = GetFileNameFromBookref(bookref);
					var file = await storageFolder.GetFileAsync(filename);
					var stream = await file.OpenAsync(FileAccessMode.Read);
					var media = new MediaElement();
					media.SetSource(stream, file.FileType);
					media.Play();
				}
				catch (Exception) {
					return;
				}
			});
		}
		
		/// <summary>
		/// The ellipsis character serves as the note text of a card that has a voice note.
		/// </summary>
		public static string CharEllipsis
		{
			get {
				return "…";
			}
		}
	}

}
