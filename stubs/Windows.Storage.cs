// Stand-in for the Windows Runtime's Windows.Storage namespaces (application data, settings, files and folders,
// the future access list, the folder picker) and the .NET helpers that open a StorageFile as a Stream.
// Files and folders are System.IO paths under the root named by SCRIPTORIUM_DATA; names are matched as Windows
// does, exactly first and then ignoring case.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using IOPath = System.IO.Path;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Windows.Storage
{
	public enum CreationCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2, OpenIfExists = 3 }
	public enum NameCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2 }
	public enum StorageDeleteOption { Default = 0, PermanentDelete = 1 }
	public enum FileAccessMode { Read = 0, ReadWrite = 1 }

	// File system work is done at once; its result or exception is carried by a finished Task, as an awaited
	// WinRT operation would give it.
	internal static class StorageTask
	{
		internal static Task<T> Of<T> (Func<T> work)
		{
			try
			{
				return Task.FromResult(work());
			}
			catch (Exception e)
			{
				return Task.FromException<T>(e);
			}
		}

		internal static IAsyncOperation<T> Run<T> (Func<T> work)
		{
			return new TaskAsyncInfo<T>(Of(work));
		}

		internal static IAsyncAction Run (Action work)
		{
			return new TaskAsyncInfo<bool>(Of(() => { work(); return true; }));
		}
	}

	public sealed class ApplicationData
	{
		static readonly Lazy<ApplicationData> current = new Lazy<ApplicationData>(() => new ApplicationData());
		readonly Lazy<ApplicationDataContainer> localSettings;
		readonly Lazy<ApplicationDataContainer> roamingSettings;

		ApplicationData ()
		{
			string root = Environment.GetEnvironmentVariable("SCRIPTORIUM_DATA");
			if (string.IsNullOrEmpty(root))
				root = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Scriptorium");
			Root = IOPath.GetFullPath(root);
			localSettings = new Lazy<ApplicationDataContainer>(() => new ApplicationDataContainer(SettingsFile("local.json")));
			// Roaming settings here are only a second local file, so nothing is carried between
			// devices as WinRT roaming data is.
			roamingSettings = new Lazy<ApplicationDataContainer>(() => new ApplicationDataContainer(SettingsFile("roaming.json")));
		}

		public static ApplicationData Current { get { return current.Value; } }

		internal string Root { get; }

		public StorageFolder LocalFolder { get { return new StorageFolder(Directory.CreateDirectory(IOPath.Combine(Root, "LocalState")).FullName); } }
		public StorageFolder TemporaryFolder { get { return new StorageFolder(Directory.CreateDirectory(IOPath.Combine(Root, "TempState")).FullName); } }
		public ApplicationDataContainer LocalSettings { get { return localSettings.Value; } }
		public ApplicationDataContainer RoamingSettings { get { return roamingSettings.Value; } }

		/// <summary>
		/// This is raised only by SignalDataChanged. In WinRT it is also raised when roaming data
		/// is synchronized.
		/// </summary>
		public event TypedEventHandler<ApplicationData, object> DataChanged;

		// The handlers run at once, on the caller's thread.
		public void SignalDataChanged ()
		{
			DataChanged?.Invoke(this, null);
		}

		internal string SettingsFile (string name)
		{
			return IOPath.Combine(Root, "Settings", name);
		}
	}

	public sealed class ApplicationDataContainer
	{
		internal ApplicationDataContainer (string file)
		{
			Values = new ApplicationDataContainerSettings(file);
		}

		/// <summary>
		/// Only Values is offered here. WinRT containers also have a name, a locality and nested
		/// containers.
		/// </summary>
		public IPropertySet Values { get; }
	}

	// The values of a settings container, kept in a JSON file with each value's type beside it and written through on
	// every change. As in WinRT, reading a missing key gives null and storing null removes the key.
	public sealed class ApplicationDataContainerSettings : IPropertySet
	{
		readonly string file;
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		internal ApplicationDataContainerSettings (string file)
		{
			this.file = file;
			if (!File.Exists(file)) return;
			using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(file)))
			{
				foreach (JsonProperty property in document.RootElement.EnumerateObject())
					values[property.Name] = Parse(property.Value.GetProperty("type").GetString(), property.Value.GetProperty("value").GetString());
			}
		}

		static object Parse (string type, string text)
		{
			switch (type)
			{
				case "String": return text;
				case "Boolean": return bool.Parse(text);
				case "Int32": return int.Parse(text, CultureInfo.InvariantCulture);
				case "Int64": return long.Parse(text, CultureInfo.InvariantCulture);
				case "Double": return double.Parse(text, CultureInfo.InvariantCulture);
				case "DateTimeOffset": return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				default: throw new InvalidDataException("Unknown setting type " + type);
			}
		}

		static string Format (object value)
		{
			switch (value)
			{
				case string text: return text;
				case bool flag: return flag ? "True" : "False";
				case int number: return number.ToString(CultureInfo.InvariantCulture);
				case long number: return number.ToString(CultureInfo.InvariantCulture);
				case double number: return number.ToString("R", CultureInfo.InvariantCulture);
				case DateTimeOffset time: return time.ToString("O", CultureInfo.InvariantCulture);
				// Only these six types can be stored here. WinRT settings also take other numeric
				// types, Guid, TimeSpan, Point, Size, Rect and composite values, and all of these
				// throw here.
				default: throw new ArgumentException("A setting cannot hold a value of type " + value.GetType());
			}
		}

		void Save ()
		{
			Directory.CreateDirectory(IOPath.GetDirectoryName(file));
			using (MemoryStream json = new MemoryStream())
			{
				using (Utf8JsonWriter writer = new Utf8JsonWriter(json, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
				{
					writer.WriteStartObject();
					foreach (KeyValuePair<string, object> pair in values)
					{
						writer.WriteStartObject(pair.Key);
						writer.WriteString("type", pair.Value.GetType().Name);
						writer.WriteString("value", Format(pair.Value));
						writer.WriteEndObject();
					}
					writer.WriteEndObject();
				}
				string temporary = file + ".tmp";
				File.WriteAllBytes(temporary, json.ToArray());
				File.Move(temporary, file, true);
			}
		}

		public object this[string key]
		{
			get
			{
				lock (values) return values.TryGetValue(key, out object value) ? value : null;
			}
			set
			{
				if (value == null)
				{
					Remove(key);
					return;
				}
				Format(value);
				lock (values)
				{
					// No size is checked here. WinRT limits a setting's name to 255 characters and
					// its value to 8 KB.
					values[key] = value;
					Save();
				}
			}
		}

		public bool Remove (string key)
		{
			lock (values)
			{
				if (!values.Remove(key)) return false;
				Save();
				return true;
			}
		}

		public void Add (string key, object value)
		{
			lock (values)
			{
				if (values.ContainsKey(key)) throw new ArgumentException("An item with the same key has already been added: " + key);
			}
			this[key] = value;
		}

		public void Clear ()
		{
			lock (values)
			{
				values.Clear();
				Save();
			}
		}

		public bool ContainsKey (string key) { lock (values) return values.ContainsKey(key); }
		public bool TryGetValue (string key, out object value) { lock (values) return values.TryGetValue(key, out value); }
		public int Count { get { lock (values) return values.Count; } }
		public ICollection<string> Keys { get { lock (values) return values.Keys.ToList(); } }
		public ICollection<object> Values { get { lock (values) return values.Values.ToList(); } }
		public bool IsReadOnly { get { return false; } }
		public IEnumerator<KeyValuePair<string, object>> GetEnumerator () { lock (values) return values.ToList().GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator () { return GetEnumerator(); }
		void ICollection<KeyValuePair<string, object>>.Add (KeyValuePair<string, object> item) { Add(item.Key, item.Value); }
		bool ICollection<KeyValuePair<string, object>>.Contains (KeyValuePair<string, object> item) { lock (values) return ((ICollection<KeyValuePair<string, object>>)values).Contains(item); }
		void ICollection<KeyValuePair<string, object>>.CopyTo (KeyValuePair<string, object>[] array, int arrayIndex) { lock (values) ((ICollection<KeyValuePair<string, object>>)values).CopyTo(array, arrayIndex); }
		bool ICollection<KeyValuePair<string, object>>.Remove (KeyValuePair<string, object> item) { return ((ICollection<KeyValuePair<string, object>>)this).Contains(item) && Remove(item.Key); }
	}

	public interface IStorageItem
	{
		string Name { get; }
		string Path { get; }
		IAsyncOperation<BasicProperties> GetBasicPropertiesAsync ();
	}

	public interface IStorageFile : IStorageItem { }

	public interface IStorageFolder : IStorageItem
	{
		IAsyncOperation<StorageFile> CreateFileAsync (string desiredName, CreationCollisionOption options);
	}

	// Path work shared by files and folders.
	internal static class StorageName
	{
		internal static bool Exists (string path)
		{
			return File.Exists(path) || Directory.Exists(path);
		}

		// The item at a relative path under a folder: the exact name when it exists, else the one that differs only
		// in case; null when there is none.
		internal static string Find (string folder, string relativePath)
		{
			string path = folder;
			foreach (string part in relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string exact = IOPath.Combine(path, part);
				if (Exists(exact))
				{
					path = exact;
					continue;
				}
				if (!Directory.Exists(path)) return null;
				path = Directory.EnumerateFileSystemEntries(path).FirstOrDefault(entry => string.Equals(IOPath.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase));
				if (path == null) return null;
			}
			return path;
		}

		// "name (2).ext", "name (3).ext", ... : the first that is free.
		internal static string Unique (string folder, string name)
		{
			string stem = IOPath.GetFileNameWithoutExtension(name), extension = IOPath.GetExtension(name);
			string candidate = name;
			for (int i = 2; Find(folder, candidate) != null; i++)
				candidate = stem + " (" + i.ToString(CultureInfo.InvariantCulture) + ")" + extension;
			return IOPath.Combine(folder, candidate);
		}

		internal static IOException AlreadyExists (string path)
		{
			return new IOException("Cannot create a file when that file already exists: " + path, unchecked((int)0x800700B7));
		}

		internal static FileNotFoundException NotFound (string path)
		{
			return new FileNotFoundException("The system cannot find the file specified: " + path, path);
		}

		internal static void Delete (string path)
		{
			if (Directory.Exists(path)) Directory.Delete(path, true);
			else if (File.Exists(path)) File.Delete(path);
			else throw NotFound(path);
		}

		// Where an item of that name goes in a folder under a NameCollisionOption; an existing one is removed for
		// ReplaceExisting unless it is `self`.
		internal static string Target (string folder, string desiredName, NameCollisionOption option, string self)
		{
			string existing = Find(folder, desiredName);
			if (existing != null && existing != self)
			{
				if (option == NameCollisionOption.FailIfExists) throw AlreadyExists(existing);
				if (option == NameCollisionOption.GenerateUniqueName) return Unique(folder, desiredName);
				Delete(existing);
			}
			return IOPath.Combine(folder, desiredName);
		}

		internal static BasicProperties Properties (string path)
		{
			if (File.Exists(path)) return new BasicProperties((ulong)new FileInfo(path).Length, new DateTimeOffset(File.GetLastWriteTime(path)));
			if (Directory.Exists(path)) return new BasicProperties(0, new DateTimeOffset(Directory.GetLastWriteTime(path)));
			throw NotFound(path);
		}
	}

	public sealed class StorageFile : IStorageFile
	{
		static readonly Lazy<string> appx = new Lazy<string>(() =>
		{
			string folder = Environment.GetEnvironmentVariable("SCRIPTORIUM_APPX");
			return IOPath.GetFullPath(string.IsNullOrEmpty(folder) ? AppContext.BaseDirectory : folder);
		});

		internal StorageFile (string path)
		{
			Path = IOPath.GetFullPath(path);
		}

		public string Path { get; }
		public string Name { get { return IOPath.GetFileName(Path); } }
		public string FileType { get { return IOPath.GetExtension(Path); } }

		public static IAsyncOperation<StorageFile> GetFileFromPathAsync (string path)
		{
			return StorageTask.Run(() =>
			{
				// Any existing path is opened here. WinRT allows only locations the app has been
				// granted access to.
				if (!File.Exists(path)) throw StorageName.NotFound(path);
				return new StorageFile(path);
			});
		}

		// ms-appx:///path is under SCRIPTORIUM_APPX (else the program's folder); ms-appdata:///local/path and
		// ms-appdata:///temp/path are under LocalFolder and TemporaryFolder.
		public static IAsyncOperation<StorageFile> GetFileFromApplicationUriAsync (Uri uri)
		{
			return StorageTask.Run(() =>
			{
				string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
				string root;
				if (uri.Scheme == "ms-appx")
					root = appx.Value;
				else if (uri.Scheme == "ms-appdata" && relative.StartsWith("local/", StringComparison.OrdinalIgnoreCase))
					root = ApplicationData.Current.LocalFolder.Path;
				else if (uri.Scheme == "ms-appdata" && relative.StartsWith("temp/", StringComparison.OrdinalIgnoreCase))
					root = ApplicationData.Current.TemporaryFolder.Path;
				else
					throw new ArgumentException("Not an application URI: " + uri, nameof(uri));
				if (uri.Scheme == "ms-appdata") relative = relative.Substring(relative.IndexOf('/') + 1);
				string path = StorageName.Find(root, relative);
				if (path == null || !File.Exists(path)) throw StorageName.NotFound(IOPath.Combine(root, relative));
				return new StorageFile(path);
			});
		}

		public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync ()
		{
			return StorageTask.Run(() => StorageName.Properties(Path));
		}

		public IAsyncOperation<IRandomAccessStream> OpenAsync (FileAccessMode accessMode)
		{
			return StorageTask.Run<IRandomAccessStream>(() => new StreamView(new SharedStream(Open(Path, accessMode)), 0));
		}

		public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync ()
		{
			return StorageTask.Run<IRandomAccessStreamWithContentType>(() => new StreamView(new SharedStream(Open(Path, FileAccessMode.Read)), 0));
		}

		internal static FileStream Open (string path, FileAccessMode accessMode)
		{
			if (!File.Exists(path)) throw StorageName.NotFound(path);
			FileAccess access = accessMode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite;
			return new FileStream(path, FileMode.Open, access, FileShare.ReadWrite | FileShare.Delete);
		}

		public IAsyncOperation<StorageFile> CopyAsync (IStorageFolder destinationFolder, string desiredNewName)
		{
			return CopyAsync(destinationFolder, desiredNewName, NameCollisionOption.FailIfExists);
		}

		public IAsyncOperation<StorageFile> CopyAsync (IStorageFolder destinationFolder, string desiredNewName, NameCollisionOption option)
		{
			return StorageTask.Run(() =>
			{
				if (!File.Exists(Path)) throw StorageName.NotFound(Path);
				string target = StorageName.Target(destinationFolder.Path, desiredNewName, option, Path);
				if (target != Path) File.Copy(Path, target, true);
				return new StorageFile(target);
			});
		}

		public IAsyncAction DeleteAsync ()
		{
			return DeleteAsync(StorageDeleteOption.Default);
		}

		// There is no recycle bin here: either option deletes for good.
		public IAsyncAction DeleteAsync (StorageDeleteOption option)
		{
			return StorageTask.Run(() =>
			{
				if (!File.Exists(Path)) throw StorageName.NotFound(Path);
				File.Delete(Path);
			});
		}
	}

	public sealed class StorageFolder : IStorageFolder
	{
		internal StorageFolder (string path)
		{
			Path = IOPath.TrimEndingDirectorySeparator(IOPath.GetFullPath(path));
		}

		public string Path { get; private set; }
		public string Name { get { return IOPath.GetFileName(Path); } }

		public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync (string path)
		{
			return StorageTask.Run(() =>
			{
				if (!Directory.Exists(path)) throw StorageName.NotFound(path);
				return new StorageFolder(path);
			});
		}

		public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync ()
		{
			return StorageTask.Run(() => StorageName.Properties(Path));
		}

		public IAsyncOperation<StorageFile> CreateFileAsync (string desiredName)
		{
			return CreateFileAsync(desiredName, CreationCollisionOption.FailIfExists);
		}

		public IAsyncOperation<StorageFile> CreateFileAsync (string desiredName, CreationCollisionOption options)
		{
			return StorageTask.Run(() =>
			{
				string path = Create(desiredName, options, true);
				if (!File.Exists(path)) File.Create(path).Dispose();
				return new StorageFile(path);
			});
		}

		public IAsyncOperation<StorageFolder> CreateFolderAsync (string desiredName)
		{
			return CreateFolderAsync(desiredName, CreationCollisionOption.FailIfExists);
		}

		public IAsyncOperation<StorageFolder> CreateFolderAsync (string desiredName, CreationCollisionOption options)
		{
			return StorageTask.Run(() =>
			{
				string path = Create(desiredName, options, false);
				Directory.CreateDirectory(path);
				return new StorageFolder(path);
			});
		}

		// The path of the item to make, with the collision handled: an existing item is kept (OpenIfExists) or
		// removed (ReplaceExisting), or a free name is chosen (GenerateUniqueName).
		string Create (string desiredName, CreationCollisionOption options, bool isFile)
		{
			if (!Directory.Exists(Path)) throw StorageName.NotFound(Path);
			string existing = StorageName.Find(Path, desiredName);
			if (existing == null) return IOPath.Combine(Path, desiredName);
			switch (options)
			{
				case CreationCollisionOption.FailIfExists:
					throw StorageName.AlreadyExists(existing);
				case CreationCollisionOption.GenerateUniqueName:
					return StorageName.Unique(Path, desiredName);
				case CreationCollisionOption.OpenIfExists:
					if (isFile ? !File.Exists(existing) : !Directory.Exists(existing)) throw StorageName.AlreadyExists(existing);
					return existing;
				default:
					StorageName.Delete(existing);
					return IOPath.Combine(Path, desiredName);
			}
		}

		public IAsyncOperation<StorageFile> GetFileAsync (string name)
		{
			return StorageTask.Run(() =>
			{
				string path = StorageName.Find(Path, name);
				if (path == null || !File.Exists(path)) throw StorageName.NotFound(IOPath.Combine(Path, name));
				return new StorageFile(path);
			});
		}

		public IAsyncOperation<StorageFolder> GetFolderAsync (string name)
		{
			return StorageTask.Run(() =>
			{
				string path = StorageName.Find(Path, name);
				if (path == null || !Directory.Exists(path)) throw StorageName.NotFound(IOPath.Combine(Path, name));
				return new StorageFolder(path);
			});
		}

		public IAsyncOperation<IStorageItem> TryGetItemAsync (string name)
		{
			return StorageTask.Run(() => Item(StorageName.Find(Path, name)));
		}

		static IStorageItem Item (string path)
		{
			if (path == null) return null;
			if (Directory.Exists(path)) return new StorageFolder(path);
			return new StorageFile(path);
		}

		// Folders first, then files, each in name order.
		public IAsyncOperation<IReadOnlyList<IStorageItem>> GetItemsAsync ()
		{
			return StorageTask.Run<IReadOnlyList<IStorageItem>>(() => Folders().Cast<IStorageItem>().Concat(Files()).ToList());
		}

		public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync ()
		{
			return StorageTask.Run<IReadOnlyList<StorageFile>>(() => Files().ToList());
		}

		public IAsyncOperation<IReadOnlyList<StorageFolder>> GetFoldersAsync ()
		{
			return StorageTask.Run<IReadOnlyList<StorageFolder>>(() => Folders().ToList());
		}

		IEnumerable<StorageFile> Files ()
		{
			if (!Directory.Exists(Path)) throw StorageName.NotFound(Path);
			return Directory.GetFiles(Path).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).Select(path => new StorageFile(path));
		}

		IEnumerable<StorageFolder> Folders ()
		{
			if (!Directory.Exists(Path)) throw StorageName.NotFound(Path);
			return Directory.GetDirectories(Path).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).Select(path => new StorageFolder(path));
		}

		public IAsyncAction RenameAsync (string desiredName)
		{
			return RenameAsync(desiredName, NameCollisionOption.FailIfExists);
		}

		// This object then names the folder by its new name and path.
		public IAsyncAction RenameAsync (string desiredName, NameCollisionOption option)
		{
			return StorageTask.Run(() =>
			{
				if (!Directory.Exists(Path)) throw StorageName.NotFound(Path);
				if (desiredName == Name) return;
				string target = StorageName.Target(IOPath.GetDirectoryName(Path), desiredName, option, Path);
				Directory.Move(Path, target);
				Path = target;
			});
		}

		// The folder goes with everything in it; there is no recycle bin here: either option deletes for good.
		public IAsyncAction DeleteAsync (StorageDeleteOption option)
		{
			return StorageTask.Run(() =>
			{
				if (!Directory.Exists(Path)) throw StorageName.NotFound(Path);
				Directory.Delete(Path, true);
			});
		}
	}

	public static class FileIO
	{
		public static IAsyncOperation<string> ReadTextAsync (IStorageFile file)
		{
			return StorageTask.Run(() => File.ReadAllText(file.Path));
		}

		// UTF-8 without a byte order mark, replacing what the file held.
		public static IAsyncAction WriteTextAsync (IStorageFile file, string contents)
		{
			return StorageTask.Run(() => File.WriteAllText(file.Path, contents, new UTF8Encoding(false)));
		}

		public static IAsyncOperation<IBuffer> ReadBufferAsync (IStorageFile file)
		{
			return StorageTask.Run<IBuffer>(() => new Windows.Storage.Streams.Buffer(File.ReadAllBytes(file.Path)));
		}
	}
}

namespace Windows.Storage.FileProperties
{
	public sealed class BasicProperties
	{
		internal BasicProperties (ulong size, DateTimeOffset dateModified)
		{
			Size = size;
			DateModified = dateModified;
		}

		public ulong Size { get; }
		public DateTimeOffset DateModified { get; }
	}
}

namespace Windows.Storage.AccessCache
{
	public static class StorageApplicationPermissions
	{
		static readonly Lazy<StorageItemAccessList> futureAccessList = new Lazy<StorageItemAccessList>(() => new StorageItemAccessList(ApplicationData.Current.SettingsFile("access.json")));

		public static StorageItemAccessList FutureAccessList { get { return futureAccessList.Value; } }
	}

	// Token → path, kept in a JSON file and written through on every change.
	public sealed class StorageItemAccessList
	{
		readonly string file;
		readonly Dictionary<string, string> paths = new Dictionary<string, string>();

		internal StorageItemAccessList (string file)
		{
			this.file = file;
			if (File.Exists(file)) paths = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
		}

		public bool ContainsItem (string token)
		{
			lock (paths) return paths.ContainsKey(token);
		}

		public void AddOrReplace (string token, IStorageItem file)
		{
			lock (paths)
			{
				// No count is checked here. The WinRT future access list holds at most 1000 items.
				paths[token] = file.Path;
				Directory.CreateDirectory(IOPath.GetDirectoryName(this.file));
				File.WriteAllText(this.file, JsonSerializer.Serialize(paths, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
			}
		}

		public IAsyncOperation<StorageFolder> GetFolderAsync (string token)
		{
			return StorageTask.Run(() =>
			{
				string path;
				lock (paths)
				{
					if (!paths.TryGetValue(token, out path)) throw new ArgumentException("No item in the access list has the token " + token, nameof(token));
				}
				// Only the path is kept, so a folder that has been moved or renamed since it was
				// added is reported missing. The WinRT list tracks the item itself across such
				// moves where it can.
				if (!Directory.Exists(path)) throw StorageName.NotFound(path);
				return new StorageFolder(path);
			});
		}
	}
}

namespace Windows.Storage.Pickers
{
	/// <summary>
	/// Only List is defined here. WinRT also has Thumbnail.
	/// </summary>
	public enum PickerViewMode { List = 0 }
	/// <summary>
	/// Only Desktop is defined here. WinRT defines further locations such as DocumentsLibrary and
	/// PicturesLibrary.
	/// </summary>
	public enum PickerLocationId { Desktop = 2 }

	// No one to ask: the pick is the folder named by SCRIPTORIUM_PICK_FOLDER (read at each pick, made if missing),
	// and without it the pick is cancelled (null).
	public sealed class FolderPicker
	{
		/// <summary>
		/// These three settings are stored but never read, because no dialog is shown.
		/// </summary>
		public IList<string> FileTypeFilter { get; } = new List<string>();
		public PickerLocationId SuggestedStartLocation { get; set; }
		public PickerViewMode ViewMode { get; set; }

		public IAsyncOperation<StorageFolder> PickSingleFolderAsync ()
		{
			return StorageTask.Run(() =>
			{
				string path = Environment.GetEnvironmentVariable("SCRIPTORIUM_PICK_FOLDER");
				if (string.IsNullOrEmpty(path)) return null;
				return new StorageFolder(Directory.CreateDirectory(path).FullName);
			});
		}
	}
}

namespace System.IO
{
	public static class WindowsRuntimeStorageExtensions
	{
		public static Task<Stream> OpenStreamForReadAsync (this IStorageFile windowsRuntimeFile)
		{
			return StorageTask.Of<Stream>(() => StorageFile.Open(windowsRuntimeFile.Path, FileAccessMode.Read));
		}

		// Read and write, at the start, without cutting the file short.
		public static Task<Stream> OpenStreamForWriteAsync (this IStorageFile windowsRuntimeFile)
		{
			return StorageTask.Of<Stream>(() => StorageFile.Open(windowsRuntimeFile.Path, FileAccessMode.ReadWrite));
		}

		public static async Task<Stream> OpenStreamForWriteAsync (this IStorageFolder rootDirectory, string relativePath, CreationCollisionOption creationCollisionOption)
		{
			StorageFile file = await rootDirectory.CreateFileAsync(relativePath, creationCollisionOption);
			return StorageFile.Open(file.Path, FileAccessMode.ReadWrite);
		}
	}
}
