using Windows.Storage;

namespace Scriptorium
{
	/// <summary>
	/// General purpose abstraction of a file reference.
	/// When useOneDrive is false (still testing local library access),
	/// this points to a file in the roaming storage folder,
	/// and the object is effectively a StorageFile reference.
	/// When useOneDrive is true, this points to a file in the OneDrive Scriptorium program folder,
	/// and the object is effectively a OneDriveItem reference.
	/// </summary>
	internal struct SFile
	{
		// When useOneDrive is false:
		//		@file is a StorageFile object,
		//		filename is StorageFile.Path.
		// When useOneDrive is true:
		//		@file is a string: OneDriveItem.Id
		//		OneDriveFilePath is built from the file Id.
		//		Any path in OneDriveItem has the syntax me/drive/{folder1/folder2/file}
		// In both cases, this could be null, e.g. when the OneDrive object
		// corresponding to a folder is not known (because OneDrive has not been queried).
		private readonly object file;

		// Construct a reference to a file when useOneDrive is false.
		internal SFile(StorageFile storageFile)
		{
			// Only the StorageFile is kept. Path, when needed, is read from it on demand rather
			// than stored.
			this.file = storageFile;
		}

		// Construct a reference to a file when useOneDrive is true.
		internal SFile(OneDriveItem item)
		{
			// Only the Id is kept, not the item. Two references to the same OneDrive item compare
			// equal through this string.
			this.file = item.Id;
		}

		// Compare two file references.
		// C# does not provide == operator for structs.
		// One can always be null, in which case it is equal to the other if that is also null.
		internal bool SameAs(SFile that)
		{
			// The branch is chosen by the global mode, not by what this instance holds. A struct
			// built in the other mode would fail its cast here.
			if (ALibrary.useOneDrive)
				return (string)this.file == (string)that.file;			// OneDriveItem.Id
			else
				return !this.IsNull && !that.IsNull
					? this.StorageFile.Path == that.StorageFile.Path
					: this.IsNull && that.IsNull;
		}

		// Test of the reference is null.
		internal bool IsNull => this.file == null;

		// Get the StorageFile of the reference when useOneDrive is false.
		internal StorageFile StorageFile => (StorageFile)this.file;

		// Get the filename of the reference when useOneDrive is true.
		internal string OneDriveFilePath => "me/drive/items/" + (string)this.file;		// OneDriveItem.Id

		// Get the filename to upload new content when useOneDrive is true
		internal string OneDriveFileContentPath => this.OneDriveFilePath + "/content";
	}
}
