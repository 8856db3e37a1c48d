/*
 * Collects a book's metadata in mutable fields, then StoreBookManifest writes a selection of them
 * as hand-built, indented JSON to BookManifest.json in the given book folder. Callers construct it
 * with the source details, set fields, call AddGenre as needed, and then call StoreBookManifest.
 * The JSON text is built in one per-instance StringBuilder, and jsonLevel tracks the nesting depth
 * for indentation. Each open helper must be paired with its close helper so that the level returns
 * to zero. Comma placement depends on the isLast flags passed by the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;

namespace Scriptorium
{
	/// <summary>
	/// Holds the various metadata values for a book in variables, then save everything as a BookManifest.json file.
	/// </summary>
	internal sealed class BookManifestBuilder
	{
		internal string SourceUrl;
		internal string SourceFileName;

		internal string PackageFormat;
		internal string PackageVersion;
		internal string ExternalCoverUrl;

		internal string Identifier;
		internal string Title;
		internal string Subtitle;
		internal string Description;
		internal string CoverPageImage;
		internal string DatePublished;
		internal string TimeLoaded;
		internal string Language;
		internal string SourceLanguage;
		internal string Rights;
		internal string Source;
		internal string Relations;
		internal string Series;
		internal string SeriesNumber;
		internal long Size;
		internal List<Author> Publishers;
		internal List<Author> Authors;
		internal List<Author> Contributors;
		internal List<String> Genres;
		internal List<String> Sections;
		internal string TableOfContents;

		// Used for building the JSON
		private int jsonLevel;
		StringBuilder stringBuilder = new StringBuilder();	// not made static to avoid any risk of asynchronous issues.

		internal BookManifestBuilder(
			string sourceUrl,
			string sourceFileName,
			string externalCoverUrl,
			string packageFormat,
			DateTime timeLoaded)
		{
			SourceUrl = sourceUrl;
			SourceFileName = sourceFileName;

			PackageFormat = packageFormat;
			PackageVersion = "";

			ExternalCoverUrl = externalCoverUrl;

			Identifier = "";
			Title = "";
			Subtitle = "";
			Description = "";
			CoverPageImage = "";
			DatePublished = "";
			// Stored as fixed-format text with a colon between the date and the time. It is
			// written to the manifest as is.
			TimeLoaded = timeLoaded.ToString("yyyy-MM-dd:HH:mm:ss");
			Language = "";
			SourceLanguage = "";
			Source = "";
			Relations = "";
			Rights = "";
			Series = "";
			SeriesNumber = "";

			Publishers = new List<Author>();
			Authors = new List<Author>();
			Contributors = new List<Author>();
			Genres = new List<String>();
			Sections = new List<String>();
			TableOfContents = "";
		}

		internal void AddGenre(string genreRaw)
		{
			if (genreRaw == null)
			{
				return;
			}

			// The input is sanitized and then split on ';' or ','. Each chunk is trimmed, and
			// empty or already-present chunks are dropped. For example, "Fantasy; Horror,Fantasy"
			// adds Fantasy and Horror once each. The duplicate test is case-sensitive, so
			// "fantasy" and "Fantasy" are both kept.
			genreRaw = BookFileHelper.Sanitize(genreRaw).Trim();

			foreach (string genreRawChunk in genreRaw.Split(genreSeparators))
			{
				string genre = genreRawChunk.Trim();
				if (genre != "" && !Genres.Contains(genre))
				{
					Genres.Add(genre);
				}
			}
		}

		private static readonly char[] genreSeparators = { ';', ',' };

		private void NormalizeDatePublished()
		{
			if (DatePublished != null && DatePublished.Length > 0)
			{
				DateTime convertedDate;
				// A value that cannot be parsed is left exactly as given, so the manifest may hold
				// a date in any text form.
				if (DateTime.TryParse(DatePublished, out convertedDate))
				{
					DatePublished = convertedDate.ToString("yyyy-MM-dd");
				}
			}
		}

		private void AppendProperty(string propertyName, string propertyValue, bool isLast)
		{
			if (propertyValue == null)
			{
				propertyValue = "";
			}
			propertyValue = propertyValue.Trim();

			// Empty or whitespace-only values are omitted unless they are last. The last property
			// must still be written because it is the one that ends without a trailing comma.
			// Property names are written without escaping.
			if (isLast || propertyValue != "")
			{
				for (int i = 0; i < jsonLevel; i++)
				{
					stringBuilder.Append("    ");
				}
				stringBuilder.Append('"');
				stringBuilder.Append(propertyName);
				stringBuilder.Append('"');
				stringBuilder.Append(':');
				stringBuilder.Append('"');
				AppendEscapedJsonString(propertyValue);
				stringBuilder.Append('"');
				stringBuilder.AppendLine(isLast ? "" : ",");
			}
		}

		private void AppendEscapedJsonString(string value)
		{
			foreach (char c in value)
			{
				switch (c)
				{
					case '"': stringBuilder.Append("\\\""); break;
					case '\\': stringBuilder.Append("\\\\"); break;
					case '\n': stringBuilder.Append("\\n"); break;
					case '\r': stringBuilder.Append("\\r"); break;
					case '\t': stringBuilder.Append("\\t"); break;
					default:
						if (c < ' ')
						{
							stringBuilder.Append("\\u").Append(((int)c).ToString("x4"));
						}
						else
						{
							stringBuilder.Append(c);
						}
						break;
				}
			}
		}

		private void OpenArrayProperty(string propertyName)
		{
			for (int i = 0; i < jsonLevel; i++)
			{
				stringBuilder.Append("    ");
			}
			// The key is indented at the outer level before the level is raised, so the array
			// items sit one step deeper.
			jsonLevel++;
			stringBuilder.Append('"');
			stringBuilder.Append(propertyName);
			stringBuilder.Append('"');
			stringBuilder.Append(':');
			stringBuilder.AppendLine("[");
		}

		private void CloseArrayProperty(bool isLast)
		{
			// The level is lowered before indenting so that the closing bracket lines up with its
			// opening key.
			jsonLevel--;
			for (int i = 0; i < jsonLevel; i++)
			{
				stringBuilder.Append("    ");
			}
			stringBuilder.AppendLine(isLast ? "]" : "],");
		}

		private void OpenObject()
		{
			for (int i = 0; i < jsonLevel; i++)
			{
				stringBuilder.Append("    ");
			}
			stringBuilder.AppendLine("{");
			jsonLevel++;
		}

		private void CloseObject(bool isLast)
		{
			jsonLevel--;
			for (int i = 0; i < jsonLevel; i++)
			{
				stringBuilder.Append("    ");
			}
			stringBuilder.AppendLine(isLast ? "}" : "},");
		}

		private void AppendStringValue(string value, bool isLast)
		{
			// An empty value is skipped unless it is last. Genres added through AddGenre are never
			// empty.
			if (isLast || value != "")
			{
				if (value == null)
				{
					value = "";
				}
				for (int i = 0; i < jsonLevel; i++)
				{
					stringBuilder.Append("    ");
				}
				stringBuilder.Append('"');
				AppendEscapedJsonString(value);
				stringBuilder.Append('"');
				stringBuilder.AppendLine(isLast ? "" : ",");
			}
		}

		internal async Task StoreBookManifest(StorageFolder bookFolder)
		{
			NormalizeDatePublished();

			// If we have a local cover image, make sure it actually exists in the book folder.
			if (CoverPageImage != null && CoverPageImage.Length > 0)
			{
				String cid = "ms-appdata:///local/library/";
				int s = CoverPageImage.IndexOf('/', cid.Length) + 1;
				string coverFileName = CoverPageImage.Substring(s);
				if ((await BookFileHelper.OpenFileByPathAsync(bookFolder, coverFileName)) == null)
				{
					// If the cover image can not be found in the package, remove the reference to it.
					CoverPageImage = "";
				}
			}

			stringBuilder.Clear();
			jsonLevel = 0;
			// The top-level brace is written by hand, so every property starts one level deep.
			jsonLevel++;
			stringBuilder.AppendLine("{");
			// The manifest format version is the running app package's version.
			AppendProperty("manifestFormatVersion", Package.Current.Id.Version.ToString(), false);
			AppendProperty("packageFormat", PackageFormat, false);
			AppendProperty("sourceUrl", SourceUrl, false);
			AppendProperty("sourceFileName", SourceFileName, false);
			AppendProperty("externalCoverUrl", ExternalCoverUrl, false);
			AppendProperty("title", Title, false);
			AppendProperty("subtitle", Subtitle, false);
			AppendProperty("description", Description, false);
			AppendProperty("series", Series, false);
			AppendProperty("seriesNumber", SeriesNumber, false);
			AppendProperty("coverPageImage", CoverPageImage, false);
			AppendProperty("datePublished", DatePublished, false);
			AppendProperty("timeLoaded", TimeLoaded, false);
			AppendProperty("language", Language, false);
			AppendProperty("sourceLanguage", SourceLanguage, false);
			// Size is written through AppendProperty, so it appears as a quoted string rather than
			// a JSON number.
			AppendProperty("size", Size.ToString(), false);
			AppendProperty("tableOfContents", TableOfContents, false);

			OpenArrayProperty("authors");
			for (int i = 0; i < Authors.Count; i++)
			{
				Author author = Authors[i];
				author.EnsureName();
				OpenObject();
				if (author.Role != null && author.Role.Length > 0)
				{
					AppendProperty("role", author.Role, false);
				}

				if (author.Email != null && author.Email.Length > 0)
				{
					AppendProperty("email", author.Email, false);
				}

				// Name is passed as last so that it is always written and closes the object
				// without a comma. Role and email appear only when non-empty.
				AppendProperty("name", author.Name, true);
				// Only the final author object omits its trailing comma. An empty list yields an
				// empty array.
				CloseObject(i == Authors.Count - 1);
			}
			// The authors and genres arrays are followed by more properties, so they close with a
			// comma.
			CloseArrayProperty(false);

			OpenArrayProperty("genres");
			for (int i = 0; i < Genres.Count; i++)
			{
				string genre = Genres[i];
				AppendStringValue(genre, i == Genres.Count - 1);
			}
			CloseArrayProperty(false);

			OpenArrayProperty("sections");
			for (int i = 0; i < Sections.Count; i++)
			{
				string section = Sections[i];
				AppendStringValue(section, i == Sections.Count - 1);
			}
			// Sections is the final property, so its bracket has no comma before the closing
			// brace.
			CloseArrayProperty(true);

			jsonLevel--;
			stringBuilder.AppendLine("}");

			await BookFileHelper.CreateFileByPathAsync(bookFolder, "BookManifest.json", stringBuilder.ToString());
		}

	}
}
