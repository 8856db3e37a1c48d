/*
 * Checks OPDS catalog support by running the host on scripts against Catalog, a local HTTP server
 * that serves fixed Atom feeds, two books, a cover, an HTML page, a 404 and a download sent one
 * byte at a time. The checks read the "event …" lines the host prints for view updates,
 * navigation, dialogs, clipboard and launches, together with the registry file it writes. In the
 * scripts, "wait" lets asynchronous loads finish before the next command, and "press 1" answers
 * the open dialog with its first button, which the delete and save tests rely on. The last two
 * tests construct OpdsFeed2 and call OpdsRegistry directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Scriptorium.Tests
{
	// OPDS catalogs: the registry, adding and editing catalogs, browsing, entry details, downloading into the library.
	public class OpdsTests
	{
		/// <summary>
		/// Loads the registry as a feed into $reg; most scripts begin with it so that $lib and the
		/// registry are ready before any view is opened.
		/// </summary>
		const string OpenRegistry = "$reg = OpdsFeed2.LoadFeedAsync $lib \"bbr://OpdsSourcesRegistry/\"";
		/// <summary>
		/// A window for OpdsViewPresenter.InitializeView to draw the catalog list and entries into.
		/// </summary>
		const string NewWindow = "$win = new Window \"landscape\" 0 0 1200 800 1200 800";
		/// <summary>
		/// The hrefs of the two promotable built-in catalogs; WriteRegistry marks both as already
		/// promoted so the host does not add them to a user's list.
		/// </summary>
		const string LitRes = "http://opds.litres.ru/?lfrom=14411093", Tuebl = "http://www.tuebl.ca/catalog";

		/// <summary>
		/// Two navigation entries. The first has text content with quotes and an escaped ampersand,
		/// to check HTML escaping, and leads to acq.xml. The second leads to missing.xml, which the
		/// server answers with 404.
		/// </summary>
		const string RootFeed = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><feed xmlns=\"http://www.w3.org/2005/Atom\"><id>urn:t:root</id><title>Test Catalog</title>"
			+ "<entry><title>Free books</title><id>urn:t:free</id><content type=\"text\">Books that cost \"nothing\" &amp; more</content>"
			+ "<link rel=\"subsection\" href=\"acq.xml\" type=\"application/atom+xml;profile=opds-catalog;kind=acquisition\"/></entry>"
			+ "<entry><title>Gone</title><id>urn:t:gone</id><link rel=\"subsection\" href=\"missing.xml\" type=\"application/atom+xml;profile=opds-catalog;kind=navigation\"/></entry></feed>";

		/// <summary>
		/// The entries, in order as opdsentry0 to opdsentry3, are: Alice, with a cover, a thumbnail
		/// and EPUB, RTF-zip and FB2-zip links; Broken, whose EPUB link serves HTML; Priced, a buy
		/// link with a price; and Slow, which points at the trickling download. The "next" link,
		/// with its escaped query, becomes a fifth entry, "More".
		/// </summary>
		const string AcquisitionFeed = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><feed xmlns=\"http://www.w3.org/2005/Atom\"><id>urn:t:acq</id><title>Free books</title>"
			+ "<link rel=\"next\" href=\"acq2.xml?a=1&amp;b=2\" type=\"application/atom+xml;profile=opds-catalog;kind=acquisition\"/>"
			+ "<entry><title>Alice</title><id>urn:t:alice</id><author><name>Lewis Carroll</name></author><content type=\"html\">&lt;p&gt;Classic&lt;/p&gt;</content>"
			+ "<link rel=\"http://opds-spec.org/image\" href=\"covers/alice.png\" type=\"image/png\"/><link rel=\"http://opds-spec.org/image/thumbnail\" href=\"covers/small.png\" type=\"image/png\"/>"
			+ "<link rel=\"http://opds-spec.org/acquisition/open-access\" href=\"books/alice.epub\" type=\"application/epub+zip\"/>"
			+ "<link rel=\"http://opds-spec.org/acquisition\" href=\"books/alice.rtf.zip\" type=\"application/rtf+zip\"/>"
			+ "<link rel=\"http://opds-spec.org/acquisition/open-access\" href=\"books/alice.fb2.zip\" type=\"application/fb2+zip\"/></entry>"
			+ "<entry><title>Broken</title><id>urn:t:broken</id><link rel=\"http://opds-spec.org/acquisition\" href=\"books/page.html\" type=\"application/epub+zip\"/></entry>"
			+ "<entry><title>Priced</title><id>urn:t:priced</id><link rel=\"http://opds-spec.org/acquisition/buy\" href=\"books/priced.epub\" type=\"application/epub+zip\">"
			+ "<price xmlns=\"http://opds-spec.org/2010/catalog\" currencycode=\"USD\">2.50</price></link></entry>"
			+ "<entry><title>Slow</title><id>urn:t:slow</id><link rel=\"http://opds-spec.org/acquisition\" href=\"slow/alice.epub\" type=\"application/epub+zip\"/></entry></feed>";

		// A 1×1 PNG for the covers.
		static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

		// The catalogs on 127.0.0.1: a navigation feed, an acquisition feed, an EPUB and a zipped FB2, an HTML page, a missing feed and a
		// download that trickles until the client goes away.
		sealed class Catalog : IDisposable
		{
			readonly HttpListener listener = new HttpListener();
			public readonly string Url;
			/// <summary>
			/// Downloaded books are stored under the lowercase hex MD5 of these bytes, which the
			/// Download test recomputes to find the folder.
			/// </summary>
			public readonly byte[] Epub = MakeEpub();
			// A zipped FB2 with no coverpage of its own: the entry's image link gives its cover.
			public readonly byte[] Fb2Zip = FormatTests.Books.Zip(("alice.fb2", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><FictionBook xmlns=\"http://www.gribuser.ru/xml/fictionbook/2.0\">"
				+ "<description><title-info><book-title>Alice</book-title></title-info></description><body><section><p>Alice was beginning to get very tired.</p></section></body></FictionBook>")));
			/// <summary>
			/// Request paths in arrival order, plus "aborted" marks. It is a concurrent queue
			/// because each request is handled on its own pool task.
			/// </summary>
			public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();

			public Catalog()
			{
				// Port 0 lets the system choose a free loopback port; the probe is stopped so that
				// HttpListener can bind that port.
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				Url = "http://127.0.0.1:" + port + "/";
				listener.Prefixes.Add(Url);
				listener.Start();
				// The accept loop ends when GetContextAsync throws after Dispose closes the
				// listener. Each request is answered on its own task, so the slow download does
				// not hold up other requests.
				Task.Run(async () =>
				{
					while (listener.IsListening)
					{
						HttpListenerContext context;
						try { context = await listener.GetContextAsync(); }
						catch (Exception) { return; }
						_ = Task.Run(() => Answer(context));
					}
				});
			}

			void Answer(HttpListenerContext context)
			{
				// Dispatch uses only the path, so a query string is ignored, and any path not
				// listed here, such as acq2.xml, gets 404.
				string path = context.Request.Url.AbsolutePath;
				Log.Enqueue("GET " + path);
				HttpListenerResponse response = context.Response;
				try
				{
					switch (path)
					{
						case "/root.xml": Send(response, "application/atom+xml", Encoding.UTF8.GetBytes(RootFeed)); break;
						case "/acq.xml": Send(response, "application/atom+xml", Encoding.UTF8.GetBytes(AcquisitionFeed)); break;
						case "/books/alice.epub": Send(response, "application/epub+zip", Epub); break;
						case "/books/alice.fb2.zip": Send(response, "application/fb2+zip", Fb2Zip); break;
						case "/books/page.html": Send(response, "text/html", Encoding.UTF8.GetBytes("<html><body>Not a book</body></html>")); break;
						case "/covers/alice.png": Send(response, "image/png", Png); break;
						// Declares the full length and then writes one byte every 50 ms, flushing
						// each one, so an EPUB of N bytes takes about N×50 ms; the cancel test's
						// 800 ms wait ends mid-transfer.
						case "/slow/alice.epub":
							response.ContentType = "application/epub+zip";
							response.ContentLength64 = Epub.Length;
							for (int i = 0; i < Epub.Length; i++)
							{
								response.OutputStream.Write(Epub, i, 1);
								response.OutputStream.Flush();
								Thread.Sleep(50);
							}
							// Close is reached only when every byte was written; if the client
							// goes away first, a write throws and the catch below logs the path.
							response.Close();
							break;
						default:
							// The 404 still carries an HTML body, sent through Send.
							response.StatusCode = 404;
							Send(response, "text/html", Encoding.UTF8.GetBytes("<html><body>Not found</body></html>"));
							break;
					}
				}
				catch (Exception)
				{
					// The cancel test looks for this mark to confirm that the host dropped the
					// connection.
					Log.Enqueue("aborted " + path);
				}
			}

			static void Send(HttpListenerResponse response, string type, byte[] body)
			{
				response.ContentType = type;
				// The length is set before writing, so the response is sent with a fixed length;
				// Close then ends it.
				response.ContentLength64 = body.Length;
				response.OutputStream.Write(body, 0, body.Length);
				response.Close();
			}

			public void Dispose()
			{
				// Closing the listener makes the pending GetContextAsync throw, which ends the
				// accept loop.
				listener.Close();
			}
		}

		// An EPUB of one chapter.
		static byte[] MakeEpub() => HostRun.Epub("Alice", "Lewis Carroll", "<h1>Down the Rabbit-Hole</h1><p>Alice was beginning to get very tired.</p>");

		// A user's registry file with these sources; both promotable built-in catalogs count as already promoted.
		static void WriteRegistry(HostRun run, params (string title, string href)[] sources)
		{
			// The library folder does not exist yet because the host has not started on this data.
			Directory.CreateDirectory(run.Library);
			// Each source is pasted into JSON unescaped, so titles and hrefs must not need
			// escaping.
			string list = string.Join(",", sources.Select(s => "{\"title\":\"" + s.title + "\",\"href\":\"" + s.href + "\",\"logo\":\"ms-appx-web:///images/catalogs/Books.jpg\",\"description\":\"" + s.title + "\",\"notrecommended\":false,\"promotionVersion\":0}"));
			// Both built-in hrefs are listed in promotions, so the host shows only the sources
			// given here.
			File.WriteAllText(Path.Combine(run.Library, "OpdsRegistry.json"), "{\"opdsRegistryFormatVersion\":\"1.0\",\"promotions\":{\"" + LitRes + "\":1,\"" + Tuebl + "\":1},\"opdsSources\":[" + list + "]}");
		}

		static string[] RegistryTitles(HostRun run)
		{
			using JsonDocument file = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.Library, "OpdsRegistry.json")));
			// Titles in file order, which is the order the registry view shows.
			return file.RootElement.GetProperty("opdsSources").EnumerateArray().Select(s => s.GetProperty("title").GetString()).ToArray();
		}

		// The events the host printed for the element, in order.
		static List<string> Events(HostRun run, string code, string elementId)
		{
			// Matches lines that start with the event code followed by the element's id.
			return run.Output.Split('\n').Where(line => line.StartsWith("event " + code + " ElementId=\"" + elementId + "\"")).ToList();
		}

		// The entry titles of each entry list the view showed.
		static List<string[]> EntryLists(HostRun run)
		{
			// One array per insertion into the entry list; the regex takes the text between a
			// feedentry-title tag's ">" and the next "<".
			return Events(run, "insertAdjacentHtml", "feedentrylist")
				.Select(line => System.Text.RegularExpressions.Regex.Matches(line, "feedentry-title[^>]*>([^<]*)<").Select(m => m.Groups[1].Value).ToArray()).ToList();
		}

		[Fact]
		public void Registry_FirstStartListsTheRecommendedCatalogs_AndAUsersFileIsReadBack()
		{
			var run = new HostRun();
			run.Run(OpenRegistry, NewWindow, "OpdsViewPresenter.InitializeView $win $reg $lib $cache $tree");
			// Single checks that the view filled the list exactly once.
			string[] builtIn = EntryLists(run).Single();
			Assert.Equal(18, builtIn.Length);
			Assert.Equal(new[] { "ЛитРес", "Feed Books", "Gutenberg" }, builtIn.Take(3));
			Assert.Contains("event insertAdjacentHtml ElementId=\"pagetitle\" WhereToInsert=\"innerHtml\" Html=\"Catalogs\"", run.Output);
			Assert.Contains("event removeAttribute ElementId=\"cmdAddNewOpdsSource\" AttributeName=\"disabled\"", run.Output);
			// Only showing the built-in list does not write a registry file.
			Assert.False(File.Exists(Path.Combine(run.Library, "OpdsRegistry.json")));

			var mine = new HostRun();
			// Sources on a loopback port that no test listens on, since this test only reads them
			// back.
			WriteRegistry(mine, ("Local", "http://127.0.0.1:9/root.xml"), ("Other", "http://127.0.0.1:9/other.xml"));
			mine.Run(OpenRegistry, NewWindow, "OpdsViewPresenter.InitializeView $win $reg $lib $cache $tree");
			// The user's file is shown in its own order, with no built-in catalogs added.
			Assert.Equal(new[] { "Local", "Other" }, EntryLists(mine).Single());
		}

		[Fact]
		public void AddCatalog_ChecksTheUrl_TakesTheTitleFromTheFeed_AndSaves_AMissingFeedIsRefused()
		{
			using var catalog = new Catalog();
			string host = catalog.Url.Substring("http://".Length);
			var run = new HostRun();
			run.Run(OpenRegistry, "$opdsSourceView = new OpdsSourceViewController 0 true",
				"$opdsSourceView.OnHrefChange \"" + host + "missing.xml\"", "$opdsSourceView.OnCheckOpdsUrlClick", "wait 1500",
				"$opdsSourceView.OnHrefChange \"" + host + "root.xml\"", "$opdsSourceView.OnCheckOpdsUrlClick", "wait 1500", "press 1", "wait 500");
			// The missing feed is refused exactly once.
			Assert.Single(run.Output.Split('\n'), line => line.StartsWith("event showOkMessage MessageResourceId=\"cataloginfoview_invalidopdshref\""));
			Assert.Contains("event setValue ElementId=\"sourcetitle\" Value=\"Test Catalog\"", run.Output);
			Assert.Contains("event setValue ElementId=\"sourceurl\" Value=\"" + catalog.Url + "root.xml\"", run.Output);
			// After the valid feed, the title and URL fields are filled, and the dialog's first
			// button saves the source, which "press 1" then triggers.
			Assert.Matches("event showDialog MessageResourceId=\"cataloginfoview_validopdshref\" .* ObjectName1=\"opdsSourceView\" MethodName1=\"checkOpdsUrl_SaveSource\"", run.Output);
			Assert.Contains("event navigate Location=\"/views/opdsView/opdsView.html\"", run.Output);
			// The new source is saved first in the registry.
			Assert.Equal("Test Catalog", RegistryTitles(run)[0]);
			Assert.Contains("\"href\":\"" + catalog.Url + "root.xml\"", File.ReadAllText(Path.Combine(run.Library, "OpdsRegistry.json")));
		}

		[Fact]
		public void AddCatalog_AnEmptyUrlIsRefused_AndNothingIsSaved()
		{
			var run = new HostRun();
			// SaveOpdsSource runs even after the empty URL was refused, to check that saving also
			// refuses.
			run.Run(OpenRegistry, "$opdsSourceView = new OpdsSourceViewController 0 true", "$opdsSourceView.OnHrefChange \"\"", "$opdsSourceView.OnCheckOpdsUrlClick",
				"$opdsSourceView.SaveOpdsSource true");
			Assert.Contains("event showOkMessage MessageResourceId=\"cataloginfoview_invalidopdshref\"", run.Output);
			Assert.Contains("event showOkMessage MessageResourceId=\"cataloginfoview_incompletedefinition\"", run.Output);
			// Results[^2] is the value of the last command; the host prints one more result line
			// after the script ends.
			Assert.Equal("false", run.Results[^2]);
			Assert.False(File.Exists(Path.Combine(run.Library, "OpdsRegistry.json")));
		}

		[Fact]
		public void RegistryView_EditsMovesAndDeletesThroughTheDialog_AndTheFileFollows()
		{
			var run = new HostRun();
			WriteRegistry(run, ("One", "http://127.0.0.1:9/1.xml"), ("Two", "http://127.0.0.1:9/2.xml"), ("Three", "http://127.0.0.1:9/3.xml"));
			// Edits "Two" (index 1) into "Renamed", moves it up to index 0, then deletes "Three"
			// (index 2) and confirms with the first dialog button.
			run.Run(OpenRegistry, "OpdsRegistryViewController.InitializeView", "OpdsRegistryViewController.ClickOnSource \"catalog1\"", "OpdsRegistryViewController.EditOpdsSource",
				"$opdsSourceView = new OpdsSourceViewController 1 false", "$opdsSourceView.OnTitleChange \"Renamed\"", "$opdsSourceView.SaveOpdsSource false", "wait 300",
				"OpdsRegistryViewController.InitializeView", "OpdsRegistryViewController.MoveOpdsSourceUp", "wait 300",
				"OpdsRegistryViewController.ClickOnSource \"catalog2\"", "OpdsRegistryViewController.DeleteOpdsSource", "press 1", "wait 300");
			Assert.Contains("event navigate Location=\"/views/opdsSourceView/opdsSourceView.html\" State=\"{\\\"createNewSource\\\": false, \\\"currentIndex\\\": 1}\"", run.Output);
			Assert.Contains("event navigate Location=\"/views/opdsRegistryView/opdsRegistryView.html\"", run.Output);
			// The warning names the source and passes its index to the confirming method.
			Assert.Matches("event showDialog MessageResourceId=\"catalogregistryview_catalogDeletionWarning\" MessageArgument=\"Three\" .* ObjectName1=\"OpdsRegistryView\" MethodName1=\"deleteOpdsSource_OK\" Parameter1=\"2\"", run.Output);
			// The last redraw of the registry list puts "Renamed" at catalog0 before "One".
			Assert.Matches("id=\\\\\"catalog0\\\\\".*Renamed.*id=\\\\\"catalog1\\\\\".*One", Events(run, "insertAdjacentHtml", "cataloglist").Last());
			Assert.Equal(new[] { "Renamed", "One" }, RegistryTitles(run));
		}

		[Fact]
		public void RegistryFile_AnEmptiedListStaysEmptyAfterARestart_AnUnreadableOneGivesTheBuiltInList()
		{
			var run = new HostRun();
			WriteRegistry(run, ("Only", "http://127.0.0.1:9/1.xml"));
			// Deleting the only source saves an empty list.
			run.Run(OpenRegistry, "OpdsRegistryViewController.InitializeView", "OpdsRegistryViewController.ClickOnSource \"catalog0\"", "OpdsRegistryViewController.DeleteOpdsSource", "press 1", "wait 300");
			Assert.Empty(RegistryTitles(run));
			run.Run(OpenRegistry, "OpdsRegistryViewController.InitializeView");
			// On the next start the list stays empty instead of falling back to the built-in
			// catalogs.
			Assert.Contains("event insertAdjacentHtml ElementId=\"cataloglist\" WhereToInsert=\"innerHtml\" Html=\"\"", run.Output);

			var broken = new HostRun();
			Directory.CreateDirectory(broken.Library);
			// Truncated JSON cannot be read, so the built-in list of 18 appears instead.
			File.WriteAllText(Path.Combine(broken.Library, "OpdsRegistry.json"), "{\"opdsSources\":[{\"title\":\"x\"");
			broken.Run(OpenRegistry, NewWindow, "OpdsViewPresenter.InitializeView $win $reg $lib $cache $tree");
			Assert.Equal(18, EntryLists(broken).Single().Length);
		}

		[Fact]
		public void Catalog_OpensAndNavigates_RelativeLinksResolve_NextBecomesAnEntry_AMissingFeedGivesTheErrorFeed()
		{
			using var catalog = new Catalog();
			var run = new HostRun();
			// ClickOnEntry only prints a navigate event, so the script loads the next feed itself
			// and opens it in a new view.
			run.Run(OpenRegistry, NewWindow, "$feed = OpdsFeed2.LoadFeedAsync $lib \"" + catalog.Url + "root.xml\"", "OpdsViewPresenter.InitializeView $win $feed $lib $cache $tree",
				"OpdsViewPresenter.ClickOnEntry $feed \"opdsentry0\"",
				"$acq = OpdsFeed2.LoadFeedAsync $lib \"" + catalog.Url + "acq.xml\"", "OpdsViewPresenter.InitializeView $win $acq $lib $cache $tree", "OpdsViewPresenter.ClickOnEntry $acq \"opdsentry4\"",
				"OpdsViewPresenter.ClickOnEntry $feed \"opdsentry1\"", "$gone = OpdsFeed2.LoadFeedAsync $lib \"" + catalog.Url + "missing.xml\"", "OpdsViewPresenter.InitializeView $win $gone $lib $cache $tree");
			// Each InitializeView sets the page title; the missing feed is shown as an error feed
			// whose title is "Catalog not available".
			Assert.Equal(new[] { "Test Catalog", "Free books", "Catalog not available" }, Events(run, "insertAdjacentHtml", "pagetitle").Select(line => line.Split("Html=\"")[1].TrimEnd('"')));
			List<string[]> lists = EntryLists(run);
			Assert.Equal(new[] { "Free books", "Gone" }, lists[0]);
			// The feed's "next" link appears as a last entry, "More", which is opdsentry4.
			Assert.Equal(new[] { "Alice", "Broken", "Priced", "Slow", "More" }, lists[1]);
			Assert.Contains("Books that cost &quot;nothing&quot; &amp; more", Events(run, "insertAdjacentHtml", "feedentrylist")[0]);
			Assert.Contains("URL: " + catalog.Url + "missing.xml", Events(run, "insertAdjacentHtml", "feedentrylist")[2]);
			// Relative hrefs are resolved against the feed's URL, and the escaped "&amp;" in the
			// next link becomes "&".
			Assert.Equal(new[] { "acq.xml", "acq2.xml?a=1&b=2", "missing.xml" }.Select(page => "event navigate Location=\"/views/opdsView/opdsView.html\" State=\"{ \\\"feedUrl\\\": \\\"" + catalog.Url + page + "\\\" }\" UserActivated=true"),
				run.Output.Split('\n').Where(line => line.StartsWith("event navigate")));
		}

		[Fact]
		public void EntryDetails_ShowTitleAuthorContentCover_AButtonPerKnownFormat_AndAPaidEntrySaysSo()
		{
			using var catalog = new Catalog();
			var run = new HostRun();
			// Opens Alice, then Priced, then Priced again; the second click on the same entry
			// closes its details.
			run.Run(OpenRegistry, NewWindow, "$acq = OpdsFeed2.LoadFeedAsync $lib \"" + catalog.Url + "acq.xml\"", "OpdsViewPresenter.InitializeView $win $acq $lib $cache $tree",
				"OpdsViewPresenter.ClickOnEntry $acq \"opdsentry0\"", "OpdsViewPresenter.ClickOnEntry $acq \"opdsentry2\"", "OpdsViewPresenter.ClickOnEntry $acq \"opdsentry2\"");
			List<string> details = Events(run, "insertAdjacentHtml", "feedentrydetail");
			Assert.Equal(3, details.Count);
			Assert.Contains("<h2 class=\\\"feedentrydetail-title win-type-ellipsis\\\">Alice</h2><h4 class=\\\"feedentrydetail-subtitle\\\">Lewis Carroll</h4>", details[0]);
			// The detail view uses the full image link, while the list uses the thumbnail.
			Assert.Contains("src=\\\"" + catalog.Url + "covers/alice.png\\\"", details[0]);
			Assert.Contains("<div class=\\\"feedentrydetail-content\\\"><p>Classic</p></div>", details[0]);
			// Buttons appear only for the EPUB (link 0) and the FB2 zip (link 2); the RTF zip at
			// link 1 gets none. Each button carries its entry and link index.
			Assert.Equal(new[] { "loadepub\\\" class=\\\"load epub\\\" entryIndex=\\\"0\\\" linkIndex=\\\"0", "loadfb2\\\" class=\\\"load fb2\\\" entryIndex=\\\"0\\\" linkIndex=\\\"2" },
				System.Text.RegularExpressions.Regex.Matches(details[0], "id=\\\\\"(load[^>]*)\\\\\">").Select(m => m.Groups[1].Value));
			Assert.Contains("<button class=\\\"load none\\\" disabled=\\\"disabled\\\">Not free</button>", details[1]);
			// The repeated click empties the details.
			Assert.EndsWith("Html=\"\"", details[2]);
			Assert.Contains("src=\\\"" + catalog.Url + "covers/small.png\\\" alt=\\\"Alice\\\"", Events(run, "insertAdjacentHtml", "feedentrylist")[0]);
		}

		[Fact]
		public void Download_AddsTheBookWithItsLinkAsSource_AnFb2TakesTheEntrysCover_AndALinkThatAnswersHtmlOffersTheBrowser()
		{
			using var catalog = new Catalog();
			var run = new HostRun();
			// Loads the EPUB and the FB2 zip of Alice, waiting after each, then tries Broken's
			// EPUB link, which answers HTML, and accepts the dialog that offers the browser.
			run.Run(OpenRegistry, NewWindow, "$acq = OpdsFeed2.LoadFeedAsync $lib \"" + catalog.Url + "acq.xml\"", "OpdsViewPresenter.InitializeView $win $acq $lib $cache $tree",
				"OpdsViewPresenter.ClickOnEntry $acq \"opdsentry0\"", "OpdsViewPresenter.ClickOnDetail $acq \"loadepub\" \"0\" \"0\"", "wait 3000",
				"OpdsViewPresenter.ClickOnDetail $acq \"loadfb2\" \"0\" \"2\"", "wait 3000", "OpdsViewPresenter.ClickOnEntry $acq \"opdsentry1\"", "OpdsViewPresenter.ClickOnDetail $acq \"loadepub\" \"1\" \"0\"", "wait 1000", "press 1", "$tree.GetDataItemsCount");
			string key = Convert.ToHexString(MD5.HashData(catalog.Epub)).ToLowerInvariant();
			// Three cards: the starting book, the EPUB and the FB2. The HTML answer added nothing.
			Assert.Equal("3", run.Results[^2]);
			// The link the book came from is stored both in the card, as "U", and in the manifest,
			// as sourceUrl.
			Assert.Contains("\"U\":\"" + catalog.Url + "books/alice.epub\"", File.ReadAllText(Path.Combine(run.Library, key, "BookMetadata.json")));
			Assert.Contains("\"sourceUrl\":\"" + catalog.Url + "books/alice.epub\"", File.ReadAllText(Path.Combine(run.Library, key, "BookManifest.json")));
			// Each update of the entry's details shows the state of each of its formats.
			Assert.Equal(new[] { "Loading…", "Read", "Read", "Read", "Loading…", "Failed" }, Events(run, "insertAdjacentHtml", "stateepub").Select(line => line.Split("Html=\"")[1].TrimEnd('"')));
			Assert.Equal(new[] { "Loading…", "Read" }, Events(run, "insertAdjacentHtml", "statefb2").Select(line => line.Split("Html=\"")[1].TrimEnd('"')));
			string fb2 = Path.Combine(run.Library, Convert.ToHexString(MD5.HashData(catalog.Fb2Zip)).ToLowerInvariant());
			// The FB2 has no cover of its own, so the cover is fetched from the entry's image link
			// and saved beside the book.
			Assert.Contains("\"coverPageImage\":\"ms-appdata:///local/library/B000000000000000000/ExternalCover.png\"", File.ReadAllText(Path.Combine(fb2, "BookManifest.json")));
			Assert.Equal(Png, File.ReadAllBytes(Path.Combine(fb2, "ExternalCover.png")));
			string page = catalog.Url + "books/page.html";
			Assert.Contains("event showDialog MessageResourceId=\"library_responseIsHtml\" MessageArgument=\"" + page + "\" AddCancel=false ButtonResourceId1=\"btn_yes\" ObjectName1=\"OpdsView\" MethodName1=\"loadBook_ResponseIsHtml_Yes\" Parameter1=\"" + page + "\"", run.Output);
			Assert.Contains("\nlaunch " + page + "\n", run.Output);
			// Three book folders: the starting book and the two downloads.
			Assert.Equal(3, Directory.GetDirectories(run.Library).Length);
		}

		[Fact]
		public void Download_CancelledWhileLoading_StopsTheRequest_AndAddsNoBook()
		{
			using var catalog = new Catalog();
			var run = new HostRun();
			// Starts the Slow download (entry 3), then clicks its state element after 800 ms,
			// while bytes are still trickling in, which cancels the load.
			run.Run(OpenRegistry, NewWindow, "$acq = OpdsFeed2.LoadFeedAsync $lib \"" + catalog.Url + "acq.xml\"", "OpdsViewPresenter.InitializeView $win $acq $lib $cache $tree",
				"OpdsViewPresenter.ClickOnEntry $acq \"opdsentry3\"", "OpdsViewPresenter.ClickOnDetail $acq \"loadepub\" \"3\" \"0\"", "wait 800",
				"OpdsViewPresenter.ClickOnDetail $acq \"stateepub\" \"3\" \"0\"", "wait 1000", "$tree.GetDataItemsCount");
			Assert.Contains("event showOkMessage MessageResourceId=\"library_loadCancelled\" MessageArg1=\"" + catalog.Url + "slow/alice.epub\"", run.Output);
			// Only the starting book remains.
			Assert.Equal("1", run.Results[^2]);
			// Gives the server's handler time to notice the dropped connection and log it.
			Thread.Sleep(300);
			Assert.Contains("aborted /slow/alice.epub", catalog.Log);
		}

		[Fact]
		public void Link_IsCopiedToTheClipboard_AndOpenedInTheBrowser()
		{
			using var catalog = new Catalog();
			var run = new HostRun();
			string book = catalog.Url + "books/alice.epub";
			// Copies the EPUB link, then asks to open a valid link and a string that is not a URL.
			run.Run(OpenRegistry, NewWindow, "$acq = OpdsFeed2.LoadFeedAsync $lib \"" + catalog.Url + "acq.xml\"", "OpdsViewPresenter.InitializeView $win $acq $lib $cache $tree",
				"OpdsViewPresenter.ClickOnEntry $acq \"opdsentry0\"", "OpdsViewPresenter.ClickOnDetail $acq \"copywidgetepub\" \"0\" \"0\"",
				"OpdsView.loadBook_ResponseIsHtml_Yes \"" + book + "\"", "OpdsView.loadBook_ResponseIsHtml_Yes \"not a link\"");
			Assert.Contains("\nclipboard text " + book + "\n", run.Output);
			Assert.Contains("event showOkMessage MessageResourceId=\"catalogview_relatedLink\" MessageArg1=\"" + book + "\"", run.Output);
			// Only the valid link is launched.
			Assert.Single(run.Output.Split('\n'), line => line.StartsWith("launch "));
			Assert.Contains("\nlaunch " + book + "\n", run.Output);
			// Copying and launching request nothing from the server; only the feed was fetched.
			Assert.Equal(new[] { "GET /acq.xml" }, catalog.Log);
		}

		[Fact]
		public void EntryText_PlainTextIsEscaped_HtmlIsTaken_XhtmlIsTheDivsInnerMarkup_AndAuthorsAreJoined()
		{
			const string atom = "http://www.w3.org/2005/Atom";
			// Parsed from a string, with no host and no network.
			var feed = new OpdsFeed2("http://127.0.0.1:9/f.xml", XDocument.Parse("<feed xmlns=\"" + atom + "\"><entry><title>T</title>"
				+ "<author><name>Ann</name></author><author><name> Bob </name></author><content>Say \"hi\" &amp; &lt;go&gt;</content>"
				+ "<summary type=\"xhtml\"><div xmlns=\"http://www.w3.org/1999/xhtml\">A <b>bold</b> word</div></summary></entry>"
				+ "<entry><content type=\"html\">&lt;i&gt;x&lt;/i&gt;</content><link href=\"http://127.0.0.1:9/next.xml\" type=\"application/atom+xml\"/></entry></feed>"));
			OpdsEntry first = feed.Entries[0], second = feed.Entries[1];
			// Content with no type is plain text and gets HTML-escaped.
			Assert.Equal("Say &quot;hi&quot; &amp; &lt;go&gt;", first.ContentHtml);
			// The xhtml summary is the div's inner markup; the child element carries its namespace
			// declaration.
			Assert.Equal("A <b xmlns=\"http://www.w3.org/1999/xhtml\">bold</b> word", first.Summary);
			// Author names are trimmed and joined with ", ".
			Assert.Equal("Ann, Bob", first.AuthorName);
			Assert.Null(first.GetMainNavigationLink());
			Assert.Equal("<i>x</i>", second.ContentHtml);
			// A missing title or summary reads as an empty string, not null.
			Assert.Equal(("", ""), (second.Title, second.Summary));
			// A link with the Atom feed type counts as the navigation link; the first entry has
			// none, so it gives null.
			Assert.Equal("http://127.0.0.1:9/next.xml", second.GetMainNavigationLink().Href);
			Assert.False(feed.HasAcquisitionItems);
			// The feed has no acquisition links and no title, so it reads as "Untitled".
			Assert.Equal("Untitled", feed.Title);
		}

		[Fact]
		public void CatalogUrl_GetsAScheme_AndAKnownHostBecomesItsBuiltInCatalog()
		{
			Assert.Equal("http://127.0.0.1:8080/opds/root.xml", OpdsRegistry.ValidateOpdsHref(" 127.0.0.1:8080/opds/root.xml "));
			// A known host, whatever its scheme and path, is replaced with its built-in catalog's
			// address.
			Assert.Equal("http://www.gutenberg.org/ebooks/?format=opds", OpdsRegistry.ValidateOpdsHref("https://m.gutenberg.org/anything"));
			Assert.Equal("http://plough.co/opds", OpdsRegistry.ValidateOpdsHref("plough.co/opds"));
		}
	}
}
