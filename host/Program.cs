// The start: does what the HTML interface did with the component (shared/DESIGN.md, "The start: host/").
// It declares the bridge events and prints them, starts the library and its view, then runs one command per line
// from a script file or standard input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium.Host
{
	/// <summary>
	/// Output lines start with "&gt; " for an echoed command, "= " for a result, "! " for an error,
	/// "event " for a bridge event and "tree " for a tree event, so a script's effects can be read
	/// back in order.
	/// </summary>
	public sealed class Program
	{
		/// <summary>
		/// Each code is declared with the bridge in StartAsync, with a handler that passes the code
		/// and the payload on to OnBridgeEvent.
		/// </summary>
		static readonly string[] eventCodes =
		{
			"updateFolderView", "clearMenu", "addMenuItem", "showMenu", "shiftSelectedElement", "fixElementPosition",
			"dragElement", "scrollFolderView", "setScroll", "selectionChanged", "clearDraggingPosition",
			"removeBooksFromDevice", "deleteItems", "clearFolderPath", "addFolderPathElement", "completeFolderPath",
			"setWinControl", "insertAdjacentHtml", "addClass", "removeClass", "replaceClass", "setStyleProperty",
			"setValue", "setAttribute", "removeAttribute", "restoreFocus", "focus", "scrollIntoView", "processAll",
			"activateAppBar", "updateAppBar", "navigate", "showOkMessage", "showDialog",
			"showCloudDialogIfInLibraryView", "activateView", "deactivateView", "setAdViewer"
		};

		/// <summary>
		/// Event types StartAsync listens to on the CardTree2; each arrives at OnTreeEvent, and
		/// only datachange and afterUndoRedo also act on the view.
		/// </summary>
		static readonly string[] treeEvents =
		{
			"datachange", "beforeFolderChange", "afterFolderChange", "afterUndoRedo", "libraryDeletionNotification",
			"libraryCrashNotification", "librarySyncErrorNotification", "libraryOverflowNotification",
			"libraryThrottledNotification"
		};

		// The names the interface's dialog buttons call back by, for the classes built under another name.
		static readonly Dictionary<string, string> builtClasses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "CardTree", "CardTree2" }, { "MruList", "MruList2" }, { "Search", "BookSearch" },
			{ "OpdsView", "OpdsViewPresenter" }, { "Ncx", "NcxReader" }, { "PdfBook", "PdfBook2" },
			{ "NetworkConnection", "NetworkConnectionStatus" }, { "Speech", "VoiceNoteService" },
			{ "OpdsFeed", "OpdsFeed2" }, { "OpdsSourceView", "OpdsSourceViewController" },
			{ "OpdsRegistryView", "OpdsRegistryViewController" }, { "Settings", "AppSettings" }
		};

		/// <summary>
		/// Script variables by exact-case name: StartAsync stores lib, cache, tree, appbar and
		/// view, Run keeps the last result under _, and "$name = ..." adds more; a $name argument
		/// reads them.
		/// </summary>
		readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.Ordinal);
		/// <summary>
		/// Guards Write, since bridge and tree events can arrive on thread-pool continuations while
		/// the main thread prints a command's result.
		/// </summary>
		readonly object outputLock = new object();
		/// <summary>
		/// The latest ShowDialogEvent, whose buttons the press command calls; each new dialog
		/// replaces it.
		/// </summary>
		ShowDialogEvent lastDialog;
		/// <summary>
		/// Menu items since the last clearMenu event, in arrival order; the menu command calls one
		/// by its id.
		/// </summary>
		readonly List<AddMenuItemEvent> menu = new List<AddMenuItemEvent>();

		public static int Main(string[] args)
		{
			// A script path as the first argument is read instead of standard input; further
			// arguments are ignored.
			TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
			// The interface called the component from its own thread, which had a synchronization context for the
			// continuations that ask for it; the plain one here runs them on the thread pool.
			System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Threading.SynchronizationContext());
			var program = new Program();
			// StartAsync must finish first: it creates the tree and view variables that Settle,
			// the commands and the exit save read.
			program.StartAsync().GetAwaiter().GetResult();
			string line;
			// Lets the updates from startup print before the first command is echoed.
			program.Settle();
			while ((line = input.ReadLine()) != null)
			{
				program.Run(line);
				program.Settle();
			}
			// At end of input the tree's state is saved with the argument "exit", and the awaited
			// result prints like a command result.
			program.Write("= " + Describe(program.Await(((CardTree2)program.variables["tree"]).SaveStateAsync("exit"))));
			return 0;
		}

		/// <summary>
		/// Flushes after each line so the line reaches a pipe at once rather than when the buffer
		/// fills.
		/// </summary>
		void Write(string text)
		{
			lock (outputLock)
			{
				Console.Out.WriteLine(text);
				Console.Out.Flush();
			}
		}

		async Task StartAsync()
		{
			// Each foreach iteration has its own eventCode, so every handler passes on the code it
			// was declared for.
			foreach (string eventCode in eventCodes)
				HtmlBridge.Declare(eventCode, (sender, payload) => OnBridgeEvent(eventCode, payload));
			LocalizationService.SetPreferredUiLanguage();
			AdFreeLicense.GetLicenseInformation(true);
			AnalyticsTracker.InitializeAppModes(AdFreeLicense.IsAdFree, AppSettings.VIEWSTATE_LANDSCAPE);
			AnalyticsTracker.CountAppActivated();
			await AnalyticsTracker.InitializeAsync(1200, 800);

			StorageFolder localFolder = ApplicationData.Current.LocalFolder;
			variables["lib"] = await localFolder.CreateFolderAsync("library", CreationCollisionOption.OpenIfExists);
			variables["cache"] = ApplicationData.Current.TemporaryFolder;
			string shipped = Path.Combine(AppContext.BaseDirectory, "Bookshelves");
			string bookshelves = Path.Combine(localFolder.Path, "Bookshelves");
			// Shipped bookshelf files are copied, keeping their relative paths, only on a run
			// where the local Bookshelves folder does not exist yet; once it exists, nothing
			// shipped is copied again.
			if (Directory.Exists(shipped) && !Directory.Exists(bookshelves))
			{
				foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
				{
					string target = Path.Combine(bookshelves, Path.GetRelativePath(shipped, file));
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					File.Copy(file, target);
				}
			}

			var tree = new CardTree2((StorageFolder)variables["lib"]);
			variables["tree"] = tree;
			// Listeners go on before the cached data loads so that the load's events print; the
			// view does not exist yet, so OnTreeEvent only prints them.
			foreach (string eventType in treeEvents)
				tree.AddEventListener(eventType, (sender, payload) => OnTreeEvent(eventType, payload));
			Write("= " + Describe(await tree.LoadCachedDataItemsAndFolderTreeAsync()));
			var appBar = new AppBar2();
			appBar.SetupCommandsForView(AppBar2.strLibraryView);
			variables["appbar"] = appBar;
			// Built with the same 1200 by 800 that the analytics were given.
			var view = new FolderView2(tree, 1200, 800);
			variables["view"] = view;
			view.ResizeFolderView(1200, 800);
			// With the view in place, this update's datachange events now reach UpdateFolderView.
			Write("= " + Describe(await tree.UpdateCachedDataItemsAsync(false)));
		}

		// The interface kept running between the user's actions: wait until the folder view has shown the
		// updates that are on their way (FolderView2 delays each one), so that they print before the next command.
		void Settle()
		{
			var view = (FolderView2)variables["view"];
			// treeView is a private field of FolderView2; three of the names below are read from
			// the object it holds.
			object treeView = typeof(FolderView2).GetField("treeView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
			// A name with the treeView. prefix is read from that object and the others from the
			// view itself; each is a private instance field.
			string[] pending = { "updateFolderViewPromise", "updateInProgress", "updatePostponed", "treeView.refreshPromise", "treeView.refreshIsRunning", "treeView.confirmingUpdatePromise" };
			// Gives up after ten seconds, so a view that never comes to rest delays the script
			// instead of stopping it.
			DateTime end = DateTime.Now.AddSeconds(10);
			while (DateTime.Now < end && pending.Any(name =>
			{
				object target = name.StartsWith("treeView.") ? treeView : view;
				object value = target?.GetType().GetField(name.Substring(name.IndexOf('.') + 1), BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
				// A field counts as pending when it holds anything but null or false, so a stored
				// task and a true flag both keep the loop waiting; with no treeView object, its
				// three fields count as settled.
				return value != null && !false.Equals(value);
			}))
			{
				// Polls every 20 milliseconds, at most about 500 times before the deadline.
				System.Threading.Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Prints the event with its payload's properties, then keeps the view in step the way the
		/// interface did.
		/// </summary>
		void OnTreeEvent(string type, object payload)
		{
			Write("tree " + type + Properties(payload));
			// During StartAsync, before the view exists, events are only printed.
			if (!variables.TryGetValue("view", out object view)) return;
			if (type == "datachange") ((FolderView2)view).UpdateFolderView();
			else if (type == "afterUndoRedo") ((FolderView2)view).SetDataItemsAffectedByUndoRedo(((CardTreeEvent2)payload).DataItemsAffectedByUndoRedo);
		}

		void OnBridgeEvent(string code, object payload)
		{
			if (code == "updateFolderView")
			{
				var operations = (List<object>)payload;
				Write("event updateFolderView " + operations.Count);
				var view = (FolderView2)variables["view"];
				foreach (object operation in operations)
				{
					Write("  " + operation.GetType().Name + Properties(operation));
					// Folder-opening operations get the subfolder HTML printed beneath them, as
					// the interface would have inserted it.
					CardTreeNodeWrap2 folder = (operation as OpenSubFolderOperation)?.TreeFolder ?? (operation as OpenTreeFolderOperation)?.TreeFolder;
					CardTreeNodeWrap2 item = (operation as EnsureTreeItemElementOperation)?.TreeItem ?? (operation as EnsureTreeItemOperation)?.TreeItem;
					if (folder != null) Write("    html " + view.GetHtmlForSubfolder(folder));
					// An item's HTML is printed only while it has no element id yet (0); the
					// second argument is true for an item with no parent or whose parent is the
					// root.
					if (item != null && item.HtmlElementId == 0) Write("    html " + view.GetHtmlForTreeItem(item, item.ParentFolder == null || item.ParentFolder.ParentFolder == null));
				}
				return;
			}
			Write("event " + code + Properties(payload));
			// A ShowDialogEvent is kept whatever its code; clearMenu empties the list, so the menu
			// command only finds items added since.
			if (payload is ShowDialogEvent dialog) lastDialog = dialog;
			else if (code == "clearMenu") menu.Clear();
			else if (payload is AddMenuItemEvent item) menu.Add(item);
		}

		/// <summary>
		/// Returns " Name=value" for each public instance property, or an empty string for null;
		/// indexers are skipped since they need an argument.
		/// </summary>
		static string Properties(object payload)
		{
			if (payload == null) return "";
			var text = new StringBuilder();
			foreach (PropertyInfo property in payload.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (property.GetIndexParameters().Length > 0) continue;
				string value;
				try
				{
					value = Describe(property.GetValue(payload));
				}
				catch (Exception ex)
				{
					// A throwing getter shows as "!" with the exception type, taking the inner
					// exception that reflection wraps around it, so one bad property does not lose
					// the line.
					value = "!" + (ex.InnerException ?? ex).GetType().Name;
				}
				text.Append(' ').Append(property.Name).Append('=').Append(value);
			}
			return text.ToString();
		}

		/// <summary>
		/// Formats a value for one output line; case order matters, since a string is also
		/// IEnumerable and must be caught before the list case.
		/// </summary>
		internal static string Describe(object value)
		{
			switch (value)
			{
				case null: return "null";
				// Backslash, quote, newline and carriage return are escaped, so a text with quotes
				// or line breaks still prints as one quoted line.
				case string text: return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
				case bool flag: return flag ? "true" : "false";
				// Primitive numbers use the invariant culture, so 1.5 prints as 1.5 whatever the
				// system's culture.
				case IFormattable number when value.GetType().IsPrimitive: return number.ToString(null, CultureInfo.InvariantCulture);
				// The root folder prints as folder(root #id), another folder with its described
				// grouping value; a book prints its data item's key, e.g. book(key #12).
				case CardTreeNodeWrap2 node: return node.IsFolder ? "folder(" + (node.ParentFolder == null ? "root" : Describe(node.FormattedGroupingValue)) + " #" + node.HtmlElementId + ")" : "book(" + node.DataItem.Key + " #" + node.HtmlElementId + ")";
				case CardWrapper card: return "card(" + card.Key + ")";
				case IStorageItem item: return item.GetType().Name + "(" + item.Path + ")";
				// Any other sequence prints its items recursively, e.g. [1, "a", null].
				case IEnumerable list: return "[" + string.Join(", ", list.Cast<object>().Select(Describe)) + "]";
			}
			Type type = value.GetType();
			// What is left: enums and other value types by ToString, reference types by type name
			// only.
			return type.IsEnum || type.IsValueType ? value.ToString() : type.Name;
		}

		/// <summary>
		/// Runs one script line; blank lines and lines starting with # are skipped without an echo.
		/// </summary>
		void Run(string line)
		{
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#")) return;
			Write("> " + line);
			try
			{
				object result = Execute(line, out bool hasResult);
				if (hasResult)
				{
					// Stored before printing so the next line can use it as $_; commands without a
					// result leave $_ as it was.
					variables["_"] = result;
					Write("= " + Describe(result));
				}
			}
			catch (Exception ex)
			{
				while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
				// Errors are printed and the script goes on; TargetInvocationException wrappers
				// are peeled off first so the line names the exception the called code threw.
				Write("! " + ex.GetType().Name + ": " + ex.Message);
			}
		}

		/// <summary>
		/// hasResult turns false only for wait and property setting; every other command prints its
		/// result, even null.
		/// </summary>
		object Execute(string line, out bool hasResult)
		{
			hasResult = true;
			string assignTo = null;
			// "$x = command" runs the command and also stores its result in $x.
			Match assignment = Regex.Match(line, @"^\$(\w+)\s*=\s*(.+)$");
			if (assignment.Success)
			{
				assignTo = assignment.Groups[1].Value;
				line = assignment.Groups[2].Value;
			}
			Match setter = Regex.Match(line, @"^\$(\w+)\.(\w+)\s*=\s*(.*)$");
			// "$x.Name = value" sets a property, public or not and in any letter case, after
			// converting the single value to its type; it is not tried after an assignment prefix.
			if (assignTo == null && setter.Success)
			{
				object target = Variable(setter.Groups[1].Value);
				PropertyInfo property = target.GetType().GetProperty(setter.Groups[2].Value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
				property.SetValue(target, Convert(Arguments(setter.Groups[3].Value).Single(), property.PropertyType));
				hasResult = false;
				return null;
			}
			// The first word is a command or a Target.member call; the rest holds its arguments.
			string[] words = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
			string rest = words.Length > 1 ? words[1] : "";
			object result;
			switch (words[0])
			{
				case "wait":
					System.Threading.Thread.Sleep(int.Parse(rest));
					hasResult = false;
					return null;
				case "press":
					result = Press(int.Parse(rest));
					break;
				case "menu":
					// The first item collected with this id; with none, First throws and the error
					// is printed.
					AddMenuItemEvent item = menu.First(m => m.MenuItemId == rest.Trim());
					object[] parameters = { item.Parameter1, item.Parameter2, item.Parameter3, item.Parameter4 };
					// Calls the method named by the item's id on its target with the first n of
					// the four parameters, n being the parameter count of the first method by that
					// name; a one-parameter method gets Parameter1 only.
					result = Call(item.TargetObject, item.TargetObject.GetType(), item.MenuItemId, parameters.Take(Method(item.TargetObject.GetType(), item.MenuItemId, null).GetParameters().Length).ToList());
					break;
				case "new":
					string[] parts = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
					Type type = Class(parts[0]);
					List<object> arguments = Arguments(parts.Length > 1 ? parts[1] : "");
					// The first constructor, of any visibility, whose parameter count equals the
					// argument count; types are not compared, only converted.
					ConstructorInfo constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).First(c => c.GetParameters().Length == arguments.Count);
					result = constructor.Invoke(ConvertAll(arguments, constructor.GetParameters()));
					break;
				default:
					// The member name follows the last dot: $tree.Method calls on a variable,
					// Class.Method a static member of Scriptorium.Class; a word without a dot
					// makes Substring throw, printed as an error.
					int dot = words[0].LastIndexOf('.');
					string targetName = words[0].Substring(0, dot);
					object instance = targetName.StartsWith("$") ? Variable(targetName.Substring(1)) : null;
					result = Call(instance, instance?.GetType() ?? Class(targetName), words[0].Substring(dot + 1), Arguments(rest));
					break;
			}
			// Awaits tasks and WinRT operations so the value printed and stored is the finished
			// result.
			result = Await(result);
			if (assignTo != null) variables[assignTo] = result;
			return result;
		}

		/// <summary>
		/// Acts as a click on button 1 or 2 of the last dialog; any other number means button 3.
		/// </summary>
		object Press(int button)
		{
			ShowDialogEvent dialog = lastDialog;
			string objectName = button == 1 ? dialog.ObjectName1 : button == 2 ? dialog.ObjectName2 : dialog.ObjectName3;
			string methodName = button == 1 ? dialog.MethodName1 : button == 2 ? dialog.MethodName2 : dialog.MethodName3;
			string parameter = button == 1 ? dialog.Parameter1 : button == 2 ? dialog.Parameter2 : dialog.Parameter3;
			// A button with no method does nothing and prints null.
			if (string.IsNullOrEmpty(methodName)) return null;
			// The object name is looked up as a variable first, else as a class, whose static
			// method is then called.
			object target = variables.TryGetValue(objectName, out object value) ? value : null;
			Type type = target?.GetType() ?? Class(objectName);
			var arguments = new List<object>();
			// The button's parameter string is passed only when the first method of that name
			// takes exactly one parameter.
			if (Method(type, methodName, null).GetParameters().Length == 1) arguments.Add(parameter);
			return Call(target, type, methodName, arguments);
		}

		/// <summary>
		/// Blocks until an async result is done and returns its value; other values pass through
		/// unchanged.
		/// </summary>
		object Await(object result)
		{
			if (result is IAsyncInfo operation)
			{
				// IAsyncAction uses the plain AsTask overload; IAsyncOperation<T> needs AsTask<T>,
				// built by reflection from the operation's type argument.
				Type generic = result.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IAsyncOperation<>));
				result = generic == null
					? WindowsRuntimeSystemExtensions.AsTask((IAsyncAction)operation)
					: typeof(WindowsRuntimeSystemExtensions).GetMethods().First(m => m.Name == "AsTask" && m.GetGenericArguments().Length == 1)
						.MakeGenericMethod(generic.GetGenericArguments()).Invoke(null, new object[] { operation });
			}
			if (result is Task task)
			{
				task.GetAwaiter().GetResult();
				Type taskType = task.GetType();
				// A Task<T> gives its Result; a plain Task or an async method's
				// Task<VoidTaskResult> gives null. GetResult rethrows a failure, which Run prints.
				return taskType.IsGenericType && taskType.GetGenericArguments()[0].Name != "VoidTaskResult" ? taskType.GetProperty("Result").GetValue(task) : null;
			}
			return result;
		}

		object Variable(string name)
		{
			if (!variables.TryGetValue(name, out object value)) throw new ArgumentException("no variable $" + name);
			return value;
		}

		static Type Class(string name)
		{
			Assembly assembly = typeof(CardTree2).Assembly;
			// Searched by full name in CardTree2's assembly, ignoring case, so cardtree2 finds
			// Scriptorium.CardTree2.
			Type type = assembly.GetType("Scriptorium." + name, false, true);
			// Only when that fails is the builtClasses name tried, so Settings becomes
			// Scriptorium.AppSettings unless a Scriptorium.Settings type exists.
			if (type == null && builtClasses.TryGetValue(name, out string built)) type = assembly.GetType("Scriptorium." + built);
			if (type == null) throw new ArgumentException("no class " + name);
			return type;
		}

		/// <summary>
		/// Finds a method by name in any case, static or instance, inherited statics included; null
		/// arguments means the first match whatever its parameters.
		/// </summary>
		static MethodBase Method(Type type, string name, List<object> arguments)
		{
			const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy;
			MethodInfo[] methods = type.GetMethods(all).Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
			// Overloads are told apart by count only, so with two of equal count the first one
			// reflection returns is used.
			MethodInfo method = arguments == null ? methods.FirstOrDefault() : methods.FirstOrDefault(m => m.GetParameters().Length == arguments.Count);
			if (method != null) return method;
			PropertyInfo property = type.GetProperty(name, all);
			// With no arguments a property of that name counts too, and its getter is returned
			// even when non-public.
			if (property != null && (arguments == null || arguments.Count == 0)) return property.GetGetMethod(true);
			throw new MissingMemberException(type.Name, name);
		}

		/// <summary>
		/// A field of that name wins when there are no arguments, so $view.treeView reads a private
		/// field; otherwise a method or getter is invoked, without a target when static.
		/// </summary>
		static object Call(object target, Type type, string name, List<object> arguments)
		{
			FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
			if (field != null && arguments.Count == 0) return field.GetValue(target);
			var method = (MethodInfo)Method(type, name, arguments);
			return method.Invoke(method.IsStatic ? null : target, ConvertAll(arguments, method.GetParameters()));
		}

		static object[] ConvertAll(List<object> arguments, ParameterInfo[] parameters)
		{
			var converted = new object[arguments.Count];
			for (int i = 0; i < arguments.Count; i++)
			{
				Type type = parameters[i].ParameterType;
				// A ref or out parameter's type is ByRef, so the value is converted to the type it
				// refers to.
				converted[i] = Convert(arguments[i], type.IsByRef ? type.GetElementType() : type);
			}
			return converted;
		}

		static object Convert(object value, Type type)
		{
			// null and values already of the type pass unchanged.
			if (value == null || type.IsInstanceOfType(value)) return value;
			// Enums accept a name in any case or a number, e.g. the int 2 through Enum.ToObject.
			if (type.IsEnum) return value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, value);
			// A script list becomes an array of the parameter's element type, each item converted
			// in turn.
			if (type.IsArray && value is List<object> items)
			{
				Array array = Array.CreateInstance(type.GetElementType(), items.Count);
				for (int i = 0; i < items.Count; i++) array.SetValue(Convert(items[i], type.GetElementType()), i);
				return array;
			}
			if (type == typeof(string)) return System.Convert.ToString(value, CultureInfo.InvariantCulture);
			// Everything else goes through ChangeType with the invariant culture, into T for a
			// Nullable<T>; e.g. the int 3 for a double parameter becomes 3.0, and text that does
			// not parse throws.
			return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Splits an argument string into values separated by spaces or tabs; an empty string gives
		/// an empty list.
		/// </summary>
		List<object> Arguments(string text)
		{
			var arguments = new List<object>();
			int position = 0;
			while (true)
			{
				while (position < text.Length && (text[position] == ' ' || text[position] == '\t')) position++;
				if (position >= text.Length) return arguments;
				arguments.Add(Value(text, ref position));
			}
		}

		object Value(string text, ref int position)
		{
			char first = text[position];
			if (first == '"')
			{
				var literal = new StringBuilder();
				position++;
				// A backslash copies itself and the next character, so an escaped quote does not
				// end the literal; Regex.Unescape then turns the escapes into characters, such as
				// a quote or a newline.
				while (text[position] != '"')
				{
					if (text[position] == '\\') literal.Append(text[position++]);
					literal.Append(text[position++]);
				}
				position++;
				return Regex.Unescape(literal.ToString());
			}
			if (first == '[')
			{
				var items = new List<object>();
				position++;
				while (true)
				{
					while (text[position] == ' ' || text[position] == ',') position++;
					if (text[position] == ']') { position++; return items; }
					items.Add(Value(text, ref position));
				}
			}
			int start = position;
			while (position < text.Length && text[position] != ' ' && text[position] != ',' && text[position] != ']') position++;
			string word = text.Substring(start, position - start);
			if (word.StartsWith("$")) return Variable(word.Substring(1));
			// folder: and file: paths are made absolute against the current directory and opened
			// through Windows.Storage, waiting for the result.
			if (word.StartsWith("folder:")) return Await(StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(word.Substring("folder:".Length))));
			if (word.StartsWith("file:")) return Await(StorageFile.GetFileFromPathAsync(Path.GetFullPath(word.Substring("file:".Length))));
			if (word == "true" || word == "false") return word == "true";
			if (word == "null") return null;
			// Whole numbers that fit become int and larger ones long, e.g. 3000000000 is a long;
			// decimals parse as double with the invariant culture.
			if (long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer)) return integer >= int.MinValue && integer <= int.MaxValue ? (object)(int)integer : integer;
			if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
			// Any other word is a plain string, so quotes are only needed for text with spaces,
			// commas or brackets, a leading $, or one that would read as a number, true, false or
			// null.
			return word;
		}
	}
}
