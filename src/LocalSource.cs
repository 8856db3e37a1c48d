using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
	/// <summary>
	/// Defines where an eBook originates from and which file we actually read data from.
	/// The sourceUrl is web url that describes where the file originated from if it wasn't loaded from a file directly.
	/// The file is the StorageFile we actually read from an use as a source to copy from.
	/// </summary>
	internal class LocalSource
	{
		internal readonly string SourceUrl;
		internal readonly StorageFile File;
		internal readonly string Mimetype;

		/// <summary>
		/// Defines the source of a eBook.
		/// </summary>
		/// <param name="sourceUrl">the web url that describes where the file originated from if it wasn't loaded from a file directly.</param>
		/// <param name="file">the StorageFile we actually read from an use as a source to copy from.</param>
		/// <param name="mimetype">the mime type of the file.</param>
		internal LocalSource(
			string sourceUrl,
			StorageFile file,
			string mimetype)
		{
			SourceUrl = sourceUrl;
			File = file;
			Mimetype = mimetype;
		}

		internal bool IsTemporary
		{
			get
			{
				// A source with a web URL is treated as a downloaded temporary file. Such a file
				// is deleted once it has been copied into the library.
				return SourceUrl != null && SourceUrl != "";
			}
		}

		/// <summary>
		/// Copies the source file to a local folder.
		/// </summary>
		/// <param name="destinationFolder">the folder to copy the source file to.</param>
		/// <returns>Possibly a reference to the just copied file, while removing the original one if necessary.</returns>
		internal async Task<LocalSource> CopySourceAsync(StorageFolder destinationFolder)
		{
			// The name is made valid before its length is checked, so the length calculation
			// matches the name that is actually used.
			string name = BookFileHelper.GetValidFileName(File.Name);

			// Calculate if this path and name is too long. If so, cut it down
			int tooLong =
				destinationFolder.Path.Length + 1 + name.Length - 259;	// Leaving room for a \0 character at the end of the path
			if (tooLong > 0)
			{
				// Characters are cut from the start of the name, which keeps the extension. If the
				// folder path alone is already too long, tooLong exceeds the name length and
				// Substring throws.
				name = name.Substring(tooLong);
			}

			StorageFile storedFile = await File.CopyAsync(destinationFolder, name);
			if (IsTemporary)
			{
				// The temporary original is deleted only after the copy has succeeded. If the copy
				// throws, the original is kept.
				await File.DeleteAsync();
			}
			return new LocalSource(SourceUrl, storedFile, Mimetype);
		}

	}
}
