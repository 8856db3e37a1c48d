/*
 * Runs the cloud library, network, analytics, licence and settings code as a host process
 * (HostRun) driven by scripts of commands, and checks the results, the output and what reached the
 * server. For cloud tests an in-process CloudDriveServer serves each device; its data folder and
 * request log are the evidence the asserts read. The helpers make a fresh server per test, point a
 * device's graph and analytics URLs at it, compose scripts from single commands and command
 * arrays, and pick the last results. A device must attach and wait before it syncs, and a second
 * device is made only after the first has uploaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Scriptorium.CloudServer;
using Xunit;

namespace Scriptorium.Tests
{
	// The cloud library against the replacement server (stubs/CloudServer) run in the test process; the program runs
	// as the host, as its user runs it. Network, analytics, licence and settings as well.
	public class CloudTests
	{
		// In-process tests read and write settings: keep them in a folder of their own, not in the user's.
		[ModuleInitializer]
		internal static void KeepSettingsAway()
		{
			// The variable is set only when unset, so a value given from outside wins. The
			// temporary folder is made once per module load and is shared by every test in it.
			if (Environment.GetEnvironmentVariable("SCRIPTORIUM_DATA") == null)
				Environment.SetEnvironmentVariable("SCRIPTORIUM_DATA", Directory.CreateTempSubdirectory("scriptorium-tests-").FullName);
		}

		const string Attach = "$tree.AttachToLibraryAsync";
		const string Pending = "$tree.WaitPendingSyncRequestsAsync null";
		/// <summary>
		/// After attaching, the script waits 2000 ms for sign-in, checks the attachment, syncs, and
		/// then waits for pending sync requests. That last wait lets the asserts read the server's
		/// files after the uploads have ended rather than during them.
		/// </summary>
		static readonly string[] AttachAndSync = { Attach, "wait 2000", "$tree.IsAttachedToLibrary", "$tree.SynchronizeNowAsync", Pending };

		/// <summary>
		/// The default quota is 5L &lt;&lt; 30, which is 5 × 1073741824 = 5368709120 bytes. Each
		/// call starts a server on a new temporary data folder, so no test sees another test's
		/// cloud.
		/// </summary>
		static CloudDriveServer Server(long quota = 5L << 30)
		{
			var server = new CloudDriveServer { QuotaTotal = quota };
			server.Start(Directory.CreateTempSubdirectory("scriptorium-cloud-").FullName);
			return server;
		}

		/// <summary>
		/// Both the graph and the analytics URLs point at the test server, so nothing leaves the
		/// machine. Tests later change run.Environment between Run calls, for example to switch the
		/// network between offline, free and metered.
		/// </summary>
		static HostRun Device(CloudDriveServer server, string network = "free")
		{
			var run = new HostRun();
			run.Environment["SCRIPTORIUM_GRAPH_URL"] = server.BaseUrl;
			run.Environment["SCRIPTORIUM_NETWORK"] = network;
			run.Environment["SCRIPTORIUM_ANALYTICS_URL"] = server.BaseUrl;
			return run;
		}

		/// <summary>
		/// The key is the 32-character lowercase hex MD5 of the book's bytes. The asserts use it as
		/// the book's folder name, both on the device and in the server's library.
		/// </summary>
		static string Key(byte[] book) => Convert.ToHexStringLower(MD5.HashData(book));

		// The command that adds the book on the device.
		static string Add(HostRun run, string fileName, byte[] book) => "CardTree2.DownloadBookAsync null file:" + run.Write(fileName, book) + " null $tree $lib $cache";

		// What the last n commands with a result gave (the final line is the save at the end of input).
		static string[] Last(HostRun run, int n) => run.Results.SkipLast(1).TakeLast(n).ToArray();

		/// <summary>
		/// Each part is either a string[] that is spliced in or a single string; a part of any
		/// other type fails the cast. For example, Script("a", new[] { "b", "c" }) gives a, b, c.
		/// </summary>
		static string[] Script(params object[] parts) => parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();

		/// <summary>
		/// With the default empty path this gives the library folder itself. A path such as key +
		/// "/Marks.json" is combined as it stands.
		/// </summary>
		static string Library(CloudDriveServer server, string path = "") => Path.Combine(server.DataFolder, "BookBazaarLibrary", path);

		// A first device that adds the books and syncs them to the cloud, and a second device on the same cloud.
		static (HostRun first, HostRun second) TwoDevices(CloudDriveServer server, params (string fileName, byte[] book)[] books)
		{
			var first = Device(server);
			// The add commands run before AttachAndSync in one Run, so the books are on the device
			// when it attaches. The second device is made afterwards, with no books and not
			// attached.
			first.Run(Script(books.Select(book => Add(first, book.fileName, book.book)).ToArray(), AttachAndSync));
			return (first, Device(server));
		}

		/// <summary>
		/// Every logged request except GETs. An empty result shows that a sync changed nothing on
		/// the server.
		/// </summary>
		static string[] Writes(CloudDriveServer server) => server.GetRequestLog().Where(line => !line.StartsWith("GET ")).ToArray();

		[Fact]
		public void Attach_SignsIn_CreatesTheLibraryFolder_RemembersTheAccount()
		{
			using var server = Server();
			var run = Device(server);
			run.Run(Attach, "wait 2000", "$tree.IsAttachedToLibrary", "AppSettings.User_account_id");
			Assert.Contains("event showOkMessage MessageResourceId=\"lib_msg_attachedToLibrary\"", run.Output);
			// The account id stored after attaching is the quoted user name of the process.
			Assert.Equal(new[] { "true", "\"" + Environment.UserName + "\"" }, Last(run, 2));
			Assert.True(Directory.Exists(Library(server)));
			// The start's analytics went to this machine (the server), not out.
			Assert.Contains(server.GetRequestLog(), line => line.StartsWith("GET /v1.0/?v="));
		}

		[Fact]
		public void Sync_UploadsANewBookWhole_TheNextRunChangesNothing_ALargeSourceGoesInChunks()
		{
			using var server = Server();
			var run = Device(server, "offline");
			// The padding of 5 << 20 is 5242880 bytes and makes the large source.
			byte[] small = HostRun.Epub("Small"), large = HostRun.Epub("Large", padding: 5 << 20);
			string key = Key(small), largeKey = Key(large);
			byte[] cover = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
			// The large source has a name that an unescaped path changes on the way ("%41" reads as "A").
			run.Run(Add(run, "small.epub", small), "$c = $tree.GetDataItemFromKey $_", "$c.EnsureMarksLoadedAsync $tree [\"Section0.xhtml\"]",
				"$c.CreateMark $tree \"bbr://Section0.xhtml@1/2:0-1/2:4\" \"yellow\" \"Some\" \"a note\"",
				"$c.ReplaceCoverImageAsync $tree file:" + run.Write("cover.png", cover), Add(run, "large%41.epub", large));
			run.Environment["SCRIPTORIUM_NETWORK"] = "free";
			run.Run(AttachAndSync);
			// The small book's folder holds exactly these five files. Ordinal sorting puts the
			// capitalised names before "small.epub".
			Assert.Equal(new[] { "BookManifest.json", "BookMetadata.json", "ExternalCover.png", "Marks.json", "small.epub" },
				Directory.GetFiles(Library(server, key)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
			Assert.Contains("a note", File.ReadAllText(Library(server, key + "/Marks.json")));
			Assert.Equal(large, File.ReadAllBytes(Library(server, largeKey + "/large%41.epub")));
			// Exactly two request-log lines start with "PUT /upload/".
			Assert.Equal(2, server.GetRequestLog().Count(line => line.StartsWith("PUT /upload/")));
			// No temporary "*.tmp" folder is left in the server's library after the sync.
			Assert.Empty(Directory.GetDirectories(Library(server), "*.tmp"));

			// The log is cleared so only the second sync's requests count: it lists folders but
			// writes nothing.
			server.ClearRequestLog();
			run.Run("$tree.SynchronizeNowAsync", Pending);
			Assert.Equal(new[] { "true", "true" }, Last(run, 2));
			Assert.Contains(server.GetRequestLog(), line => line.Contains("/children?"));
			Assert.Empty(Writes(server));
		}

		[Fact]
		public void Download_OnASecondDevice_TheCardIsCloudOnlyUntilDownloaded_AMeteredNetworkAsksFirst()
		{
			using var server = Server();
			byte[] bookOne = HostRun.Epub("One"), bookTwo = HostRun.Epub("Two");
			string one = Key(bookOne), two = Key(bookTwo);
			var (first, second) = TwoDevices(server, ("one.epub", bookOne), ("two.epub", bookTwo));
			// A book without an MD5 key is copied folder for folder, over what an earlier attempt left.
			LibraryTests.Book(first, "handmade", "Hand Made", "Roe, Kim", "2026/01/02:03:04:05");
			// The hand-made book is picked up by the item refresh and then synced, so the cloud
			// has it before the second device looks.
			first.Run("$tree.UpdateCachedDataItemsAsync true", "$tree.SynchronizeNowAsync", Pending);
			Directory.CreateDirectory(Path.Combine(second.Library, "handmade.tmp"));
			second.Run(Script(AttachAndSync, "$b = $tree.GetDataItemFromKey \"" + one + "\"", "$b.IsAvailableOffLine",
				"$tree.DownloadFromLibraryAsync \"" + one + "\"", Pending, "$b.IsAvailableOffLine", "$tree.DownloadFromLibraryAsync \"handmade\"", Pending));
			// The first "false" is IsAvailableOffLine before the download: the card exists but is
			// cloud-only. The later values cover the downloads, their pending waits and the second
			// availability check.
			Assert.Equal(new[] { "false", "true", "true", "true", "true", "true" }, Last(second, 6));
			Assert.True(File.Exists(Path.Combine(second.Library, one, "one.epub")));
			Assert.True(File.Exists(Path.Combine(second.Library, "handmade", "BookManifest.json")));

			second.Environment["SCRIPTORIUM_NETWORK"] = "metered";
			// "press 1" answers the metered-connection dialog, and the wait gives the download
			// time to finish before the pending check.
			second.Run("$tree.DownloadFromLibraryAsync \"" + two + "\"", "press 1", "wait 2000", Pending);
			Assert.Contains("event showDialog MessageResourceId=\"lib_msg_downloadOnMeteredConnection\"", second.Output);
			// The asserts expect "false" three results from the end, yet the book file is on the
			// device afterwards.
			Assert.Equal("false", Last(second, 3)[0]);
			Assert.True(File.Exists(Path.Combine(second.Library, two, "two.epub")));
		}

		[Fact]
		public void Marks_MadeOnOneDevice_ReachTheOtherThroughSync()
		{
			using var server = Server();
			byte[] book = HostRun.Epub("Marked");
			string key = Key(book);
			var (first, second) = TwoDevices(server, ("book.epub", book));
			// The second device downloads the book, adds its own green mark and waits, so the mark
			// is in the server's Marks.json before the first device syncs.
			second.Run(Script(AttachAndSync, "$tree.DownloadFromLibraryAsync \"" + key + "\"", Pending,
				"$b = $tree.GetDataItemFromKey \"" + key + "\"", "$b.EnsureMarksLoadedAsync $tree [\"Section0.xhtml\"]",
				"$b.CreateMark $tree \"bbr://Section0.xhtml@1/2:0-1/2:4\" \"green\" \"Some\" \"from the second device\"", Pending));
			Assert.Contains("from the second device", File.ReadAllText(Library(server, key + "/Marks.json")));

			// The first device syncs and reloads marks; one mark is expected, the second device's,
			// and it also lands in the local Marks.json.
			first.Run("$tree.SynchronizeNowAsync", Pending, "$b = $tree.GetDataItemFromKey \"" + key + "\"",
				"$b.EnsureMarksLoadedAsync $tree [\"Section0.xhtml\"]", "$b.MarkCount");
			Assert.Equal("1", Last(first, 1)[0]);
			Assert.Contains("from the second device", File.ReadAllText(Path.Combine(first.Library, key, "Marks.json")));
		}

		[Fact]
		public void RemoveFromDevice_KeepsTheCloudCopy_Delete_RemovesBoth_Restore_UploadsAgain()
		{
			using var server = Server();
			var run = Device(server);
			byte[][] books = { HostRun.Epub("Kept"), HostRun.Epub("Gone"), HostRun.Epub("Back") };
			string kept = Key(books[0]), gone = Key(books[1]), back = Key(books[2]);
			run.Run(Script(Add(run, "kept.epub", books[0]), Add(run, "gone.epub", books[1]), Add(run, "back.epub", books[2]), AttachAndSync,
				"$tree.RemoveFromDeviceAsync [\"" + kept + "\"] false", "$b = $tree.GetDataItemFromKey \"" + kept + "\"", "$b.IsAvailableOffLine",
				"$tree.RequestDeleteBooks [\"" + gone + "\"]", Pending, "$tree.GetDataItemFromKey \"" + gone + "\""));
			// Indexes 0, 2 and 5 pick the removal's result, the later offline check and the final
			// lookup of the deleted book, which is null.
			string[] said = Last(run, 6);
			Assert.Equal(new[] { "true", "false", "null" }, new[] { said[0], said[2], said[5] });
			Assert.False(Directory.Exists(Path.Combine(run.Library, kept)));
			Assert.True(File.Exists(Library(server, kept + "/kept.epub")));
			Assert.False(Directory.Exists(Path.Combine(run.Library, gone)));
			Assert.False(Directory.Exists(Library(server, gone)));

			// Another device deletes a book that this one keeps: the next sync tells, and restoring uploads it again.
			Directory.Delete(Library(server, back), true);
			run.Run(Pending, "$tree.RestoreInLibraryAsync [\"" + back + "\"]");
			Assert.Contains("tree libraryDeletionNotification Type=\"libraryDeletionNotification\" ErrorCode=null BookKeysDeletedOnCloud=[\"" + back + "\"]", run.Output);
			Assert.True(File.Exists(Library(server, back + "/back.epub")));
		}

		[Fact]
		public void Detach_ClearsTheState_DropsCloudOnlyCards_AndSignsOut()
		{
			using var server = Server();
			byte[] book = HostRun.Epub("Cloud");
			string key = Key(book);
			var (_, second) = TwoDevices(server, ("book.epub", book));
			second.Run(Script(AttachAndSync, "$tree.GetDataItemFromKey \"" + key + "\"", "$tree.DetachFromLibrary true",
				"$tree.IsAttachedToLibrary", "AppSettings.User_account_id", "$tree.GetDataItemFromKey \"" + key + "\""));
			// The lookup before detaching gives the card, the detach gives "true", then the device
			// is no longer attached, has an empty account id and no longer has the cloud-only
			// card.
			Assert.Equal(new[] { "card(" + key + ")", "true", "false", "\"\"", "null" }, Last(second, 5));
			Assert.Contains("sign-out " + Environment.UserName, second.Output);

			// With the log cleared, a sync after detaching returns false and makes no "/me/"
			// request.
			server.ClearRequestLog();
			second.Run("$tree.SynchronizeNowAsync", "$tree.IsAttachedToLibrary");
			Assert.Equal(new[] { "false", "false" }, Last(second, 2));
			Assert.DoesNotContain(server.GetRequestLog(), line => line.Contains("/me/"));
		}

		[Fact]
		public void Quota_SizesAreReadFromTheServer_ABookPastItTellsOfTheOverflow()
		{
			// The quota is 1L << 30, which is 1073741824 bytes.
			using var server = Server(1L << 30);
			var run = Device(server);
			run.Run(Script(AttachAndSync, "$tree.LibraryStorageQuotaSize", "$tree.LibraryStorageAvailableSize", "$tree.LibraryStorageUploadedSize"));
			// Every byte in the server's data folder counts as stored. The asserts expect the
			// uploaded size to equal that sum and the available size to equal the quota minus it.
			long stored = Directory.GetFiles(server.DataFolder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
			Assert.True(stored > 0);
			Assert.Equal(new[] { (1L << 30).ToString(), ((1L << 30) - stored).ToString(), stored.ToString() }, Last(run, 3));

			// A book past the quota: the server answers 507 and the library tells of the overflow.
			server.QuotaTotal = stored;
			run.Run(Add(run, "over.epub", HostRun.Epub("Over")), "$tree.SynchronizeNowAsync", Pending);
			Assert.Contains("tree libraryOverflowNotification Type=\"libraryOverflowNotification\" ErrorCode=\"resource_quota_exceeded\"", run.Output);
		}

		[Fact]
		public void Network_OfflineFreeAndMetered_DecideWhatTheLibraryMayDo()
		{
			using var server = Server();
			var run = Device(server);
			byte[] book = HostRun.Epub("Net");
			string key = Key(book);
			run.Run(Script(Add(run, "book.epub", book), AttachAndSync, "$tree.CanSynchronizeAutomatically", "$tree.RemoveFromDeviceAsync [\"" + key + "\"] false"));
			// On a free network, automatic sync is allowed and removing from the device succeeds.
			Assert.Equal(new[] { "true", "true" }, Last(run, 2));

			// Metered: automatic sync waits for the metered switch (the start on a metered network has switched
			// automatic sync off, and said so). The second switch connects while the first one's connect is open (on a slow
			// drive): no crash.
			run.Environment["SCRIPTORIUM_NETWORK"] = "metered";
			server.ClearRequestLog();
			// The reply delay of 300 against the wait of 100 puts the second switch inside the
			// first switch's connect.
			server.ReplyDelay = 300;
			run.Run("NetworkConnectionStatus.IsMetered", "$tree.CanSynchronizeAutomatically", "$tree.IsSynchronizationMeteredEnabled = true", "wait 100",
				"$tree.IsAutomaticSynchronizationEnabled = true", "wait 1000", Pending, "$tree.CanSynchronizeAutomatically");
			// Across the metered steps the asserts expect "true", "false", "true", "true", no
			// crash notification, and at least one folder listing on the server.
			Assert.Equal(new[] { "true", "false", "true", "true" }, Last(run, 4));
			Assert.DoesNotContain("libraryCrashNotification", run.Output);
			Assert.Contains(server.GetRequestLog(), line => line.Contains("/children?"));

			run.Environment["SCRIPTORIUM_NETWORK"] = "offline";
			server.ClearRequestLog();
			// Offline, every command gives "false", the download shows the no-connection message,
			// and the server's log stays empty.
			run.Run("NetworkConnectionStatus.IsConnected", "$tree.CanSynchronizeAutomatically", "$tree.DownloadFromLibraryAsync \"" + key + "\"", "$tree.SynchronizeNowAsync");
			Assert.Equal(new[] { "false", "false", "false", "false" }, Last(run, 4));
			Assert.Contains("event showOkMessage MessageResourceId=\"lib_msg_downloadNoConnection\"", run.Output);
			Assert.Empty(server.GetRequestLog());
		}

		[Fact]
		public void Analytics_CountersGoToTheServer_AndItsReplyIsApplied()
		{
			var queries = new ConcurrentQueue<string>();
			var listener = new HttpListener();
			// Binding a TcpListener to port 0 makes the system choose a free port; the probe is
			// stopped so the HttpListener can take that port.
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			// Each request's query string is recorded and answered with the same JSON. The loop
			// ends when GetContextAsync throws after the listener is closed in the finally block.
			Task.Run(async () =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = await listener.GetContextAsync(); } catch (Exception) { break; }
					queries.Enqueue(context.Request.Url.Query);
					// Stop counting e5; the view opens at the fourth page turn (the count starts at 0), after 0 s.
					byte[] reply = Encoding.UTF8.GetBytes("{\"nostat\":[\"e5\"],\"Version\":\"0.0.3.0\"}");
					context.Response.OutputStream.Write(reply);
					context.Response.Close();
				}
			});
			try
			{
				var run = new HostRun();
				run.Environment["SCRIPTORIUM_NETWORK"] = "free";
				run.Environment["SCRIPTORIUM_ANALYTICS_URL"] = "http://127.0.0.1:" + port + "/a";
				run.Run("AnalyticsTracker.CountError 5", "AnalyticsTracker.CountError 6", "AnalyticsTracker.FlushStateAsync false",
					"AnalyticsTracker.CountPageTurn", "AnalyticsTracker.CountPageTurn", "AnalyticsTracker.CountPageTurn",
					"AnalyticsTracker.CountPageTurn", "wait 500");
				string[] sent = queries.ToArray();
				// The first query is the one sent at start and carries the screen size. The second
				// carries e6=1 but no e5, since the first reply stopped counting e5.
				Assert.StartsWith("?v=", sent[0]);
				Assert.Contains("&width=1200&height=800", sent[0]);
				Assert.Contains("&e6=1", sent[1]);
				Assert.DoesNotContain("&e5=", sent[1]);
				// From the first page-turn command on, "event activateView" appears exactly once,
				// and only after the last of the four turns.
				string turns = run.Output.Substring(run.Output.IndexOf("> AnalyticsTracker.CountPageTurn"));
				Assert.Single(turns.Split('\n'), line => line == "event activateView");
				Assert.True(turns.IndexOf("event activateView") > turns.LastIndexOf("> AnalyticsTracker.CountPageTurn"));
			}
			finally
			{
				listener.Close();
			}
		}

		[Fact]
		public void Licence_UnpaidStaysUnpaid_APurchaseThatDoesNotCompleteSaysSo()
		{
			var run = new HostRun();
			run.Run("AdFreeLicense.IsAdFree", "AdFreeLicense.BuyAdFreeExperience \"AdFreeExperience\"", "AdFreeLicense.IsAdFree");
			// The middle "true" is the purchase call's own result; the licence is still not
			// ad-free afterwards, and no ad viewer is set.
			Assert.Equal(new[] { "false", "true", "false" }, Last(run, 3));
			Assert.Contains("event showOkMessage MessageResourceId=\"application_purchaseFailed\"", run.Output);
			Assert.DoesNotContain("setAdViewer", run.Output);
		}

		// The store gives the expiry with its own offset; the app keeps it as local time and compares the two, east of
		// UTC as well. The script gives the store stand-in its licences (expired a day ago, at the local offset and at
		// UTC) through reflection, as the host names only the component's classes.
		[Fact]
		public void Licence_AnExpiredLicenceWarnsAndIsNotAdFree_WhateverTheStoreOffset()
		{
			var run = new HostRun();
			// Tokyo is UTC+9, so a local expiry and a UTC expiry differ in offset by nine hours.
			run.Environment["TZ"] = "Asia/Tokyo";
			string p365 = "\"" + AdFreeLicense.AdFreeExperience365days + "\"", forever = "\"" + AdFreeLicense.AdFreeExperienceForever + "\"";
			run.Run("$t = $tree.GetType", "$store = $t.GetType \"Windows.ApplicationModel.Store.CurrentApp, Scriptorium.Stubs\"", "$set = $store.GetMethod \"SetStandInLicense\"",
				"$now = $t.GetType \"System.DateTimeOffset\"", "$now = $now.GetProperty \"Now\"", "$now = $now.GetValue null", "$expired = $now.AddDays -1",
				"$set.Invoke null [" + p365 + ", $expired]", "$expired = $expired.ToUniversalTime", "$set.Invoke null [" + forever + ", $expired]",
				"AdFreeLicense.GetLicenseInformation true", "AdFreeLicense.GetLicenseInformation true", "AdFreeLicense.IsAdFree",
				"AppSettings.Application_getLicenseWarning " + p365, "AppSettings.Application_getLicenseWarning " + forever);
			// The asserts expect the device not to be ad-free and each of the two licences to give
			// a warning.
			Assert.Equal(new[] { "false", "true", "true" }, Last(run, 3));
		}

		[Fact]
		public void Settings_PersistAcrossARestart_ADefaultValueIsRemoved_TheUserIdIsTheSameLocallyAndRoaming()
		{
			var run = new HostRun();
			// These two settings are written in one run; the second Run reads them back.
			run.Run("AppSettings.set_Readingview_fontSize \"large\"", "AppSettings.set_Application_isMeteredSynchronizationEnabled true");
			string Stored(string file) => File.ReadAllText(Path.Combine(run.Data, "Settings", file));
			string User(string file) => System.Text.Json.JsonDocument.Parse(Stored(file)).RootElement.GetProperty("user").GetProperty("value").GetString();
			// The "user" value stored in the roaming settings file equals the one in the local
			// file.
			Assert.Equal(User("roaming.json"), User("local.json"));

			run.Run("AppSettings.Readingview_fontSize", "$tree.IsSynchronizationMeteredEnabled", "AppSettings.set_Readingview_fontSize \"medium\"", "AppSettings.Readingview_fontSize");
			// Setting "medium" returns null, and afterwards the font size key is absent from
			// local.json.
			Assert.Equal(new[] { "\"large\"", "true", "null", "\"medium\"" }, Last(run, 4));
			Assert.DoesNotContain("readingview_fontSize", Stored("local.json"));
		}

		[Fact]
		public void AServerThatRefusesTheToken_LeavesTheLibraryDetached()
		{
			using var server = Server();
			// The refused token is the one the device sends for this user. Every "/me/" request is
			// answered 401, no library folder is made, and the sync returns "false".
			server.RefusedToken = "local-token-" + Environment.UserName;
			var run = Device(server);
			run.Run(Attach, "wait 2000", "$tree.IsAttachedToLibrary", "$tree.SynchronizeNowAsync");
			Assert.Contains("event showOkMessage MessageResourceId=\"lib_msg_errorNotAttached\"", run.Output);
			Assert.Equal(new[] { "false", "false" }, Last(run, 2));
			Assert.All(server.GetRequestLog().Where(line => line.Contains("/me/")), line => Assert.EndsWith(" 401", line));
			Assert.False(Directory.Exists(Library(server)));
		}

		// Rule: an empty nested object in an item ({} for folder, parentReference, fileSystemInfo) is read to its end.
		[Fact]
		public void ItemList_ReadsItemsWithEmptyNestedObjects()
		{
			List<OneDriveItem> items = null;
			// The items come back through ref and the next-page link is the return value. The
			// first item is a folder of size 7; the second is a file whose time converts back to
			// the same UTC instant.
			string next = OneDriveItem.ReadItemList("{\"value\":[{\"id\":\"1\",\"folder\":{},\"parentReference\":{},\"fileSystemInfo\":{},\"name\":\"a\",\"size\":7},"
				+ "{\"id\":\"2\",\"name\":\"b\",\"file\":{},\"fileSystemInfo\":{\"lastModifiedDateTime\":\"2024-05-06T07:08:09Z\"}}],\"@odata.nextLink\":\"n\"}", ref items);
			Assert.Equal("n", next);
			Assert.Equal(new[] { "a", "b" }, items.Select(i => i.Name));
			Assert.True(items[0].IsFolder && items[1].IsFile);
			Assert.Equal(7, items[0].Size);
			Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), items[1].UpdatedTime.ToUniversalTime());
		}
	}
}
