// Stand-in for the Windows Runtime's Windows.Storage.Streams namespace and the .NET helpers that bridge it to Stream:
// buffers over byte arrays, and random-access streams over a .NET Stream (a MemoryStream or a FileStream).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
	public interface IBuffer { }

	public sealed class Buffer : IBuffer
	{
		public Buffer (byte[] data)
		{
			Data = data;
		}

		// The bytes, exactly Length long.
		internal byte[] Data { get; }
	}

	public interface IInputStream : IDisposable
	{
	}

	public interface IOutputStream : IDisposable
	{
		IAsyncOperation<bool> FlushAsync ();
	}

	public interface IRandomAccessStream : IInputStream, IOutputStream
	{
		ulong Size { get; set; }
		ulong Position { get; }
		void Seek (ulong position);
		IInputStream GetInputStreamAt (ulong position);
		IOutputStream GetOutputStreamAt (ulong position);
	}

	public interface IRandomAccessStreamWithContentType : IRandomAccessStream { }

	// The .NET stream behind one or more views; it closes when the last view is disposed.
	internal sealed class SharedStream
	{
		internal readonly Stream Stream;
		int references = 1;

		internal SharedStream (Stream stream)
		{
			Stream = stream;
		}

		internal SharedStream AddReference ()
		{
			Interlocked.Increment(ref references);
			return this;
		}

		internal void Release ()
		{
			if (Interlocked.Decrement(ref references) == 0) Stream.Dispose();
		}
	}

	// A WinRT random-access stream: a position of its own over a shared .NET stream, as the clones and the
	// GetInputStreamAt/GetOutputStreamAt streams of WinRT share one resource and move independently.
	internal sealed class StreamView : IRandomAccessStreamWithContentType
	{
		readonly SharedStream shared;
		bool disposed;

		internal StreamView (SharedStream shared, ulong position)
		{
			this.shared = shared;
			Position = position;
		}

		public ulong Position { get; private set; }
		internal bool CanRead { get { return shared.Stream.CanRead; } }
		internal bool CanWrite { get { return shared.Stream.CanWrite; } }

		public ulong Size
		{
			get { lock (shared) return (ulong)shared.Stream.Length; }
			set { lock (shared) shared.Stream.SetLength((long)value); }
		}

		public void Seek (ulong position) { Position = position; }

		public IRandomAccessStream CloneStream () { return new StreamView(shared.AddReference(), 0); }
		public IInputStream GetInputStreamAt (ulong position) { return new StreamView(shared.AddReference(), position); }
		public IOutputStream GetOutputStreamAt (ulong position) { return new StreamView(shared.AddReference(), position); }

		public IAsyncOperation<bool> FlushAsync ()
		{
			return StorageTask.Run(() => { Flush(); return true; });
		}

		public void Dispose ()
		{
			if (disposed) return;
			disposed = true;
			shared.Release();
		}

		internal void Flush ()
		{
			lock (shared) shared.Stream.Flush();
		}

		internal int Read (byte[] buffer, int offset, int count)
		{
			lock (shared)
			{
				shared.Stream.Position = (long)Position;
				int read = shared.Stream.Read(buffer, offset, count);
				Position += (ulong)read;
				return read;
			}
		}

		internal void Write (byte[] buffer, int offset, int count)
		{
			lock (shared)
			{
				shared.Stream.Position = (long)Position;
				shared.Stream.Write(buffer, offset, count);
				Position += (ulong)count;
			}
		}
	}

	// The .NET face of a view, as the AsStream* extensions give it: it reads, writes and seeks at the view's own
	// position. Disposing it leaves the WinRT stream open; that is closed by its own Dispose.
	internal sealed class ViewStream : Stream
	{
		readonly StreamView view;

		internal ViewStream (StreamView view)
		{
			this.view = view;
		}

		public override bool CanRead { get { return view.CanRead; } }
		public override bool CanWrite { get { return view.CanWrite; } }
		public override bool CanSeek { get { return true; } }
		public override long Length { get { return (long)view.Size; } }

		public override long Position
		{
			get { return (long)view.Position; }
			set { view.Seek((ulong)value); }
		}

		public override void Flush () { view.Flush(); }
		public override int Read (byte[] buffer, int offset, int count) { return view.Read(buffer, offset, count); }
		public override void Write (byte[] buffer, int offset, int count) { view.Write(buffer, offset, count); }
		public override void SetLength (long value) { view.Size = (ulong)value; }

		public override long Seek (long offset, SeekOrigin origin)
		{
			long start = origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? Position : Length;
			Position = start + offset;
			return Position;
		}
	}

	public sealed class InMemoryRandomAccessStream : IRandomAccessStream
	{
		internal readonly StreamView View = new StreamView(new SharedStream(new MemoryStream()), 0);

		public ulong Size
		{
			get { return View.Size; }
			set { View.Size = value; }
		}

		public ulong Position { get { return View.Position; } }
		public void Seek (ulong position) { View.Seek(position); }
		public IRandomAccessStream CloneStream () { return View.CloneStream(); }
		public IInputStream GetInputStreamAt (ulong position) { return View.GetInputStreamAt(position); }
		public IOutputStream GetOutputStreamAt (ulong position) { return View.GetOutputStreamAt(position); }
		public IAsyncOperation<bool> FlushAsync () { return View.FlushAsync(); }
		public void Dispose () { View.Dispose(); }
	}

	// The copy operation reports its progress as ulong, which the common TaskAsyncInfo (uint progress) does not declare.
	internal sealed class CopyOperation : TaskAsyncInfo<ulong>, IAsyncOperationWithProgress<ulong, ulong>
	{
		internal CopyOperation (Task<ulong> task) : base(task)
		{
		}
	}

	public static class RandomAccessStream
	{
		// Copies from the source's position to its end, writing at the destination's position; gives the byte count.
		public static IAsyncOperationWithProgress<ulong, ulong> CopyAsync (IInputStream source, IOutputStream destination)
		{
			return new CopyOperation(StorageTask.Of(() => Copy(source, destination)));
		}

		public static IAsyncOperationWithProgress<ulong, ulong> CopyAndCloseAsync (IInputStream source, IOutputStream destination)
		{
			return new CopyOperation(StorageTask.Of(() =>
			{
				try
				{
					ulong copied = Copy(source, destination);
					WindowsRuntimeStreamExtensions.ViewOf(destination).Flush();
					return copied;
				}
				finally
				{
					source.Dispose();
					destination.Dispose();
				}
			}));
		}

		static ulong Copy (IInputStream source, IOutputStream destination)
		{
			StreamView from = WindowsRuntimeStreamExtensions.ViewOf(source);
			StreamView to = WindowsRuntimeStreamExtensions.ViewOf(destination);
			byte[] buffer = new byte[81920];
			ulong total = 0;
			int read;
			while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
			{
				to.Write(buffer, 0, read);
				total += (ulong)read;
			}
			return total;
		}
	}
}

namespace System.IO
{
	// Every stream these give reads and writes the WinRT stream's data at that stream's own position (shared with it).
	public static class WindowsRuntimeStreamExtensions
	{
		internal static StreamView ViewOf (object windowsRuntimeStream)
		{
			if (windowsRuntimeStream is InMemoryRandomAccessStream inMemory) return inMemory.View;
			if (windowsRuntimeStream is StreamView view) return view;
			throw new NotSupportedException("Not a stream of the Windows.Storage.Streams stand-in: " + windowsRuntimeStream);
		}

		public static Stream AsStreamForRead (this IInputStream windowsRuntimeStream)
		{
			return new ViewStream(ViewOf(windowsRuntimeStream));
		}

		public static Stream AsStreamForRead (this IInputStream windowsRuntimeStream, int bufferSize)
		{
			return new ViewStream(ViewOf(windowsRuntimeStream));
		}

		public static Stream AsStream (this IRandomAccessStream windowsRuntimeStream)
		{
			return new ViewStream(ViewOf(windowsRuntimeStream));
		}
	}
}
