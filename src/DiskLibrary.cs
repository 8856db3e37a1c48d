/*
 * Keeps the library in a local folder the user picks, and reads and deletes its books through the
 * Windows storage APIs. The chosen folder is saved in the app's future-access list, so later
 * sessions reopen it without a picker. Deletions are permanent and skip the recycle bin, and each
 * subfolder of the library is treated as a book folder.
 */
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Scriptorium
{
	// Local storage: file and folder management.

	sealed class DiskLibrary: ALibrary
	{
	/// <summary>
	/// The chosen library folder is saved in the future-access list under this key, so saving and
	/// reopening must use the same key.
	/// </summary>
	const string LibraryToken = "AlraRaReaderLibrary";

	internal DiskLibrary (CardTree2 cardTree, StorageFolder libraryFolder): base(cardTree, libraryFolder)
		{
		}

	/// <summary>
	/// When not attached, asks the user for a folder; if its name differs from libraryFolderName, a
	/// subfolder with that name is opened or created inside it, so picking Documents for the name
	/// Books gives Documents\Books. Returns an empty SFolder when nothing is picked, when the
	/// stored entry is missing, or when any step throws.
	/// </summary>
	internal override async Task<SFolder> OpenOrCreateLibrarySilentlyAsync (string libraryFolderName)
		{
			try {
				StorageFolder libraryFolder = null;
				if (!IsAttached)
				{
					var picker = new FolderPicker();
					picker.SuggestedStartLocation = PickerLocationId.Desktop;
					picker.FileTypeFilter.Clear();
					picker.FileTypeFilter.Add(".json");
					picker.ViewMode = PickerViewMode.List;
					StorageFolder folderSelected = await picker.PickSingleFolderAsync();
					if (folderSelected != null)
					{
						if (folderSelected.Name == libraryFolderName)
							libraryFolder = folderSelected;
						else
							libraryFolder = await folderSelected.CreateFolderAsync(libraryFolderName, CreationCollisionOption.OpenIfExists);
						StorageApplicationPermissions.FutureAccessList.AddOrReplace(LibraryToken, libraryFolder);
					}
				}
				else if (StorageApplicationPermissions.FutureAccessList.ContainsItem(LibraryToken))
					libraryFolder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(LibraryToken);

				if (libraryFolder != null && libraryFolder.Name == libraryFolderName)
					return new SFolder (this, libraryFolder);
				else
					return new SFolder();
				}
			catch (Exception e) { AnalyticsTracker.CountError(48); // cancel due to e.g. unauthorized disc
				return new SFolder(); }
			}

		internal override async Task UpdateStorageQuota ()
			{
				// Local disk has no quota to query, so a default quota object is assigned and the
				// method completes synchronously.
				libraryStorageQuota = new SLibraryStorageQuota();
			}

		internal override async Task DeleteFolderAsync(SFolder folder)
		{
			await folder.StorageFolder.DeleteAsync(StorageDeleteOption.PermanentDelete);
		}
		
		internal override async Task DeleteFileAsync(SFile file)
		{
			await file.StorageFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
		}

		internal override async Task<IEnumerable<object>> GetFolderItemsAsync(SFolder folder)
		{
			return await folder.StorageFolder.GetItemsAsync();
		}

		/// <summary>
		/// Only StorageFolder items give data; files return false with the defaults set below, and
		/// archivedBookSize stays 0 in every case.
		/// </summary>
		internal override bool GetBookFolderData(object item, out string folderName, out SFolder folder, out DateTime modificationTime, out long archivedBookSize)
		{
			folderName = null;
			folder = new SFolder();
			modificationTime = DateTime.MinValue;
			archivedBookSize = 0;

			if (item is StorageFolder nextFolder)
			{
				DateTime timeModified = DateTime.MinValue;
				// Reading the modification time needs an async call, and out parameters rule out
				// an async method, so the method blocks until that call completes.
				Task.Run(async () =>
					{
						var basicProperties = await ((IStorageItem)item).GetBasicPropertiesAsync();
						timeModified = basicProperties.DateModified.DateTime;
					}).Wait();
				folderName = nextFolder.Name;
				folder = new SFolder(this, nextFolder);
				modificationTime = timeModified;
			}
			return folderName != null;
		}
	}
}
