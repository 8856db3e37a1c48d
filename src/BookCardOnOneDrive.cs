/*
 * Connects a book card to a OneDrive-backed library and moves its text and files between the
 * device's storage folders and the cloud. The card finds its book folder under the library root by
 * its key and keeps handles to the folder and to its metadata, manifest and marks files. Those
 * handles are shared state: every upload stores the item the service returns, and a missing folder
 * clears them. Text writes run in a fixed order: check for changes made on other devices, upload,
 * remap the file, then touch the folder. The folder's UpdatedTime from the service serves as the
 * card's timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Scriptorium
{
    sealed class BookCardOnOneDrive : ABookCard
    {
        internal BookCardOnOneDrive(OneDriveLibrary library, string key) : base(library, key)
        { }

        /// <summary>
        /// Casts the base Library back to the OneDriveLibrary the constructor receives, so
        /// OneDrive-specific calls are reachable.
        /// </summary>
        private OneDriveLibrary library { get { return (OneDriveLibrary)this.Library; } }

        /// <summary>
        /// Only the three known file names update a handle; other items are ignored, and a later
        /// item with the same name overwrites the earlier handle.
        /// </summary>
        private void StoreLibraryFileMapping(OneDriveItem item)
        {
            switch (item.Name)
            {
                case "BookMetadata.json":
                this.libraryBookMetadata = new SFile(item);
                break;
                case "BookManifest.json":
                this.libraryBookManifest = new SFile(item);
                break;
                case "Marks.json":
                this.libraryMarks = new SFile(item);
                break;
            }
        }

        /// <summary>
        /// Asks the service for the book folder's current UpdatedTime and can also record it as the
        /// card's modified time.
        /// </summary>
        internal override async Task<DateTime> GetTimeStampAsync(bool setToTimeModified)
        {
            DateTime ret;
            try
            {
                OneDriveItem oneDriveItem = await this.library.GetFolderProperties(this.libraryBookFolder);
                DateTime timeModified = oneDriveItem.UpdatedTime;
                if (setToTimeModified)
                {
                    this.SetTimeModified(timeModified, true);
                }
                ret = timeModified;
            }
            catch (LibraryException ex)
            {
                // A resource_not_found error means the book folder no longer exists, so the card's
                // library mapping is cleared before the error is passed on to the caller.
                if (ex.ErrorCode == "resource_not_found")
                {
                    this.ClearLibraryMapping();
                }
                throw;
            }

            return ret;
        }

        internal override async Task TouchBookFolderAsync()
        {
            // The tick count stored in the description property only forces a change, so the
            // service advances UpdatedTime; the card then takes that time so it matches the
            // library.
            OneDriveItem oneDriveItem = await this.library.ChangeFolderPropertyAsync(this.libraryBookFolder, "description", DateTime.Now.Ticks.ToString());
            this.SetTimeModified(oneDriveItem.UpdatedTime, true);
        }

        /// <summary>
        /// Returns true at once if the manifest handle is already known. Otherwise it looks up the
        /// folder named by the key, returning false if none exists. It then lists the folder to
        /// fill the file handles and succeeds only if both the manifest and the metadata were
        /// found; marks are optional.
        /// </summary>
        internal override async Task<bool> EnsureCardToLibraryMappingAsync()
        {
            bool ret = true;

            if (this.libraryBookManifest.IsNull)
            {
                if (this.libraryBookFolder.IsNull)
                {
                    OneDriveItem oneDriveItem = await this.library.GetFolderItemByNameAsync(this.library.LibraryRootFolder, this.Key);
                    if (oneDriveItem != null)
                    {
                        this.libraryBookFolder = new SFolder(this.library, oneDriveItem);
                    }
                    else
                    {
                        ret = false;
                    }
                }

                if (ret == true)
                {
                    // The cast needs the listing to be a List at runtime, or it throws.
                    List<OneDriveItem> oneDriveItemContents = (List<OneDriveItem>) await this.library.GetFolderItemsAsync(this.libraryBookFolder);
                    for (int idx = 0; idx < oneDriveItemContents.Count; ++idx)
                    {
                        OneDriveItem item = oneDriveItemContents[idx];
                        this.StoreLibraryFileMapping(item);
                    }

                    ret = ((!this.libraryBookManifest.IsNull) && (!this.libraryBookMetadata.IsNull));
                }
            }

            return ret;
        }

        internal override async Task<string> ReadTextFromLibraryAsync(SFile file)
        {
            return await this.library.GetTextAsync(file.OneDriveFileContentPath);
        }

        internal override async Task<ulong> WriteTextFileToLibraryAsync(string fileName, string text, ALibrary Library)
        {
            try
            {
                // Runs before the upload so that changes from other devices are seen before this
                // device overwrites the file.
                await this.DetectChangesFromOtherDevicesAsync(fileName, Library);

                // PutTextAsync returns JSON describing the uploaded item; parsing it gives the
                // handle of the new file version.
                OneDriveItem oneDriveItemFromLibraryFile = OneDriveItem.Read(new JsonParser(new StringReader(await this.library.PutTextAsync(this.libraryBookFolder, fileName, text))));
                this.StoreLibraryFileMapping(oneDriveItemFromLibraryFile);
                await this.TouchBookFolderAsync();
            }
            catch (Exception)
            {
                // Failures are counted and rethrown unchanged, so callers still see the original
                // exception.
                AnalyticsTracker.CountError(119);
                throw;
            }


            // This is the string's character count, which can differ from the number of bytes
            // stored.
            return (ulong) text.Length;
        }

        internal override async Task<ulong> CopyFileToLibraryAsync(SFolder folder, string fileName, StorageFolder sourceFolder)
        {
            ulong fileSize = 0;
            // TryGetItemAsync yields null for a missing name, so a missing source returns 0 and
            // uploads nothing.
            IStorageItem item = await sourceFolder.TryGetItemAsync(fileName);
            StorageFile file = (StorageFile) item;
            if (file != null)
            {
                fileSize = (await file.GetBasicPropertiesAsync()).Size;

                OneDriveItem oneDriveItemFromLibraryFile = OneDriveItem.Read(new JsonParser(new StringReader(await this.library.PutFileAsync(folder, fileName, file))));
                this.StoreLibraryFileMapping(oneDriveItemFromLibraryFile);
            }

            return fileSize;
        }

        internal override async Task<ulong> CopyFileToDeviceAsync(SFolder parentFolder, SFile file, string fileName, StorageFolder targetFolder)
        {
            ulong fileSize = 0;

            // Without a handle, the file is looked up by name in parentFolder; if it is still not
            // found, no target file is created and 0 is returned.
            if (file.IsNull)
            {
                OneDriveItem oneDriveItem = await this.library.GetFolderItemByNameAsync(parentFolder, fileName);
                if (oneDriveItem != null)
                {
                    file = new SFile(oneDriveItem);
                }
            }

            if (!file.IsNull)
            {
                Stream sourceStream = await this.library.GetStreamAsync(file);
                using (sourceStream)
                {
                    // Any existing device file with this name is overwritten.
                    StorageFile targetFile = await targetFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
                    using (Stream targetStream = await targetFile.OpenStreamForWriteAsync())
                    {
                        int fileBytesRead;
                        // Copies in 1024-byte chunks and writes only the bytes actually read. For
                        // example, a 2500-byte stream reads 1024, 1024, 452 and then 0, stopping
                        // with fileSize 2500.
                        do
                        {
                            Byte[] fileBits = new Byte[1024];
                            fileBytesRead = sourceStream.Read(fileBits, 0, 1024);
                            await targetStream.WriteAsync(fileBits, 0, fileBytesRead);
                            fileSize += (ulong) fileBytesRead;
                        } while (sourceStream.CanRead && fileBytesRead > 0);
                    }
                }
            }

            return fileSize;
        }

        /// <summary>
        /// Copies depth-first: each subfolder is recreated on the device, replacing any folder
        /// already there, and then filled recursively. Items that are neither files nor folders are
        /// skipped, and the result sums the bytes of every copied file.
        /// </summary>
        internal override async Task<ulong> CopyFolderItemsFromLibraryAsync(SFolder sourceFolder, StorageFolder targetFolder)
        {
            ulong totalBytesCopied = 0;
            List<OneDriveItem> libraryFolderItems = (List<OneDriveItem>) await this.library.GetFolderItemsAsync(sourceFolder);
            for (int idx = 0; idx < libraryFolderItems.Count; idx++)
            {
                OneDriveItem oneDriveItemInLibrary = libraryFolderItems[idx];
                string itemName = oneDriveItemInLibrary.Name;
                if (oneDriveItemInLibrary.IsFolder)
                {
                    StorageFolder subfolder = await targetFolder.CreateFolderAsync(itemName, CreationCollisionOption.ReplaceExisting);

                    totalBytesCopied += await this.CopyFolderItemsFromLibraryAsync(new SFolder(this.Library, oneDriveItemInLibrary), subfolder);
                }
                else if (oneDriveItemInLibrary.IsFile)
                {
                    totalBytesCopied += await this.CopyFileToDeviceAsync(sourceFolder, new SFile(oneDriveItemInLibrary), itemName, targetFolder);
                }
            }

            return totalBytesCopied;
        }

        /// <summary>
        /// Copies only the direct files of the folder, not its subfolders. A null extension matches
        /// every file, and matching ignores case, so ".JSON" matches "marks.json".
        /// </summary>
        internal override async Task<ulong> CopyFolderFilesFromLibraryAsync(SFolder sourceFolder, StorageFolder targetFolder, string fileExtension)
        {
            ulong totalBytesCopied = 0;
            List<OneDriveItem> libraryFolderItems = (List<OneDriveItem>) await this.library.GetFolderItemsAsync(sourceFolder);
            for (int idx = 0; idx < libraryFolderItems.Count; idx++)
            {
                OneDriveItem oneDriveItemInLibrary = libraryFolderItems[idx];
                string itemName = oneDriveItemInLibrary.Name;
                if (oneDriveItemInLibrary.IsFile && ((fileExtension == null) || itemName.ToLower().EndsWith(fileExtension.ToLower())))
                {
                    totalBytesCopied += await this.CopyFileToDeviceAsync(sourceFolder, new SFile(oneDriveItemInLibrary), itemName, targetFolder);
                }
            }

            return totalBytesCopied;
        }

        /// <summary>
        /// The lookup result is wrapped even when it is null, so callers must check the returned
        /// folder.
        /// </summary>
        internal override async Task<SFolder> GetFolderAsync(SFolder parentFolder, string folderName)
        {
            OneDriveItem oneDriveItem = await this.library.GetFolderItemByNameAsync(parentFolder, folderName);
            return new SFolder(this.Library, oneDriveItem);
        }

        internal override async Task<SFile> GetFileAsync(SFolder parentFolder, string fileName)
        {
            OneDriveItem oneDriveItem = await this.library.GetFolderItemByNameAsync(parentFolder, fileName);
            return new SFile(oneDriveItem);
        }

        /// <summary>
        /// Creation errors are counted. They are rethrown unless the option is ReplaceExisting, in
        /// which case the existing folder is deleted and created again.
        /// </summary>
        internal override async Task<SFolder> CreateFolderAsync(SFolder parentFolder, string folderName, CreationCollisionOption creationOption)
        {
            OneDriveItem oneDriveItem = null;
            
            try
            {
                oneDriveItem = await this.library.CreateFolderAsync(parentFolder, folderName);
            }
            catch (LibraryException)
            {
                AnalyticsTracker.CountError(109);
                if (creationOption != CreationCollisionOption.ReplaceExisting)
                {
                    throw;
                }
            }

            // Reached after a swallowed error or when creation returned null; either way the
            // folder of that name is replaced.
            if (oneDriveItem == null)
            {
                SFolder targetFolder = await this.GetFolderAsync(parentFolder, folderName);
                await this.library.DeleteFolderAsync(targetFolder);
                oneDriveItem = await this.library.CreateFolderAsync(parentFolder, folderName);
            }

            return new SFolder(this.Library, oneDriveItem);
        }

        /// <summary>
        /// The rename to the final name happens first, so the card adopts the folder, marks itself
        /// uploaded and is validated on the device only after the rename succeeds.
        /// </summary>
        internal override async Task CompleteBookFolderCreationInLibraryAsync(CardTree2 cardTree, SFolder libraryBookFolder, string finalName)
        {
            OneDriveItem oneDriveItem = await this.library.ChangeFolderPropertyAsync(libraryBookFolder, "name", finalName);
            this.SetTimeModified(oneDriveItem.UpdatedTime, true);
            this.libraryBookFolder = libraryBookFolder;
            this.WasUploadedToCloud = true;
            cardTree.ValidateCardOnDevice(this);
        }

        /// <summary>
        /// Renaming the folder to the key plus the extension stops later lookups by key from
        /// finding it. The card then leaves the deck and is updated on the device without being
        /// dealt.
        /// </summary>
        internal override async Task InvalidateBookFolderInLibraryAsync(CardTree2 cardTree, string invalidationExtension)
        {
            await this.library.ChangeFolderPropertyAsync(this.libraryBookFolder, "name", this.Key + invalidationExtension);
            cardTree.CardDeck.RemoveCard(this);
            cardTree.UpdateCardOnDevice(this, dealCard: false);
        }
    }
}
