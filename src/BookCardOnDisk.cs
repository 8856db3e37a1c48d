/*
 * A book card whose book folder sits in a disk library is mapped onto file and folder calls
 * through Windows.Storage. Scanning the book folder finds the metadata, manifest and marks files
 * by name and keeps them as SFile handles for later reads. A text write first calls
 * DetectChangesFromOtherDevicesAsync, then writes, remaps the file and touches the folder so its
 * modified time moves, and that time is recorded with SetTimeModified. The copy methods return
 * byte counts, summed recursively for folder trees.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
    internal sealed class BookCardOnDisk : ABookCard
    {
        #region construction
        internal BookCardOnDisk(DiskLibrary library, string key) : base(library, key)
        {

        }
        #endregion construction

        #region Library
        /// <summary>
        /// Only these three exact names are recorded, and any other file leaves the fields
        /// unchanged. A later call for the same name replaces the earlier handle.
        /// </summary>
        private void StoreLibraryFileMapping(StorageFile storageFile)
        {
            switch (storageFile.Name)
            {
                case "BookMetadata.json": libraryBookMetadata = new SFile(storageFile); break;
                case "BookManifest.json": libraryBookManifest = new SFile(storageFile); break;
                case "Marks.json": libraryMarks = new SFile(storageFile); break;
            }
        }

        /// <summary>
        /// The folder's modified time comes from the DateTimeOffset's DateTime, so the offset is
        /// dropped. When setToTimeModified is true the value is also stored on the card.
        /// </summary>
        internal override async Task<DateTime> GetTimeStampAsync(bool setToTimeModified)
        {
            Windows.Storage.FileProperties.BasicProperties properties = await libraryBookFolder.StorageFolder.GetBasicPropertiesAsync();
            DateTime dateModified = properties.DateModified.DateTime;
            if (setToTimeModified) SetTimeModified(dateModified, false);
            return dateModified;
        }

        /// <summary>
        /// Creating and deleting a throwaway file changes the folder's modified time so other
        /// devices see the book as changed. The recorded time is the one read after the touch.
        /// </summary>
        internal override async Task TouchBookFolderAsync()
        {
            // ReplaceExisting means an existing file with this name is replaced instead of making
            // the create call fail. PermanentDelete removes the file without sending it to the
            // recycle bin.
            var bookFolderDummyFile = await libraryBookFolder.StorageFolder.CreateFileAsync("Dummy.Dummy.tmp", CreationCollisionOption.ReplaceExisting);
            await bookFolderDummyFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
            Windows.Storage.FileProperties.BasicProperties properties = await libraryBookFolder.StorageFolder.GetBasicPropertiesAsync();
            var dateModified = properties.DateModified.DateTime;
            SetTimeModified(dateModified, false);
        }

        internal override async Task<bool> EnsureCardToLibraryMappingAsync()
        {
            // Once the manifest is mapped this returns true without a rescan, and the metadata
            // mapping is not checked again.
            if (!libraryBookManifest.IsNull) return true;
            if (libraryBookFolder.IsNull) return false;
            // Only top-level files are passed to the mapping. Subfolders are skipped.
            var items = await libraryBookFolder.StorageFolder.GetItemsAsync();
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is StorageFile storageFile) StoreLibraryFileMapping(storageFile);
            }
            // The marks file is optional here, but the manifest and the metadata must both be
            // found.
            if (!libraryBookManifest.IsNull && !libraryBookMetadata.IsNull) return true;
            return false;
        }

        internal override async Task<string> ReadTextFromLibraryAsync(SFile file)
        {
            return await Windows.Storage.FileIO.ReadTextAsync(file.StorageFile);
        }

        internal override async Task<UInt64> WriteTextFileToLibraryAsync(string fileName, string text, ALibrary Library)
        {
            // The check for changes from other devices runs before anything is written.
            await DetectChangesFromOtherDevicesAsync(fileName, Library);
            var storageItem = await libraryBookFolder.StorageFolder.TryGetItemAsync(fileName);
            var storageFile = (StorageFile?)storageItem;
            if (storageFile == null)
            {
                storageFile = await libraryBookFolder.StorageFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
            }
            await Windows.Storage.FileIO.WriteTextAsync(storageFile, text);
            // Remapping makes a newly created metadata, manifest or marks file the cached handle.
            StoreLibraryFileMapping(storageFile);
            // The folder is touched after the write, so the recorded time reflects this write.
            await TouchBookFolderAsync();
            // This is the character count of the string, which can differ from the byte size
            // stored on disk for non-ASCII text.
            return (UInt64)text.Length;
        }

        internal override async Task<UInt64> CopyFileToLibraryAsync(SFolder folder, string fileName, StorageFolder sourceFolder)
        {
            // The size is read from the source before the copy, and a missing source file yields
            // 0. The folder argument is the destination.
            var item = await sourceFolder.TryGetItemAsync(fileName);
            UInt64 size;
            size = 0;
            var file = (StorageFile?)item;
            if (file != null)
            {
                var properties = await file.GetBasicPropertiesAsync();
                size = properties.Size;
                var storageFile = await file.CopyAsync(folder.StorageFolder, fileName, NameCollisionOption.ReplaceExisting);
                StoreLibraryFileMapping(storageFile);
            }
            return size;
        }

        internal override async Task<UInt64> CopyFileToDeviceAsync(SFolder parentFolder, SFile file, string fileName, StorageFolder targetFolder)
        {
            UInt64 size;
            size = 0;
            // With no handle given, the file is looked up by name in parentFolder. If it is still
            // missing, the method returns 0.
            if (file.IsNull)
            {
                var item = await parentFolder.StorageFolder.TryGetItemAsync(fileName);
                file = new SFile((StorageFile?)item);
            }
            if (!file.IsNull)
            {
                var storageFile = await file.StorageFile.CopyAsync(targetFolder, fileName, NameCollisionOption.ReplaceExisting);
                var properties = await storageFile.GetBasicPropertiesAsync();
                size = properties.Size;
            }
            return size;
        }

        /// <summary>
        /// Subfolders are recreated with ReplaceExisting and filled recursively, and only file
        /// sizes are counted. For example, a 10-byte file plus a subfolder holding a 5-byte file
        /// returns 15.
        /// </summary>
        internal override async Task<UInt64> CopyFolderItemsFromLibraryAsync(SFolder sourceFolder, StorageFolder targetFolder)
        {
            var items = await sourceFolder.StorageFolder.GetItemsAsync();
            UInt64 size;
            size = 0;
            foreach (var item in items)
            {
                if (item is StorageFolder itemFolder)
                {
                    var newFolder = await targetFolder.CreateFolderAsync(item.Name, CreationCollisionOption.ReplaceExisting);
                    UInt64 folderSize = size;
                    UInt64 itemSize = await CopyFolderItemsFromLibraryAsync(new SFolder(Library, itemFolder), newFolder);
                    size = folderSize + itemSize;
                }
                else
                {
                    UInt64 itemSize = size;
                    UInt64 fileSize = await CopyFileToDeviceAsync(sourceFolder, new SFile((StorageFile)item), item.Name, targetFolder);
                    size = itemSize + fileSize;
                }
            }
            return size;
        }

        /// <summary>
        /// This copy is not recursive, so subfolders are skipped. The extension test lowercases
        /// both sides, so ".JPG" matches "photo.jpg", and a null extension copies every file.
        /// </summary>
        internal override async Task<UInt64> CopyFolderFilesFromLibraryAsync(SFolder sourceFolder, StorageFolder targetFolder, string? fileExtension)
        {
            var items = await sourceFolder.StorageFolder.GetItemsAsync();
            UInt64 size;
            size = 0;
            foreach (var item in items)
            {
                if ((item is StorageFile) && (fileExtension == null || item.Name.ToLower().EndsWith(fileExtension.ToLower())))
                {
                    UInt64 itemSize = size;
                    UInt64 fileSize = await CopyFileToDeviceAsync(sourceFolder, new SFile((StorageFile)item), item.Name, targetFolder);
                    size = itemSize + fileSize;
                }
            }
            return size;
        }

        internal override async Task<SFolder> GetFolderAsync(SFolder parentFolder, string folderName)
        {
            // Unlike the TryGetItemAsync lookups elsewhere, StorageFolder.GetFolderAsync throws
            // when the folder is absent.
            return new SFolder(Library, await parentFolder.StorageFolder.GetFolderAsync(folderName));
        }

        internal override async Task<SFile> GetFileAsync(SFolder parentFolder, string fileName)
        {
            // StorageFolder.GetFileAsync throws when the file is absent instead of returning null.
            StorageFile sFile = await parentFolder.StorageFolder.GetFileAsync(fileName);
            return new SFile(sFile);
        }

        internal override async Task<SFolder> CreateFolderAsync(SFolder parentFolder, string folderName, CreationCollisionOption creationOption)
        {
            return new SFolder(Library, await parentFolder.StorageFolder.CreateFolderAsync(folderName, creationOption));
        }

        internal override async Task CompleteBookFolderCreationInLibraryAsync(CardTree2 cardTree, SFolder libraryBookFolder, string finalName)
        {
            // FailIfExists makes the rename throw if finalName is taken, so the field update, the
            // upload flag and the validation below do not run.
            await libraryBookFolder.StorageFolder.RenameAsync(finalName, NameCollisionOption.FailIfExists);
            Windows.Storage.FileProperties.BasicProperties properties = await libraryBookFolder.StorageFolder.GetBasicPropertiesAsync();
            DateTime dateModified = properties.DateModified.DateTime;
            SetTimeModified(dateModified, false);
            // The card's field is switched to the renamed folder only after the rename and the
            // timestamp read have succeeded.
            this.libraryBookFolder = libraryBookFolder;
            WasUploadedToCloud = true;
            cardTree.ValidateCardOnDevice(this);
        }

        internal override async Task InvalidateBookFolderInLibraryAsync(CardTree2 cardTree, string invalidationExtension)
        {
            // The folder is renamed to Key plus the extension, and ReplaceExisting overwrites any
            // folder already carrying that name. The card is then removed from the deck and
            // updated on the device with false.
            await libraryBookFolder.StorageFolder.RenameAsync(Key + invalidationExtension, NameCollisionOption.ReplaceExisting);
            cardTree.CardDeck.RemoveCard(this);
            cardTree.UpdateCardOnDevice(this, false);
        }
        #endregion library
    }
}
