// CloudDriveServer: a small working replacement for the cloud drive's REST API (the Microsoft Graph subset that
// OneDriveLibrary, BookCardOnOneDrive and the Request* classes call), for local runs and tests. It listens on
// 127.0.0.1 and keeps the drive as real files and folders under a data folder; sizes and times come from the file
// system. It was written from the callers in src/, and serves only what they call:
//   GET    {p}me/drive                                          drive with quota {total, used, remaining, deleted, state}
//   GET    {p}me/drive/root | items/{id} [:/{path}]             item JSON, 404 itemNotFound
//   GET    {p}me/drive/root | items/{id} [:/{path}:] /children  {"value":[items], "@odata.nextLink": absolute}  ($top, $skiptoken)
//   POST   {p}me/drive/root | items/{id} /children              create folder {"name","folder":{},"@microsoft.graph.conflictBehavior"}
//   PATCH  {p}me/drive/items/{id}                               {"name"} renames (id kept), {"description"}; both touch the item
//   DELETE {p}me/drive/items/{id}                               204
//   GET    {p}me/drive/items/{id}/content                       the bytes (200, no redirect)
//   PUT    {p}me/drive/items/{id}:/{name}:/content              simple upload, 201 created / 200 replaced, item JSON
//   POST   {p}me/drive/items/{id}:/{name}:/createUploadSession  {"uploadUrl"}; then PUT {uploadUrl} with Content-Range
//                                                               (no auth): 202 {"nextExpectedRanges"}, last chunk 201/200 item
// {p} is the base URL, http://127.0.0.1:PORT/v1.0/ (the /v1.0 part is optional), to be given as SCRIPTORIUM_GRAPH_URL.
// Every call but the upload URL needs "Authorization: Bearer <token>": any non-empty token is taken except RefusedToken.
// A folder's lastModifiedDateTime moves only when it is created or PATCHed, not when its children change: sync
// compares it with the card's time. Ids are kept in memory (stable across rename); a path first seen gets an id
// derived from it, so unrenamed items keep their ids across restarts of the server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Scriptorium.CloudServer
{
	public sealed class CloudDriveServer : IDisposable
	{
		/// <summary>
		/// Every driveId and drive id is this one fixed value, where the service reports the id of
		/// the signed-in user's own drive.
		/// </summary>
		const string DriveId = "5c1d0e0a10ca1000";

		sealed class Reply
		{
			internal int Status;
			internal byte[] Body;
			internal string ContentType = "application/json; charset=utf-8";
		}

		sealed class UploadSession
		{
			internal string ParentId, Name, Behavior;
			internal MemoryStream Data = new MemoryStream();
		}

		readonly object gate = new object();
		readonly Dictionary<string, string> pathById = new Dictionary<string, string>();
		readonly Dictionary<string, string> idByPath = new Dictionary<string, string>();
		/// <summary>
		/// Descriptions live only in this in-memory dictionary, so they are lost when the server
		/// restarts, whereas the service stores them with the item.
		/// </summary>
		readonly Dictionary<string, string> descriptionById = new Dictionary<string, string>();
		readonly Dictionary<string, UploadSession> sessions = new Dictionary<string, UploadSession>();
		readonly ConcurrentQueue<string> requestLog = new ConcurrentQueue<string>();
		HttpListener listener;

		/// <summary>The REST prefix to put in SCRIPTORIUM_GRAPH_URL, e.g. http://127.0.0.1:5081/v1.0/ (ends in '/').</summary>
		public string BaseUrl { get; private set; }
		public int Port { get; private set; }
		/// <summary>The full path of the folder that is the drive's root.</summary>
		public string DataFolder { get; private set; }
		/// <summary>quota.total in bytes; an upload beyond it gets 507 quotaLimitReached.</summary>
		public long QuotaTotal { get; set; } = 5L * 1024 * 1024 * 1024;
		/// <summary>A token (or whole Authorization value) answered with 401, like a missing one; null: none.</summary>
		public string RefusedToken { get; set; }
		/// <summary>Milliseconds each reply waits before it goes (a slow drive).</summary>
		public int ReplyDelay { get; set; }
		/// <summary>Print each request line to the console.</summary>
		public bool Echo { get; set; }

		/// <summary>"METHOD /raw/url STATUS" for each request served, oldest first.</summary>
		public string[] GetRequestLog() => requestLog.ToArray();
		public void ClearRequestLog() { while (requestLog.TryDequeue(out _)) { } }

		/// <summary>Serves the drive kept in folder (created if missing) on 127.0.0.1:port (0: a free port); returns BaseUrl.</summary>
		public string Start(string folder, int port = 0)
		{
			DataFolder = Path.GetFullPath(folder);
			Directory.CreateDirectory(DataFolder);
			pathById["root"] = "";
			idByPath[""] = "root";
			for (int attempt = 0; ; attempt++)
			{
				int p = port != 0 ? port : FreePort();
				HttpListener l = new HttpListener();
				l.Prefixes.Add("http://127.0.0.1:" + p + "/");
				l.Prefixes.Add("http://localhost:" + p + "/");
				try { l.Start(); }
				catch (HttpListenerException) when (port == 0 && attempt < 10) { l.Close(); continue; }
				listener = l;
				Port = p;
				break;
			}
			BaseUrl = "http://127.0.0.1:" + Port + "/v1.0/";
			Task.Run(AcceptLoopAsync);
			return BaseUrl;
		}

		public void Stop()
		{
			HttpListener l = listener;
			listener = null;
			if (l != null)
			{
				try { l.Stop(); l.Close(); } catch (Exception) { }
			}
		}

		public void Dispose() => Stop();

		static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		async Task AcceptLoopAsync()
		{
			HttpListener l = listener;
			while (l != null && l.IsListening)
			{
				HttpListenerContext context;
				try { context = await l.GetContextAsync(); }
				catch (Exception) { break; }
				_ = Task.Run(() => ServeAsync(context));
			}
		}

		async Task ServeAsync(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			Reply reply;
			try
			{
				MemoryStream input = new MemoryStream();
				await request.InputStream.CopyToAsync(input);
				lock (gate)
				{
					reply = Handle(request.HttpMethod, request.RawUrl, request.Headers["Host"] ?? ("127.0.0.1:" + Port),
						request.Headers["Authorization"], request.Headers["Content-Range"], input.ToArray());
				}
			}
			catch (Exception ex)
			{
				reply = Error(500, "generalException", ex.GetType().Name + ": " + ex.Message);
			}
			await Task.Delay(ReplyDelay);
			string line = request.HttpMethod + " " + request.RawUrl + " " + reply.Status;
			requestLog.Enqueue(line);
			if (Echo)
				Console.WriteLine(line);
			try
			{
				HttpListenerResponse response = context.Response;
				response.StatusCode = reply.Status;
				if (reply.Status == 401)
					response.AddHeader("WWW-Authenticate", "Bearer");
				if (reply.Body != null)
				{
					response.ContentType = reply.ContentType;
					response.ContentLength64 = reply.Body.Length;
					await response.OutputStream.WriteAsync(reply.Body, 0, reply.Body.Length);
				}
				response.Close();
			}
			catch (Exception) { }
		}

		// The request, taken apart: [/v1.0]/me/drive[/root | /items/{id}][:/{path}[:]][/children | /content | /createUploadSession]
		Reply Handle(string method, string rawUrl, string host, string authorization, string contentRange, byte[] body)
		{
			string path = rawUrl, query = "";
			int q = path.IndexOf('?');
			if (q >= 0) { query = path.Substring(q + 1); path = path.Substring(0, q); }
			if (path.StartsWith("/upload/"))
				return HandleUpload(method, path.Substring(8), contentRange, body, host);
			string version = "";
			if (path.StartsWith("/v1.0/")) { version = "/v1.0"; path = path.Substring(5); }
			if (path != "/me/drive" && !path.StartsWith("/me/drive/"))
				return Error(400, "invalidRequest", "Not a drive path: " + path);
			string token = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7).Trim() : "";
			if (token == "" || (RefusedToken != null && (token == RefusedToken || authorization == RefusedToken)))
				return Error(401, "InvalidAuthenticationToken", "Access token is empty or refused.");

			string rest = path.Substring("/me/drive".Length), rel;
			if (rest == "")
				return method == "GET" ? Json(200, Drive()) : Error(405, "invalidRequest", "Method not allowed.");
			if (rest == "/root" || rest.StartsWith("/root:") || rest.StartsWith("/root/"))
			{
				rel = "";
				rest = rest.Substring(5);
			}
			else if (rest.StartsWith("/items/"))
			{
				rest = rest.Substring(7);
				int end = rest.IndexOfAny(new[] { ':', '/' });
				rel = RelOfId(Uri.UnescapeDataString(end < 0 ? rest : rest.Substring(0, end)));
				rest = end < 0 ? "" : rest.Substring(end);
				if (rel == null)
					return NotFound();
			}
			else
				return Error(400, "invalidRequest", "Unknown drive path: " + path);

			if (rest.StartsWith(":"))
			{
				rest = rest.Substring(1);
				int end = rest.IndexOf(':');
				string sub = end < 0 ? rest : rest.Substring(0, end);
				rest = end < 0 ? "" : rest.Substring(end + 1);
				foreach (string segment in sub.Split('/', StringSplitOptions.RemoveEmptyEntries))
				{
					string name = Uri.UnescapeDataString(segment);
					if (!ValidName(name))
						return Error(400, "invalidRequest", "Invalid name: " + name);
					rel = Combine(rel, name);
				}
			}

			string full = Full(rel);
			bool isFolder = Directory.Exists(full), isFile = !isFolder && File.Exists(full);
			switch (rest + " " + method)
			{
				case " GET":
					return isFolder || isFile ? Json(200, Item(rel)) : NotFound();
				case " PATCH":
					return isFolder || isFile ? Patch(rel, ParseBody(body)) : NotFound();
				case " DELETE":
					if (rel == "")
						return Error(403, "accessDenied", "The root can't be deleted.");
					if (!isFolder && !isFile)
						return NotFound();
					// Deletes the item from disk at once, and the quota's deleted count is fixed
					// at 0, because nothing goes to a recycle bin. In OneDrive, a deleted item is
					// kept in the recycle bin instead.
					Remove(rel);
					return new Reply { Status = 204 };
				case "/children GET":
					return isFolder ? List(rel, query, host, version) : NotFound();
				case "/children POST":
					return isFolder ? CreateFolder(rel, ParseBody(body)) : NotFound();
				case "/content GET":
					return isFile ? new Reply { Status = 200, Body = File.ReadAllBytes(full), ContentType = Mime(full) } : NotFound();
				case "/content PUT":
					// The simple upload always replaces an existing file, because a
					// @microsoft.graph.conflictBehavior query parameter is not read here. Graph
					// honours that parameter on this call.
					return rel == "" ? Error(400, "invalidRequest", "No file name.") : WriteFile(ParentRel(rel), NameOf(rel), body, "replace");
				case "/createUploadSession POST":
					return rel == "" ? Error(400, "invalidRequest", "No file name.") : CreateSession(rel, ParseBody(body), host);
			}
			return Error(400, "invalidRequest", "Not served: " + method + " " + path);
		}

		JsonObject Drive()
		{
			long used = FolderSize(DataFolder);
			long remaining = Math.Max(0, QuotaTotal - used);
			string state = used >= QuotaTotal ? "exceeded" : used > QuotaTotal * 99 / 100 ? "critical" : used > QuotaTotal * 9 / 10 ? "nearing" : "normal";
			return new JsonObject
			{
				["id"] = DriveId,
				["driveType"] = "personal",
				["owner"] = new JsonObject { ["user"] = new JsonObject { ["id"] = "local", ["displayName"] = "Local user" } },
				["quota"] = new JsonObject { ["deleted"] = 0, ["remaining"] = remaining, ["state"] = state, ["total"] = QuotaTotal, ["used"] = used },
			};
		}

		JsonObject Item(string rel)
		{
			string full = Full(rel);
			bool isFolder = Directory.Exists(full);
			FileSystemInfo info = isFolder ? new DirectoryInfo(full) : new FileInfo(full);
			string id = IdOf(rel), created = Time(info.CreationTimeUtc), modified = Time(info.LastWriteTimeUtc);
			// The item has no eTag, cTag, webUrl or @microsoft.graph.downloadUrl, which Graph
			// items carry.
			JsonObject item = new JsonObject
			{
				["id"] = id,
				["name"] = rel == "" ? "root" : NameOf(rel),
				["size"] = isFolder ? FolderSize(full) : ((FileInfo)info).Length,
				["createdDateTime"] = created,
				["lastModifiedDateTime"] = modified,
			};
			if (descriptionById.TryGetValue(id, out string description))
				item["description"] = description;
			JsonObject parent = new JsonObject { ["driveId"] = DriveId, ["driveType"] = "personal" };
			if (rel != "")
			{
				string parentRel = ParentRel(rel);
				parent["id"] = IdOf(parentRel);
				parent["path"] = "/drive/root:" + (parentRel == "" ? "" : "/" + parentRel);
			}
			item["parentReference"] = parent;
			item["fileSystemInfo"] = new JsonObject { ["createdDateTime"] = created, ["lastModifiedDateTime"] = modified };
			if (isFolder)
				item["folder"] = new JsonObject { ["childCount"] = Directory.EnumerateFileSystemEntries(full).Count() };
			else
				item["file"] = new JsonObject { ["mimeType"] = Mime(full) };
			return item;
		}

		Reply List(string rel, string query, string host, string version)
		{
			int top = 200, skip = 0;
			foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				string[] kv = pair.Split('=', 2);
				string key = Uri.UnescapeDataString(kv[0]), number = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
				if (key == "$top" && int.TryParse(number, out int t) && t > 0) top = t;
				if (key == "$skiptoken" && int.TryParse(number, out int s) && s > 0) skip = s;
			}
			string[] names = Directory.EnumerateFileSystemEntries(Full(rel)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
			JsonArray value = new JsonArray();
			foreach (string name in names.Skip(skip).Take(top))
				value.Add(Item(Combine(rel, name)));
			JsonObject page = new JsonObject { ["value"] = value };
			if (skip + top < names.Length)
				page["@odata.nextLink"] = "http://" + host + version + "/me/drive/items/" + IdOf(rel) + "/children?$top=" + top + "&$skiptoken=" + (skip + top);
			return Json(200, page);
		}

		Reply CreateFolder(string parentRel, JsonObject body)
		{
			string name = Str(body, "name");
			if (!ValidName(name) || !body.ContainsKey("folder"))
				return Error(400, "invalidRequest", "A folder needs a valid name and a folder facet.");
			string rel = Combine(parentRel, name);
			if (Exists(rel))
			{
				switch (Str(body, "@microsoft.graph.conflictBehavior") ?? "fail")
				{
					case "rename": rel = Combine(parentRel, FreeName(parentRel, name)); break;
					case "replace": Remove(rel); break;
					default: return Error(409, "nameAlreadyExists", "An item named " + name + " already exists.");
				}
			}
			KeepParentTime(rel, () => Directory.CreateDirectory(Full(rel)));
			return Json(201, Item(rel));
		}

		/// <summary>
		/// Only name and description are read from the body. A parentReference is ignored, so this
		/// PATCH never moves an item to another folder, unlike Graph, where it does.
		/// </summary>
		Reply Patch(string rel, JsonObject body)
		{
			string name = Str(body, "name");
			if (name != null && rel != "" && name != NameOf(rel))
			{
				if (!ValidName(name))
					return Error(400, "invalidRequest", "Invalid name: " + name);
				string parentRel = ParentRel(rel), target = Combine(parentRel, name);
				if (Exists(target))
				{
					switch (Str(body, "@microsoft.graph.conflictBehavior") ?? "fail")
					{
						case "rename": target = Combine(parentRel, FreeName(parentRel, name)); break;
						case "replace": Remove(target); break;
						default: return Error(409, "nameAlreadyExists", "An item named " + name + " already exists.");
					}
				}
				string from = Full(rel), to = Full(target);
				KeepParentTime(rel, () => { if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to); });
				ForgetIds(rel, target);
				rel = target;
			}
			if (body.ContainsKey("description"))
				descriptionById[IdOf(rel)] = Str(body, "description");
			// The change is the item's new modification time: BookCardOnOneDrive.TouchBookFolderAsync relies on it.
			if (Directory.Exists(Full(rel)))
				Directory.SetLastWriteTimeUtc(Full(rel), DateTime.UtcNow);
			else
				File.SetLastWriteTimeUtc(Full(rel), DateTime.UtcNow);
			return Json(200, Item(rel));
		}

		Reply WriteFile(string parentRel, string name, byte[] data, string behavior)
		{
			if (!Directory.Exists(Full(parentRel)))
				return NotFound();
			string rel = Combine(parentRel, name);
			bool exists = Exists(rel);
			if (exists && behavior == "rename")
			{
				rel = Combine(parentRel, FreeName(parentRel, name));
				exists = false;
			}
			else if (exists && (behavior == "fail" || Directory.Exists(Full(rel))))
				return Error(409, "nameAlreadyExists", "An item named " + name + " already exists.");
			long used = FolderSize(DataFolder) - (exists ? new FileInfo(Full(rel)).Length : 0);
			if (used + data.Length > QuotaTotal)
				return Error(507, "quotaLimitReached", "Insufficient space available.");
			KeepParentTime(rel, () => File.WriteAllBytes(Full(rel), data));
			return Json(exists ? 200 : 201, Item(rel));
		}

		Reply CreateSession(string rel, JsonObject body, string host)
		{
			string parentRel = ParentRel(rel), name = NameOf(rel);
			if (!Directory.Exists(Full(parentRel)))
				return NotFound();
			JsonObject item = body["item"] as JsonObject;
			string behavior = Str(body, "@microsoft.graph.conflictBehavior") ?? Str(item, "@microsoft.graph.conflictBehavior") ?? "replace";
			if (behavior == "fail" && Exists(rel))
				return Error(409, "nameAlreadyExists", "An item named " + name + " already exists.");
			string session = Guid.NewGuid().ToString("N");
			// The session is held until its last chunk arrives or a DELETE removes it. The
			// expirationDateTime it reports is never enforced, unlike Graph, whose sessions lapse.
			sessions[session] = new UploadSession { ParentId = IdOf(parentRel), Name = name, Behavior = behavior };
			return Json(200, new JsonObject
			{
				["uploadUrl"] = "http://" + host + "/upload/" + session,
				["expirationDateTime"] = Time(DateTime.UtcNow.AddDays(1)),
				["nextExpectedRanges"] = new JsonArray("0-"),
			});
		}

		// PUT {uploadUrl} with "Content-Range: bytes FIRST-LAST/TOTAL"; the chunks must come in order.
		Reply HandleUpload(string method, string session, string contentRange, byte[] body, string host)
		{
			if (!sessions.TryGetValue(session, out UploadSession upload))
				return Error(404, "itemNotFound", "The upload session does not exist or has expired.");
			if (method == "DELETE")
			{
				sessions.Remove(session);
				return new Reply { Status = 204 };
			}
			if (method != "PUT")
				return Json(200, new JsonObject { ["nextExpectedRanges"] = new JsonArray(upload.Data.Length + "-") });
			long first = -1, last = -1, total = -1;
			string[] range = (contentRange ?? "").Replace("bytes", "").Trim().Split('-', '/');
			// Chunks of any size are accepted as long as each follows on from the bytes already
			// received. Graph requires chunks in multiples of 320 KiB, except the last one.
			if (range.Length != 3 || !long.TryParse(range[0], out first) || !long.TryParse(range[1], out last) || !long.TryParse(range[2], out total)
				|| first != upload.Data.Length || last - first + 1 != body.Length || last >= total)
				return Error(416, "invalidRange", "Content-Range '" + contentRange + "' does not follow the " + upload.Data.Length + " bytes received.");
			upload.Data.Write(body, 0, body.Length);
			if (upload.Data.Length < total)
				return Json(202, new JsonObject
				{
					["expirationDateTime"] = Time(DateTime.UtcNow.AddDays(1)),
					["nextExpectedRanges"] = new JsonArray(upload.Data.Length + "-"),
				});
			sessions.Remove(session);
			string parentRel = RelOfId(upload.ParentId);
			return parentRel == null ? NotFound() : WriteFile(parentRel, upload.Name, upload.Data.ToArray(), upload.Behavior);
		}

		// Ids: kept in memory and moved with the item on rename; a path first seen gets one derived from it.

		string IdOf(string rel)
		{
			if (idByPath.TryGetValue(rel, out string id))
				return id;
			id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rel)), 0, 8) + "!" + (rel.Length + 100);
			if (pathById.ContainsKey(id))
				id = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant() + "!1";
			pathById[id] = rel;
			idByPath[rel] = id;
			return id;
		}

		string RelOfId(string id)
		{
			if (!pathById.ContainsKey(id))
				foreach (string full in Directory.EnumerateFileSystemEntries(DataFolder, "*", SearchOption.AllDirectories))
					IdOf(Path.GetRelativePath(DataFolder, full).Replace(Path.DirectorySeparatorChar, '/'));
			if (!pathById.TryGetValue(id, out string rel))
				return null;
			if (Exists(rel))
				return rel;
			ForgetIds(rel, null);
			return null;
		}

		// Drops the ids at rel and below, or moves them to newRel.
		void ForgetIds(string rel, string newRel)
		{
			foreach (KeyValuePair<string, string> entry in pathById.Where(e => e.Value == rel || e.Value.StartsWith(rel + "/")).ToList())
			{
				idByPath.Remove(entry.Value);
				pathById.Remove(entry.Key);
				if (newRel != null)
				{
					string moved = newRel + entry.Value.Substring(rel.Length);
					pathById[entry.Key] = moved;
					idByPath[moved] = entry.Key;
				}
				else
					descriptionById.Remove(entry.Key);
			}
		}

		// File system helpers. rel is a path below DataFolder with '/' separators, "" for the root.

		void Remove(string rel)
		{
			string full = Full(rel);
			KeepParentTime(rel, () => { if (Directory.Exists(full)) Directory.Delete(full, true); else File.Delete(full); });
			ForgetIds(rel, null);
		}

		// A change among a folder's children leaves the folder's own time as it was.
		void KeepParentTime(string rel, Action change)
		{
			string parent = Full(ParentRel(rel));
			DateTime time = Directory.GetLastWriteTimeUtc(parent);
			change();
			Directory.SetLastWriteTimeUtc(parent, time);
		}

		string FreeName(string parentRel, string name)
		{
			string stem = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
			for (int i = 1; ; i++)
			{
				string candidate = stem + " " + i + extension;
				if (!Exists(Combine(parentRel, candidate)))
					return candidate;
			}
		}

		bool Exists(string rel) => Directory.Exists(Full(rel)) || File.Exists(Full(rel));
		string Full(string rel) => rel == "" ? DataFolder : Path.Combine(DataFolder, rel.Replace('/', Path.DirectorySeparatorChar));
		static string Combine(string rel, string name) => rel == "" ? name : rel + "/" + name;
		static string ParentRel(string rel) => rel.Contains('/') ? rel.Substring(0, rel.LastIndexOf('/')) : "";
		static string NameOf(string rel) => rel.Substring(rel.LastIndexOf('/') + 1);
		static bool ValidName(string name) => !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOfAny(new[] { '/', '\\', '\0' }) < 0;
		static long FolderSize(string full) => Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
		static string Time(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

		static string Mime(string name)
		{
			switch (Path.GetExtension(name).ToLowerInvariant())
			{
				case ".json": return "application/json";
				case ".epub": return "application/epub+zip";
				case ".pdf": return "application/pdf";
				case ".txt": return "text/plain";
				case ".jpg": case ".jpeg": return "image/jpeg";
				case ".png": return "image/png";
				case ".mp3": return "audio/mpeg";
				default: return "application/octet-stream";
			}
		}

		// JSON helpers. A body that is missing or not an object reads as an empty object.

		static JsonObject ParseBody(byte[] body)
		{
			try { return JsonNode.Parse(Encoding.UTF8.GetString(body)) as JsonObject ?? new JsonObject(); }
			catch (Exception) { return new JsonObject(); }
		}

		static string Str(JsonObject o, string key)
		{
			if (o == null || !o.TryGetPropertyValue(key, out JsonNode node) || node == null)
				return null;
			return node is JsonValue value && value.TryGetValue(out string s) ? s : node.ToJsonString();
		}

		static readonly JsonSerializerOptions plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
		static Reply Json(int status, JsonNode node) => new Reply { Status = status, Body = Encoding.UTF8.GetBytes(node.ToJsonString(plain)) };
		static Reply NotFound() => Error(404, "itemNotFound", "The resource could not be found.");
		static Reply Error(int status, string code, string message) =>
			Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
	}
}
