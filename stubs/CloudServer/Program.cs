// CloudServer: a small working replacement for the cloud drive's REST API, for local runs and tests.
// Usage: CloudServer [PORT [FOLDER [QUOTA_BYTES [REFUSED_TOKEN]]]]   PORT 0 picks a free port; defaults 5081,
// ./cloud-data; a call bearing REFUSED_TOKEN is answered 401.
// It prints the base URL to give the app as SCRIPTORIUM_GRAPH_URL, then one line per request, until Ctrl+C.
using System;
using System.Threading;

namespace Scriptorium.CloudServer
{
	static class Program
	{
		static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 5081;
			string folder = args.Length > 1 ? args[1] : "cloud-data";
			using (CloudDriveServer server = new CloudDriveServer { Echo = true })
			{
				if (args.Length > 2)
					server.QuotaTotal = long.Parse(args[2]);
				if (args.Length > 3)
					server.RefusedToken = args[3];
				string url = server.Start(folder, port);
				Console.WriteLine("Cloud drive in " + server.DataFolder + " at " + url);
				Console.WriteLine("SCRIPTORIUM_GRAPH_URL=" + url);
				ManualResetEvent stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
				stop.WaitOne();
			}
			return 0;
		}
	}
}
