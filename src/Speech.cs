/*
 * Groups static voice-recording controls with an instance Speak method. The controls start, pause,
 * resume, stop and play recordings and check whether one exists, by library folder, book key and
 * bookref. The state flags and CharEllipsis are get-only with no initializers, so they read false
 * and null.
 */
using Windows.Foundation;
using Windows.Media;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class Speech
    {
        public Speech() { }

        public static string CharEllipsis { get; }

        public static bool IsVoiceRecording { get; }

        public static bool IsVoiceRecordingPaused { get; }

        public static string GetFileNameFromBookref(string bookref) { return default; }

        public static void PauseVoiceRecording() { }

        public static IAsyncAction PlayVoiceRecordAsync(StorageFolder libraryFolder, string bookKey, string bookref) { return default; }

        public static void ResumeVoiceRecording() { }

        /// <summary>
        /// Recording takes two CardWrap marks and the CardTree as well as the book's location.
        /// </summary>
        public static void StartVoiceRecording(StorageFolder libraryFolder, string bookKey, CardWrap voiceMark, CardWrap markCollection, CardTree cardTree) { }

        public static void StopVoiceRecording() { }

        public static IAsyncOperation<bool> VoiceRecordExistsAsync(StorageFolder libraryFolder, string bookKey, string bookref) { return default; }

        public void Speak(string text) { }
    }
}
