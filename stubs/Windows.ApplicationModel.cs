// Stand-in for the Windows Runtime's Windows.ApplicationModel namespaces: the package version (from the Scriptorium
// assembly), the resource loader over .resw files in <appx>/Strings/<lang>/, the store (unpaid: no licences,
// purchases end NotPurchased, nothing throws but the listing, which the caller turns into null), and the clipboard
// (prints the formats of each package to standard output; HtmlFormatHelper builds the real CF_HTML header).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.Foundation;

namespace Windows.ApplicationModel
{
	public struct PackageVersion
	{
		public ushort Major;
		public ushort Minor;
		public ushort Build;
		public ushort Revision;
	}

	public sealed class PackageId
	{
		internal PackageId () { }

		// The version of the Scriptorium assembly, else of the entry assembly.
		public PackageVersion Version
		{
			get
			{
				Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Scriptorium")
					?? Assembly.GetEntryAssembly() ?? typeof(PackageId).Assembly;
				global::System.Version version = assembly.GetName().Version ?? new global::System.Version(1, 0, 0, 0);
				PackageVersion result;
				result.Major = (ushort)Math.Max(version.Major, 0);
				result.Minor = (ushort)Math.Max(version.Minor, 0);
				result.Build = (ushort)Math.Max(version.Build, 0);
				result.Revision = (ushort)Math.Max(version.Revision, 0);
				return result;
			}
		}
	}

	public sealed class Package
	{
		static readonly Package current = new Package();

		Package ()
		{
			Id = new PackageId();
		}

		public static Package Current { get { return current; } }

		public PackageId Id { get; private set; }
	}
}

namespace Windows.ApplicationModel.Resources
{
	// Reads <appx>/Strings/<lang>/<name>.resw (resx XML), where appx is SCRIPTORIUM_APPX, else the program's folder.
	// The language is resolved on each call, as WinRT follows PrimaryLanguageOverride live: the override, else the
	// first preferred language, else en-US; a language without a file falls back to en-US. A missing key is "".
	public sealed class ResourceLoader
	{
		const string fallbackLanguage = "en-US";
		static readonly string appx = Environment.GetEnvironmentVariable("SCRIPTORIUM_APPX") is string value && value.Length > 0
			? value : AppContext.BaseDirectory;

		readonly string fileName;
		readonly ConcurrentDictionary<string, Dictionary<string, string>> languages = new ConcurrentDictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

		ResourceLoader (string fileName)
		{
			this.fileName = fileName;
		}

		// The name is the UWP map "<component>/<resw name>", e.g. "Scriptorium/Resources".
		public static ResourceLoader GetForCurrentView (string name)
		{
			string fileName = string.IsNullOrEmpty(name) ? "Resources" : name.Substring(name.LastIndexOf('/') + 1);
			return new ResourceLoader(fileName.Length == 0 ? "Resources" : fileName);
		}

		public string GetString (string resource)
		{
			string text;
			return resource != null && Strings(CurrentLanguage()).TryGetValue(resource, out text) ? text : "";
		}

		static string CurrentLanguage ()
		{
			string language = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
			if (string.IsNullOrEmpty(language))
			{
				IReadOnlyList<string> preferred = Windows.System.UserProfile.GlobalizationPreferences.Languages;
				language = preferred.Count > 0 ? preferred[0] : null;
			}
			return string.IsNullOrEmpty(language) ? fallbackLanguage : language;
		}

		Dictionary<string, string> Strings (string language)
		{
			return languages.GetOrAdd(language, lang =>
			{
				string path = Path.Combine(appx, "Strings", lang, fileName + ".resw");
				if (File.Exists(path))
					return XDocument.Load(path).Root.Elements("data")
						.Where(d => d.Attribute("name") != null)
						.GroupBy(d => (string)d.Attribute("name"))
						.ToDictionary(g => g.Key, g => (string)g.Last().Element("value") ?? "");
				return string.Equals(lang, fallbackLanguage, StringComparison.OrdinalIgnoreCase)
					? new Dictionary<string, string>() : Strings(fallbackLanguage);
			});
		}
	}
}

namespace Windows.ApplicationModel.Store
{
	public enum ProductPurchaseStatus { Succeeded = 0, NotPurchased = 3 }

	public sealed class ProductLicense
	{
		internal ProductLicense (string productId, DateTimeOffset expirationDate)
		{
			ProductId = productId;
			ExpirationDate = expirationDate;
			IsActive = expirationDate > DateTimeOffset.Now;
		}

		public string ProductId { get; private set; }
		public bool IsActive { get; private set; }
		public bool IsConsumable { get { return false; } }
		public DateTimeOffset ExpirationDate { get; private set; }
	}

	public sealed class LicenseInformation
	{
		internal LicenseInformation (IReadOnlyDictionary<string, ProductLicense> productLicenses)
		{
			ProductLicenses = productLicenses;
		}

		public IReadOnlyDictionary<string, ProductLicense> ProductLicenses { get; private set; }
	}

	public sealed class ListingInformation
	{
		internal ListingInformation () { }
	}

	public sealed class PurchaseResults
	{
		internal PurchaseResults (ProductPurchaseStatus status)
		{
			Status = status;
		}

		public ProductPurchaseStatus Status { get; private set; }
	}

	// The store answers unpaid: no product licences, purchases end NotPurchased. The listing can't be loaded
	// (no store here); the operation fails, which the caller turns into "nothing to sell".
	public static class CurrentApp
	{
		static readonly ConcurrentDictionary<string, ProductLicense> licenses = new ConcurrentDictionary<string, ProductLicense>();

		public static LicenseInformation LicenseInformation
		{
			get { return new LicenseInformation(new Dictionary<string, ProductLicense>(licenses)); }
		}

		public static IAsyncOperation<PurchaseResults> RequestProductPurchaseAsync (string productId)
		{
			return new TaskAsyncInfo<PurchaseResults>(Task.FromResult(new PurchaseResults(ProductPurchaseStatus.NotPurchased)));
		}

		public static IAsyncOperation<ListingInformation> LoadListingInformationAsync ()
		{
			return new TaskAsyncInfo<ListingInformation>(Task.FromException<ListingInformation>(
				new InvalidOperationException("The store is not available.")));
		}

		// For tests only: gives the stand-in store a licence for the product. Nothing in src or host calls it.
		public static void SetStandInLicense (string productId, DateTimeOffset expiration)
		{
			licenses[productId] = new ProductLicense(productId, expiration);
		}
	}
}

namespace Windows.ApplicationModel.DataTransfer
{
	[Flags]
	public enum DataPackageOperation { Copy = 1 }

	public sealed class DataPackagePropertySet
	{
		public string Title { get; set; }
		public string Description { get; set; }
		public string ApplicationName { get; set; }
	}

	// Text and HtmlFormat are the stand-in's own getters, for tests reading what was copied.
	public sealed class DataPackage
	{
		public DataPackage ()
		{
			Properties = new DataPackagePropertySet();
		}

		public DataPackageOperation RequestedOperation { get; set; }
		public DataPackagePropertySet Properties { get; private set; }
		public string Text { get; private set; }
		public string HtmlFormat { get; private set; }

		public void SetText (string value) { Text = value; }
		public void SetHtmlFormat (string value) { HtmlFormat = value; }
	}

	// Prints each package given to SetContent as "clipboard text ..." and "clipboard html ..." (line breaks as \r and
	// \n); there is no system clipboard behind it.
	public static class Clipboard
	{
		static Exception failure;

		// For tests only: SetContent throws this, as the system clipboard does while another program holds it. Nothing
		// in src or host calls it.
		public static void SetStandInFailure (Exception failure)
		{
			Clipboard.failure = failure;
		}

		public static void SetContent (DataPackage content)
		{
			if (failure != null) throw failure;
			if (content.Text != null) Console.WriteLine("clipboard text " + content.Text.Replace("\r", "\\r").Replace("\n", "\\n"));
			if (content.HtmlFormat != null) Console.WriteLine("clipboard html " + content.HtmlFormat.Replace("\r", "\\r").Replace("\n", "\\n"));
		}

		public static void Flush () { }
	}

	public static class HtmlFormatHelper
	{
		const string startMarker = "<!--StartFragment-->";
		const string endMarker = "<!--EndFragment-->";

		// CF_HTML: a header of byte offsets (UTF-8, ten digits each) into the whole string, then the document with the
		// fragment between the two marker comments.
		public static string CreateHtmlFormat (string htmlFragment)
		{
			const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
			string before = "<!DOCTYPE><HTML><HEAD></HEAD><BODY>" + startMarker;
			string after = endMarker + "</BODY></HTML>";
			int headerLength = string.Format(CultureInfo.InvariantCulture, header, 0, 0, 0, 0).Length;
			int startFragment = headerLength + Encoding.UTF8.GetByteCount(before);
			int endFragment = startFragment + Encoding.UTF8.GetByteCount(htmlFragment ?? "");
			int endHtml = endFragment + Encoding.UTF8.GetByteCount(after);
			return string.Format(CultureInfo.InvariantCulture, header, headerLength, endHtml, startFragment, endFragment)
				+ before + htmlFragment + after;
		}
	}
}
