// Stand-in for the Windows Runtime's Windows.System.Launcher and Windows.UI.Input.EdgeGesture: the browser launcher
// prints "launch <uri>" to standard output and reports success; the edge gesture never happens.
using System;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.System
{
	public static class Launcher
	{
		public static IAsyncOperation<bool> LaunchUriAsync (Uri uri)
		{
			Console.WriteLine("launch " + uri);
			return new TaskAsyncInfo<bool>(Task.FromResult(true));
		}
	}
}

namespace Windows.UI.Input
{
	public sealed class EdgeGestureEventArgs
	{
		internal EdgeGestureEventArgs () { }
	}

	public sealed class EdgeGesture
	{
		static readonly EdgeGesture current = new EdgeGesture();

		EdgeGesture () { }

		// Never raised: there is no screen edge to swipe from.
		public event TypedEventHandler<EdgeGesture, EdgeGestureEventArgs> Completed;

		public static EdgeGesture GetForCurrentView ()
		{
			return current;
		}
	}
}
