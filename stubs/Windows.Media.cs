// Stand-in for the Windows Runtime's media devices: the speech synthesizer, the microphone (Windows.Media.Capture) and
// the XAML MediaElement player. None makes or takes sound: the synthesizer gives a short silent WAV, the microphone
// writes silent MP3 frames as long as the recording ran unpaused, and the player only goes through its states, printing
// "play <type> <size> bytes" to standard output for what it would play.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;

namespace Windows.Media.SpeechSynthesis
{
	public sealed class SpeechSynthesizer : IDisposable
	{
		// A null text fails, as a failed synthesis does.
		public IAsyncOperation<SpeechSynthesisStream> SynthesizeTextToStreamAsync (string text)
		{
			return AsyncInfo.Run(token => Task.Run(() =>
			{
				if (text == null) throw new ArgumentNullException(nameof(text));
				return new SpeechSynthesisStream(SilentWave(0.1));
			}, token));
		}

		public void Dispose ()
		{
		}

		// A PCM WAV file of silence: 16 kHz, 16 bits, one channel.
		static byte[] SilentWave (double seconds)
		{
			const int rate = 16000;
			int dataLength = (int)(rate * seconds) * 2;
			var wave = new MemoryStream();
			var writer = new BinaryWriter(wave);
			writer.Write(Encoding.ASCII.GetBytes("RIFF"));
			writer.Write(36 + dataLength);
			writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			writer.Write(16);
			writer.Write((short)1);
			writer.Write((short)1);
			writer.Write(rate);
			writer.Write(rate * 2);
			writer.Write((short)2);
			writer.Write((short)16);
			writer.Write(Encoding.ASCII.GetBytes("data"));
			writer.Write(dataLength);
			writer.Write(new byte[dataLength]);
			writer.Flush();
			return wave.ToArray();
		}
	}

	public sealed class SpeechSynthesisStream : IRandomAccessStreamWithContentType
	{
		readonly StreamView view;

		internal SpeechSynthesisStream (byte[] wave)
		{
			view = new StreamView(new SharedStream(new MemoryStream(wave)), 0);
		}

		public string ContentType { get { return "audio/wav"; } }

		public ulong Size
		{
			get { return view.Size; }
			set { view.Size = value; }
		}

		public ulong Position { get { return view.Position; } }
		public void Seek (ulong position) { view.Seek(position); }
		public IInputStream GetInputStreamAt (ulong position) { return view.GetInputStreamAt(position); }
		public IOutputStream GetOutputStreamAt (ulong position) { return view.GetOutputStreamAt(position); }
		public IAsyncOperation<bool> FlushAsync () { return view.FlushAsync(); }
		public void Dispose () { view.Dispose(); }
	}
}

namespace Windows.Media.MediaProperties
{
	public enum AudioEncodingQuality { Auto = 0 }

	public sealed class MediaEncodingProfile
	{
		MediaEncodingProfile ()
		{
		}

		public static MediaEncodingProfile CreateMp3 (AudioEncodingQuality quality)
		{
			return new MediaEncodingProfile();
		}
	}
}

namespace Windows.Media.Devices
{
	public enum MediaCapturePauseBehavior { RetainHardwareResources = 0 }
}

namespace Windows.Media.Capture
{
	public enum StreamingCaptureMode { Audio = 1 }

	public sealed class MediaCaptureInitializationSettings
	{
		public StreamingCaptureMode StreamingCaptureMode { get; set; }
	}

	public sealed class MediaCaptureFailedEventArgs
	{
		public string Message { get; internal set; }
		public uint Code { get; internal set; }
	}

	public delegate void MediaCaptureFailedEventHandler (MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs);
	public delegate void RecordLimitationExceededEventHandler (MediaCapture sender);

	// The microphone: a recording is silence for as long as it ran unpaused (at least one frame), written to the
	// stream as MP3 when it stops. Failed and RecordLimitationExceeded are never raised.
	public sealed class MediaCapture : IDisposable
	{
		// One MPEG-1 Layer III frame of silence: 64 kbit/s, 44.1 kHz, mono, no CRC; 1152 samples in 208 bytes.
		const int frameLength = 208;
		const double frameSeconds = 1152.0 / 44100;

		readonly object gate = new object();
		readonly Stopwatch recorded = new Stopwatch();
		bool initialized;
		IRandomAccessStream target;

		public event MediaCaptureFailedEventHandler Failed;
		public event RecordLimitationExceededEventHandler RecordLimitationExceeded;

		public IAsyncAction InitializeAsync ()
		{
			return InitializeAsync(new MediaCaptureInitializationSettings());
		}

		public IAsyncAction InitializeAsync (MediaCaptureInitializationSettings mediaCaptureInitializationSettings)
		{
			return AsyncInfo.Run(token =>
			{
				lock (gate) initialized = true;
				return Task.CompletedTask;
			});
		}

		public IAsyncAction StartRecordToStreamAsync (MediaEncodingProfile encodingProfile, IRandomAccessStream stream)
		{
			return Now(() =>
			{
				lock (gate)
				{
					if (!initialized) throw new InvalidOperationException("The capture is not initialized.");
					if (target != null) throw new InvalidOperationException("A recording is already running.");
					target = stream;
					recorded.Restart();
				}
			});
		}

		public IAsyncAction PauseRecordAsync (MediaCapturePauseBehavior behavior)
		{
			return Now(() =>
			{
				lock (gate)
				{
					if (target == null) throw new InvalidOperationException("No recording is running.");
					recorded.Stop();
				}
			});
		}

		public IAsyncAction ResumeRecordAsync ()
		{
			return Now(() =>
			{
				lock (gate)
				{
					if (target == null) throw new InvalidOperationException("No recording is running.");
					recorded.Start();
				}
			});
		}

		public IAsyncAction StopRecordAsync ()
		{
			return Now(() =>
			{
				lock (gate)
				{
					if (target == null) throw new InvalidOperationException("No recording is running.");
					recorded.Stop();
					int frames = Math.Max(1, (int)(recorded.Elapsed.TotalSeconds / frameSeconds));
					byte[] frame = new byte[frameLength];
					frame[0] = 0xFF;
					frame[1] = 0xFB;
					frame[2] = 0x50;
					frame[3] = 0xC0;
					Stream output = target.AsStream();
					for (int i = 0; i < frames; i++)
						output.Write(frame, 0, frame.Length);
					output.Flush();
					target = null;
				}
			});
		}

		// The work is done before the call returns, so calls that are not awaited still happen in their order.
		static IAsyncAction Now (Action work)
		{
			return AsyncInfo.Run(token =>
			{
				try
				{
					work();
					return Task.CompletedTask;
				}
				catch (Exception e)
				{
					return Task.FromException(e);
				}
			});
		}

		public void Dispose ()
		{
			lock (gate)
			{
				target = null;
				initialized = false;
			}
		}
	}
}

namespace Windows.UI.Xaml
{
	public delegate void RoutedEventHandler (object sender, RoutedEventArgs e);

	public class RoutedEventArgs { }
}

namespace Windows.UI.Xaml.Media
{
	public enum MediaElementState { Closed = 0, Playing = 3, Paused = 4, Stopped = 5 }
}

namespace Windows.UI.Xaml.Controls
{
	// The player: Play goes to Playing and, as the silent source ends at once, on to Stopped, raising
	// CurrentStateChanged for each, before it returns.
	public sealed class MediaElement
	{
		IRandomAccessStream source;
		string sourceType;

		public bool AutoPlay { get; set; } = true;
		public MediaElementState CurrentState { get; private set; } = MediaElementState.Closed;
		public event RoutedEventHandler CurrentStateChanged;

		public void SetSource (IRandomAccessStream stream, string mimeType)
		{
			source = stream;
			sourceType = mimeType;
			ChangeState(stream != null ? MediaElementState.Stopped : MediaElementState.Closed, false);
		}

		public void Play ()
		{
			if (source == null) return;
			Console.WriteLine("play " + sourceType + " " + source.Size + " bytes");
			ChangeState(MediaElementState.Playing, true);
			ChangeState(MediaElementState.Stopped, true);
		}

		void ChangeState (MediaElementState state, bool raise)
		{
			CurrentState = state;
			if (raise) CurrentStateChanged?.Invoke(this, new RoutedEventArgs());
		}
	}
}
