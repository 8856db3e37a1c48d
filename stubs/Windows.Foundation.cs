// Stand-in for the Windows Runtime's Windows.Foundation namespace and the .NET helpers that bridge it to Task:
// the async operation types over a Task with a CancellationTokenSource, the metadata attributes, Rect and Size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
	public interface IAsyncInfo
	{
		void Cancel ();
	}

	public interface IAsyncAction : IAsyncInfo { }

	public interface IAsyncOperation<TResult> : IAsyncInfo { }

	public interface IAsyncOperationWithProgress<TResult, TProgress> : IAsyncInfo { }

	public delegate void TypedEventHandler<TSender, TResult> (TSender sender, TResult args);

	internal interface ITaskAsyncInfo
	{
		global::System.Threading.Tasks.Task AnyTask { get; }
	}

	// One class serves every operation kind: a Task and the source of the token that Cancel reaches.
	public class TaskAsyncInfo<TResult> : ITaskAsyncInfo, IAsyncAction, IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, uint>
	{
		readonly CancellationTokenSource cancellation;
		internal readonly Task<TResult> Task;

		public TaskAsyncInfo (Func<CancellationToken, Task<TResult>> taskProvider)
		{
			cancellation = new CancellationTokenSource();
			Task = taskProvider(cancellation.Token);
		}

		public TaskAsyncInfo (Task<TResult> task)
		{
			cancellation = new CancellationTokenSource();
			Task = task;
		}

		global::System.Threading.Tasks.Task ITaskAsyncInfo.AnyTask { get { return Task; } }

		public void Cancel () { cancellation.Cancel(); }
	}

	public struct Rect
	{
		public double X, Y, Width, Height;

		/// <summary>
		/// A negative width or height is kept here, unlike the Windows Runtime's Rect, which throws
		/// ArgumentException.
		/// </summary>
		public Rect (double x, double y, double width, double height)
		{
			X = x; Y = y; Width = width; Height = height;
		}
	}

	public struct Size
	{
		public double Width, Height;

		public Size (double width, double height)
		{
			Width = width; Height = height;
		}
	}
}

namespace Windows.Foundation.Collections
{
	public interface IPropertySet : IDictionary<string, object> { }
}

namespace Windows.Foundation.Metadata
{
	public enum ThreadingModel { Both = 3 }
	public enum MarshalingType { Agile = 2 }

	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public sealed class ActivatableAttribute : Attribute
	{
		public ActivatableAttribute (uint version) { }
		public ActivatableAttribute (Type type, uint version) { }
	}

	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public sealed class VersionAttribute : Attribute
	{
		public VersionAttribute (uint version) { }
	}

	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public sealed class StaticAttribute : Attribute
	{
		public StaticAttribute (Type type, uint version) { }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class ThreadingAttribute : Attribute
	{
		public ThreadingAttribute (ThreadingModel model) { }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class MarshalingBehaviorAttribute : Attribute
	{
		public MarshalingBehaviorAttribute (MarshalingType behavior) { }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class OverloadAttribute : Attribute
	{
		public OverloadAttribute (string method) { }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class DefaultOverloadAttribute : Attribute { }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
	public static class AsyncInfo
	{
		public static IAsyncAction Run (Func<CancellationToken, Task> taskProvider)
		{
			return new TaskAsyncInfo<bool>(async token => { await taskProvider(token).ConfigureAwait(false); return true; });
		}

		public static IAsyncOperation<TResult> Run<TResult> (Func<CancellationToken, Task<TResult>> taskProvider)
		{
			return new TaskAsyncInfo<TResult>(taskProvider);
		}
	}

	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class ReadOnlyArrayAttribute : Attribute { }

	public static class WindowsRuntimeBufferExtensions
	{
		public static byte[] ToArray (this IBuffer source)
		{
			return (byte[])((global::Windows.Storage.Streams.Buffer)source).Data.Clone();
		}

		public static IBuffer GetWindowsRuntimeBuffer (this MemoryStream underlyingStream)
		{
			// This stub copies the stream's bytes, unlike .NET, whose buffer shares the stream's
			// memory, so later writes to the stream don't show here.
			return new global::Windows.Storage.Streams.Buffer(underlyingStream.ToArray());
		}	}
}

namespace System
{
	public static class WindowsRuntimeSystemExtensions
	{
		static Task<T> TaskOf<T> (IAsyncInfo source)
		{
			// Only operations built by TaskAsyncInfo convert; any other IAsyncInfo throws
			// InvalidCastException, unlike .NET, which wraps any implementation.
			return ((TaskAsyncInfo<T>)source).Task;
		}

		public static Task AsTask (this IAsyncAction source)
		{
			return ((ITaskAsyncInfo)source).AnyTask;
		}

		public static Task<TResult> AsTask<TResult> (this IAsyncOperation<TResult> source)
		{
			return TaskOf<TResult>(source);
		}

		public static Task<TResult> AsTask<TResult, TProgress> (this IAsyncOperationWithProgress<TResult, TProgress> source)
		{
			return TaskOf<TResult>(source);
		}

		public static TaskAwaiter GetAwaiter (this IAsyncAction source)
		{
			return source.AsTask().GetAwaiter();
		}

		public static TaskAwaiter<TResult> GetAwaiter<TResult> (this IAsyncOperation<TResult> source)
		{
			return source.AsTask().GetAwaiter();
		}

		public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress> (this IAsyncOperationWithProgress<TResult, TProgress> source)
		{
			return source.AsTask().GetAwaiter();
		}
	}
}
