using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
	/// <summary>
	/// General purpose abstraction of folder references.
	/// When useOneDrive is false, these are StorageFolder references.
	/// When useOneDrive is true, these are OneDriveItem references to a folder.
	/// </summary>
	internal struct SFolder
	{
		/// <summary>
		/// Kept so the folder can forward enumeration and deletion to the library that owns it.
		/// </summary>
		private readonly ALibrary library;

		// When useOneDrive is false:
		//		@folder is a StorageFolder object,
		//		folderPath is StorageFolder.Path.
		// When useOneDrive is true:
		//		@folder is a string: OneDriveItem.Id
		//		OneDriveFolderPath is built from the folder Id.
		//		Any path in OneDriveItem has the syntax me/drive/{folder1/folder2/file}
		// In both cases, this could be null, e.g. when the OneDrive object
		// corresponding to a folder is not known (because OneDrive has not been queried).
		private readonly object folder;

		// Construct a reference to a folder when useOneDrive is false.
		internal SFolder(ALibrary library, StorageFolder storageFolder)
		{
			this.library = library;
			// A default SFolder has both fields null, so IsNull is true and library calls on it
			// would fail.
			this.folder = storageFolder;
		}

		// Construct a reference to a folder when useOneDrive is true.
		internal SFolder(ALibrary library, OneDriveItem folderItem)
		{
			this.library = library;
			// The root folder is stored as the literal "me/drive/root" rather than an item Id. The
			// path properties below test for that literal.
			this.folder = folderItem.Id;
		}

		// Compare two folder references.
		// C# does not provide == operator for structs.
		// One can always be null, in which case it is equal to the other if that is also null.
		internal bool SameAs(SFolder that)
		{
			// In OneDrive mode two null Ids compare equal by string equality, matching the null
			// rule of the local branch.
			if (ALibrary.useOneDrive)
				return (string)this.folder == (string)that.folder;			// OneDriveItem.Id
			else
				return !this.IsNull && !that.IsNull
					? this.StorageFolder.Path == that.StorageFolder.Path
					: this.IsNull && that.IsNull;
		}

		// Test of the reference is null.
		internal bool IsNull => this.folder == null;

		// Get the StorageFolder of the reference when useOneDrive is false.
		internal StorageFolder StorageFolder => (StorageFolder)this.folder;

		/// <summary>
		/// Returns the OneDrive path to the children of the root folder
		/// or of the folder with an assumed OneDrive Id.
		/// </summary>
		internal string OneDriveFolderChildrenPath =>
		(string)this.folder == "me/drive/root"
			? "me/drive/root/children"
			: "me/drive/items/" + this.folder + "/children";      // this.OneDrive.Id

		/// <summary>
		/// Returns the OneDrive path to the root folder itself
		/// or to the folder with an assumed OneDrive Id.
		/// </summary>
		internal string OneDriveFolderPath =>
			(string)this.folder == "me/drive/root"
				? "me/drive/root"
				: "me/drive/items/" + this.folder;    // this.OneDrive.Id

		/// <summary>
		/// Returns the OneDrive path to the content of the specified file in this folder.
		/// </summary>
		/// <param name="fileName">the filename in the path</param>
		internal string GetOneDriveFileContentPath(string fileName) =>
			this.OneDriveFolderPath + ":/" + Uri.EscapeDataString(fileName) + ":/content";

		/// <summary>
		/// Returns the OneDrive path to the specified item in this folder.
		/// </summary>
		/// <param name="itemName">the item name in the path</param>
		internal string GetOneDriveFolderItemPath(string itemName) =>
			this.OneDriveFolderPath + ":/" + Uri.EscapeDataString(itemName);


		// Returns an enumerator of folders in the library, given this folder as the library.
		internal Task<IEnumerable<object>> GetBookFoldersAsync() =>
			this.library.GetFolderItemsAsync(this);

		// Deletes this folder from the library.
		internal async Task DeleteFolderAsync() =>
			await this.library.DeleteFolderAsync(this);
	}
}
