/*
 * Imports books into the app's library and provides the file, path and download helpers that
 * import uses. UnpackBook copies a source file into a new working folder and reads it into memory.
 * It keys the book by the MD5 hex of those bytes, or by a key the caller passes in. A folder
 * already named by that key is reused if it still loads. Otherwise CreateBookContainer classifies
 * the bytes by mimetype, MOBI structure or ZIP contents, a matching converter fills the folder,
 * and the folder is renamed to the key. Other members resolve slash-separated paths inside
 * StorageFolders, download over HTTP with caching disabled, derive mimetypes and file names, and
 * recognise key and working folder names.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.System;
using Windows.System.Profile;
using Windows.UI.Core;

namespace Scriptorium
{
    /// <summary>
    /// Only static members, so no instance is needed; the public members use [In] and
    /// IAsyncOperation, which keeps them usable from a Windows Runtime component surface.
    /// </summary>
    public sealed class BookFileHelper
    {
        /// <summary>
        /// 1024 * 100 * 24 = 2,457,600 bytes per read when CreateFileByPathAsync copies an input
        /// stream.
        /// </summary>
        internal const int BufferSize = 1024 * 100 * 24;   // Читаем файл блоками по 2.5 мегабайта

        /// <summary>
        /// Mimetype strings produced by GetMimetypeFromFileName and CreateBookContainer and
        /// switched on in UnpackBook; the "+zip" variants mark a format that arrived wrapped in a
        /// ZIP archive.
        /// </summary>
        internal const string mimeBmp = "image/bmp";
        internal const string mimeBmpWin = "image/x-windows-bmp";
        internal const string mimeGif = "image/gif";
        internal const string mimeJpeg = "image/jpeg";
        internal const string mimeJpg = "image/jpg";
        internal const string mimePng = "image/png";
        internal const string mimeSvg = "image/svg+xml";
        internal const string mimeMobiHtml = "text/x-oeb1-document";
        internal const string mimeDTBook = "application/x-dtbook+xml";
        internal const string mimeCss = "text/css";
        internal const string mimeXml = "application/xml";
        internal const string mimeNcx = "application/x-dtbncx+xml";
        internal const string mimePdf = "application/pdf";
        internal const string mimePdfZip = "application/pdf+zip";
        internal const string mimeEPubZip = "application/epub+zip";
        internal const string mimeMobi = "application/x-mobipocket-ebook";
        internal const string mimeZip = "application/zip";
        internal const string mimeOctet = "application/octet-stream";
        internal const string mimeXhtml = "application/xhtml+xml";
        internal const string mimeXhtmlZip = "application/xhtml+zip";
        internal const string mimeHtml = "text/html";
        internal const string mimeHtmlZip = "application/html+zip";
        internal const string mimeRtf = "text/rtf";
        internal const string mimeRtfZip = "application/rtf+zip";
        internal const string mimeFb2 = "application/fb2+xml";
        internal const string mimeFb2Zip = "application/fb2+zip";
        internal const string mimeTxt = "text/plain";
        internal const string mimeTxtZip = "application/txt+zip";
        internal const string mimeTtf = "application/x-font-ttf";
        internal const string mimeOtf = "application/x-font-opentype";

        /// <summary>
        /// GetCoverImageFileName prefixes file names with this, giving an ms-appdata URI into the
        /// local library folder whose folder segment is a 'B' followed by 18 digits, the same shape
        /// IsTimeLoadedKey accepts.
        /// </summary>
        internal const string BookKeyPlaceholder = "ms-appdata:///local/library/B000000000000000000/";

        /// <summary>
        /// Base name that BuildExternalCoverImageName gives a downloaded cover, with only the
        /// extension taken from the cover URL.
        /// </summary>
        internal const string ExternalCoverFileName = "ExternalCover";

        /// <summary>
        /// Extensions matched as lowercase suffixes by IsBookFileName; ".zip" also covers names
        /// such as "book.fb2.zip".
        /// </summary>
        static string[] knownBookFileTypes = {
            ".epub", ".fb2", ".zip", ".mobi", ".prc", ".azw", ".azw3", ".azw4", ".pdf", ".txt"
        };

        /// <summary>
        /// Expects a data URI ("...;base64,&lt;data&gt;") and decodes only the part after the first
        /// comma; with no comma IndexOf gives -1, so the offset becomes 0 and the whole string is
        /// decoded as base64.
        /// </summary>
        internal static async Task SaveImageAsync(StorageFolder bookFolder, string fileName, string imageData)
        {
            var prefixIndex = imageData.IndexOf(',') + 1;
            var imageBytes = Convert.FromBase64String(imageData.Substring(prefixIndex));
            await SaveImageAsync(bookFolder, fileName, imageBytes, imageBytes.Length);
        }

        /// <summary>
        /// Writes the bytes through CreateFileByPathAsync, so fileName may contain subfolders,
        /// which are created, and an existing file of that name is replaced.
        /// </summary>
        internal static async Task SaveImageAsync(StorageFolder bookFolder, string fileName, byte[] imageData, int imageDataSize)
        {
            await CreateFileByPathAsync(bookFolder, fileName, imageData);
        }

        /// <summary>
        /// MD5 over the whole buffer, hex-encoded, giving a 32-character string; UnpackBook uses it
        /// as the book's folder name, and IsMd5Key checks that shape.
        /// </summary>
        internal static string ComputeBookKey(IBuffer bookFileBytes)
        {
            var buffer = HashAlgorithmProvider.OpenAlgorithm("MD5").HashData(bookFileBytes);
            return CryptographicBuffer.EncodeToHexString(buffer);
        }

        /// <summary>
        /// Hashes the UTF-8 text "user/productName" with the same MD5-to-hex routine used for book
        /// keys, so the result is also 32 hex characters.
        /// </summary>
        public static string GetString([In] string user, [In] string productName)
        {
            var buffer = CryptographicBuffer.ConvertStringToBinary(user + "/" + productName, BinaryStringEncoding.Utf8);
            return ComputeBookKey(buffer);
        }

        /// <summary>
        /// AsyncInfo.Run adapts the Task to IAsyncOperation&lt;bool&gt;, the async type a public
        /// Windows Runtime member can return.
        /// </summary>
        public static IAsyncOperation<bool> GenerateLocalSettingsFile([In] string productName)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(ct => GenerateLocalSettingsFileAsync(productName));
        }

        private async static Task<bool> GenerateLocalSettingsFileAsync(string productName)
        {
            return true;
        }

        /// <summary>
        /// Accepts exactly 32 characters, each a lowercase a-f or a digit; uppercase hex is
        /// rejected. The literal is only used for its length.
        /// </summary>
        internal static bool IsMd5Key(string folderName)
        {
            if (folderName.Length != "a7fc83a2e33e6d11b34fbcf26796f5f3".Length)
                return false;
            for (int i = 0; i < folderName.Length; i++)
            {
                var c = folderName[i];
                if ('a' <= c && c <= 'f')
                    continue;
                if ('0' <= c && c <= '9')
                    continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// True for a 19-character name starting with 'B', the shape of "B" plus a present-day
        /// 18-digit tick count. UnpackBook's working folders add ".tmp" and so fail this check
        /// while in progress.
        /// </summary>
        internal static bool IsTimeLoadedKey(string folderName)
        {
            return (folderName != null && folderName.Length == "B635349224228035830".Length && folderName[0] == 'B');
        }

        /// <summary>
        /// Case-insensitive suffix test; UnpackBook's working folder and a key folder renamed with
        /// useTemporaryExt both end in ".tmp" and count as unusable here.
        /// </summary>
        internal static bool IsUnusableFolder(string folderName)
        {
            folderName = folderName.ToLower();
            return folderName.EndsWith(".tmp") || folderName.EndsWith(".deleted") || folderName.EndsWith(".err");
        }

        public static string[] KnownBookFileTypes
        {
            get { return knownBookFileTypes; }
        }

        /// <summary>
        /// Lowercases the name first, so "Book.EPUB" matches; the first matching suffix ends the
        /// loop.
        /// </summary>
        internal static bool IsBookFileName(string fileName)
        {
            fileName = fileName.ToLower();
            for (int i = 0; i < knownBookFileTypes.Length; i++)
                if (fileName.EndsWith(knownBookFileTypes[i]))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns null unchanged. Example: "a\r\nb" becomes "a\r b" after the newline swap, and
        /// the \r is then removed by the control-character strip, giving "a b".
        /// </summary>
        internal static string Sanitize(string value)
        {
            if (value != null)
            {
                value = value.Replace("\t", " ");
                // Newlines are turned into spaces before the control-character strip. Backslashes
                // and quotes stay: BookManifestBuilder escapes them when it writes the JSON.
                value = value.Replace("\n", " ");
                // Removes every remaining character from 0x00 to 0x1F, including carriage returns.
                value = Regex.Replace(value, "[\x00-\x1F]", "");
            }
            return value;
        }

        /// <summary>
        /// Returns null when sourceFileName is null or empty, without looking at the folder.
        /// </summary>
        internal static async Task<StorageFile> FindBookFileAsync(StorageFolder bookFolder, string sourceFileName)
        {
            StorageFile bookFile = null;
            if (sourceFileName != null && sourceFileName != "")
            {
                var file = await bookFolder.TryGetItemAsync(sourceFileName);
                // The "as" cast yields null when the name is missing or names a folder, which
                // sends the search to the fallback scan.
                bookFile = file as StorageFile;

                if (bookFile == null)
                {
                    // Falls back to the first file, in GetFilesAsync order, whose extension
                    // IsBookFileName accepts; null if there is none.
                    var fileList = await bookFolder.GetFilesAsync();
                    foreach (var file1 in fileList)
                    {
                        // Try to find a book file:
                        if (IsBookFileName(file1.Name))
                        {
                            bookFile = file1;
                            break;
                        }
                    }
                }
            }
            return bookFile;
        }

        /// <summary>
        /// Returns null for an extension not in the switch. Example: "book.fb2.zip" sets isZip, is
        /// cut to "book.fb2" and maps to mimeFb2Zip; "archive.zip" leaves an empty extension and
        /// keeps mimeZip.
        /// </summary>
        internal static string GetMimetypeFromFileName(string fileName)
        {
            string currentMimetype = null;
            var isZip = fileName.ToLower().EndsWith(".zip");
            if (isZip)
            {
                // Only the ".zip" suffix is removed, so the inner extension decides the case
                // below.
                fileName = fileName.Substring(0, fileName.Length - ".zip".Length);
                currentMimetype = mimeZip;
            }
            switch (Path.GetExtension(fileName).ToLower())
            {
                case ".css": currentMimetype = mimeCss; break;
                case ".ttf": currentMimetype = mimeTtf; break;
                case ".otf": currentMimetype = mimeOtf; break;
                case ".bmp": currentMimetype = mimeBmp; break;
                case ".gif": currentMimetype = mimeGif; break;
                case ".jpeg": currentMimetype = mimeJpeg; break;
                case ".jpg": currentMimetype = mimeJpg; break;
                case ".ncx": currentMimetype = mimeNcx; break;
                case ".png": currentMimetype = mimePng; break;
                case ".svg": currentMimetype = mimeSvg; break;
                // Formats with a zipped variant check isZip; ".epub" and ".mobi" map to one type
                // either way.
                case ".pdf": currentMimetype = isZip ? mimePdfZip : mimePdf; break;
                case ".xml": currentMimetype = mimeXml; break;
                case ".xhtml": currentMimetype = isZip ? mimeXhtmlZip : mimeXhtml; break;
                case ".htm":
                case ".html": currentMimetype = isZip ? mimeHtmlZip : mimeHtml; break;
                case ".fb2": currentMimetype = isZip ? mimeFb2Zip : mimeFb2; break;
                case ".txt": currentMimetype = isZip ? mimeTxtZip : mimeTxt; break;
                case ".rtf": currentMimetype = isZip ? mimeRtfZip : mimeRtf; break;
                case ".epub": currentMimetype = mimeEPubZip; break;
                case ".mobi": currentMimetype = mimeMobi; break;
            }
            return currentMimetype;
        }

        internal static string GetValidFileName(string url)
        {
            string fileName = url.Trim();
            // "%20" is deleted rather than turned into a space, so encoded spaces join the words
            // on each side.
            fileName = fileName.Replace("%20", "");

            char[] invalidFileChars = Path.GetInvalidPathChars();
            // Seed set of URL and file-system punctuation; the invalid path and file-name
            // characters from both Path lists are appended if not already present.
            string regexPattern = "/\\?|><:*\"+,;=[]?#~";
            for (int i = 0; i < invalidFileChars.Length; i++)
                if (regexPattern.IndexOf(invalidFileChars[i]) < 0)
                    regexPattern += invalidFileChars[i];

            invalidFileChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalidFileChars.Length; i++)
                if (regexPattern.IndexOf(invalidFileChars[i]) < 0)
                    regexPattern += invalidFileChars[i];

            // Escape backslash and ']' so they stay literal inside the character class built next.
            regexPattern = regexPattern.Replace("\\", "\\\\");
            regexPattern = regexPattern.Replace("]", "\\]");
            regexPattern = "[" + regexPattern + "]";
            var regex = new Regex(regexPattern);
            fileName = regex.Replace(fileName, "_");

            regex = new Regex(@"[\x00-\x1F]");
            fileName = regex.Replace(fileName, "_");

            // C1 control characters are replaced as well as the ASCII ones above.
            regex = new Regex(@"[\u0080-\u009F]");
            fileName = regex.Replace(fileName, "_");

            regex = new Regex("_+");
            fileName = regex.Replace(fileName, "_");

            regex = new Regex("^_+");
            fileName = regex.Replace(fileName, "");

            regex = new Regex("_+$");
            fileName = regex.Replace(fileName, "");

            if (fileName.ToLower().StartsWith("http_www."))
                fileName = fileName.Substring("http_www.".Length);
            if (fileName.ToLower().StartsWith("https_www."))
                fileName = fileName.Substring("https_www.".Length);
            if (fileName.ToLower().StartsWith("http_"))
                fileName = fileName.Substring("http_".Length);
            if (fileName.ToLower().StartsWith("https_"))
                fileName = fileName.Substring("https_".Length);

            return fileName;
        }

        /// <summary>
        /// Builds a fallback name from a URL, forcing one of four extensions. Example with
        /// fileExtension null: a sanitized name ending "book.fb2" has ".fb2" cut and ".fb2.zip"
        /// appended, giving "book.fb2.zip". A given extension is appended even when no branch
        /// matches.
        /// </summary>
        private static string GetFileNameFromSourceUrl(string sourceUrl, string fileExtension)
        {
            string fileName = GetValidFileName(sourceUrl);
            var p = fileName.IndexOf('?');
            if (p >= 0)
                fileName = fileName.Substring(0, p);
            // В этом методе используется более легкий алгоритм, проверяются только самые основные расширения, которые встречаются в ссылках на файлы:
            if (fileName.ToLower().EndsWith("epub") && (fileExtension == null || fileExtension == ".epub"))
            {
                fileName = fileName.Substring(0, fileName.Length - ".epub".Length);
                fileExtension = ".epub";
            }
            else if (fileName.ToLower().EndsWith("fb2") && (fileExtension == null || fileExtension == ".fb2.zip"))
            {
                fileName = fileName.Substring(0, fileName.Length - ".fb2".Length);
                fileExtension = ".fb2.zip";
            }
            else if (fileName.ToLower().EndsWith("pdf") && (fileExtension == null || fileExtension == ".pdf"))
            {
                fileName = fileName.Substring(0, fileName.Length - ".pdf".Length);
                fileExtension = ".pdf";
            }
            else if (fileName.ToLower().EndsWith("mobi") && (fileExtension == null || fileExtension == ".mobi"))
            {
                fileName = fileName.Substring(0, fileName.Length - ".mobi".Length);
                fileExtension = ".mobi";
            }
            if (fileExtension != null)
                fileName += fileExtension;
            return fileName;
        }

        /// <summary>
        /// The result is an ms-appdata URI under the local library folder, not a path relative to
        /// any StorageFolder.
        /// </summary>
        internal static string GetCoverImageFileName(string fileName)
        {
            return BookKeyPlaceholder + fileName;
        }

        /// <summary>
        /// Returns null for a null or empty URL. Example: an absolute URL whose path ends
        /// "cover.png" with a query string yields "ExternalCover.png", since the extension comes
        /// from LocalPath; with no extension the result is "ExternalCover.jpg".
        /// </summary>
        internal static string BuildExternalCoverImageName(string externalCoverUrl)
        {
            if (externalCoverUrl == null || externalCoverUrl.Length == 0)
                return null;
            string extension = "";
            if (Uri.IsWellFormedUriString(externalCoverUrl, UriKind.Absolute))
            {
                // Using LocalPath keeps query strings and fragments out of the extension.
                extension = Path.GetExtension(new Uri(externalCoverUrl, UriKind.Absolute).LocalPath);
            }
            else
            {
                extension = Path.GetExtension(externalCoverUrl);
            }
            if (extension == "")
                extension = ".jpg";
            return Path.ChangeExtension(ExternalCoverFileName, extension);
        }

        /// <summary>
        /// Returns the cover file name the manifest should refer to, or null when there is no
        /// external cover URL or the download failed. When loadingFromCloud is true the name is
        /// returned without downloading anything.
        /// </summary>
        internal static async Task<string> SaveExternalCoverImage(StorageFolder bookFolder, BookManifestBuilder bookManifestBuilder, bool loadingFromCloud)
        {
            var externalCoverImageName = BuildExternalCoverImageName(bookManifestBuilder.ExternalCoverUrl);
            if (externalCoverImageName != null)
            {
                if (!loadingFromCloud)
                {
                    try
                    {
                        // Passing a non-null target name makes DownloadFileAsync save under that
                        // exact name and skip the HTML check.
                        var file = await BookFileHelper.DownloadFileAsync(bookManifestBuilder.ExternalCoverUrl, externalCoverImageName, bookFolder);
                    }
                    catch (Exception)
                    {
                        AnalyticsTracker.CountError(158);
                        externalCoverImageName = null;
                    }
                }
            }
            return externalCoverImageName;
        }

        /// <summary>
        /// Splits on '/' and throws InvalidDataException if any part, split again on '\', has a
        /// ".." segment. Example: "a/b\..\c" fails because its second part splits to "b", "..",
        /// "c".
        /// </summary>
        private static string[] SplitFolderPath(string fileNameWithFolders)
        {
            var fileNameParts = fileNameWithFolders.Split('/');
            foreach (var part in fileNameParts)
            {
                if (Array.IndexOf(part.Split('\\'), "..") >= 0)
                    throw new InvalidDataException("Invalid file path");
            }
            return fileNameParts;
        }

        /// <summary>
        /// Every part but the last is opened or created as a subfolder; the last is opened for
        /// writing with ReplaceExisting, so earlier content is discarded.
        /// </summary>
        static async Task<Stream> OpenStreamWithFolderPath(StorageFolder folder, string fileNameWithFolders)
        {
            var fileNameParts = SplitFolderPath(fileNameWithFolders);
            for (int i = 0; i < fileNameParts.Length - 1; i++)
            {
                folder = await folder.CreateFolderAsync(fileNameParts[i], CreationCollisionOption.OpenIfExists);
            }
            string fileName = fileNameParts[fileNameParts.Length - 1];

            return await folder.OpenStreamForWriteAsync(fileName, CreationCollisionOption.ReplaceExisting);
        }

        /// <summary>
        /// StreamWriter writes UTF-8 without a byte order mark by default; disposing the writer
        /// also closes the underlying stream.
        /// </summary>
        internal static async Task CreateFileByPathAsync(StorageFolder folder, string fileNameWithFolders, string text)
        {
            using (var stream = await OpenStreamWithFolderPath(folder, fileNameWithFolders))
            using (var writer = new StreamWriter(stream))
            {
                await writer.WriteAsync(text);
                await writer.FlushAsync();
            }
        }

        internal static async Task CreateFileByPathAsync(StorageFolder folder, string fileNameWithFolders, byte[] bytes)
        {
            using (var stream = await OpenStreamWithFolderPath(folder, fileNameWithFolders))
            {
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Same path handling as OpenStreamWithFolderPath, then copies inputStream in BufferSize
        /// chunks until a read returns 0. The output stream is closed before GetFileAsync fetches
        /// the StorageFile that is returned.
        /// </summary>
        internal static async Task<StorageFile> CreateFileByPathAsync(StorageFolder folder, string fileNameWithFolders, Stream inputStream)
        {
            var fileNameParts = SplitFolderPath(fileNameWithFolders);
            for (int i = 0; i < fileNameParts.Length - 1; i++)
            {
                folder = await folder.CreateFolderAsync(fileNameParts[i], CreationCollisionOption.OpenIfExists);
            }
            string fileName = fileNameParts[fileNameParts.Length - 1];

            using (var stream = await folder.OpenStreamForWriteAsync(fileName, CreationCollisionOption.ReplaceExisting))
            {
                int totalCount = 0;
                var buffer = new byte[BufferSize];
                for (; ; )
                {
                    var count = await inputStream.ReadAsync(buffer, 0, buffer.Length);
                    if (count == 0)
                        break;
                    totalCount += count;
                    await stream.WriteAsync(buffer, 0, count);
                }
                buffer = null;

            }

            return await folder.GetFileAsync(fileName);
        }

        /// <summary>
        /// Creates the intermediate folders of the path and copies the source there, replacing any
        /// file of the same name, then returns the size of the copy as reported by its basic
        /// properties.
        /// </summary>
        internal static async Task<ulong> CopyFileByPathAsync(StorageFile sourceFile, StorageFolder folder, string fileNameWithFolders)
        {
            var fileNameParts = SplitFolderPath(fileNameWithFolders);
            for (int i = 0; i < fileNameParts.Length - 1; i++)
            {
                folder = await folder.CreateFolderAsync(fileNameParts[i], CreationCollisionOption.OpenIfExists);
            }
            string fileName = fileNameParts[fileNameParts.Length - 1];

            var file = await sourceFile.CopyAsync(folder, sourceFile.Name, NameCollisionOption.ReplaceExisting);
            var props = await file.GetBasicPropertiesAsync();
            return props.Size;
        }

        /// <summary>
        /// Reads the file at the same relative path in sourceFolder and writes it under
        /// targetFolder, creating subfolders as needed; returns 0 if the source file is missing.
        /// </summary>
        internal static async Task<ulong> CopyFile(string fileNameWithFolders, StorageFolder sourceFolder, StorageFolder targetFolder)
        {
            var sourceFile = await OpenFileByPathAsync(sourceFolder, fileNameWithFolders);
            if (sourceFile != null)
            {
                return await CopyFileByPathAsync(sourceFile, targetFolder, fileNameWithFolders);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Never creates anything: returns null as soon as an intermediate part is missing or not a
        /// folder, or when the last part is missing or is a folder.
        /// </summary>
        internal static async Task<StorageFile> OpenFileByPathAsync(StorageFolder folder, string fileNameWithFolders)
        {
            var fileNameParts = SplitFolderPath(fileNameWithFolders);
            for (int i = 0; i < fileNameParts.Length - 1; i++)
            {
                var item = await folder.TryGetItemAsync(fileNameParts[i]);
                if (item is StorageFolder)
                    folder = (StorageFolder)item;
                else
                    return null;
            }
            return await folder.TryGetItemAsync(fileNameParts[fileNameParts.Length - 1]) as StorageFile;
        }

        /// <summary>
        /// Sums sizes of files directly in the folder only; subfolders and their files are not
        /// counted.
        /// </summary>
        internal static async Task<long> GetFolderSize(StorageFolder folder)
        {
            IReadOnlyList<StorageFile> fileList = await folder.GetFilesAsync();
            UInt64 totalSize = 0;
            for (int i = 0; i < fileList.Count; i++)
            {
                var basicProperties = await fileList[i].GetBasicPropertiesAsync();
                totalSize += basicProperties.Size;
            }
            return (long)totalSize;
        }

        /// <summary>
        /// The name comes from the Content-Disposition header when present, else from the last
        /// segment of the request path, and is sanitized by GetValidFileName. The mimetype comes
        /// from Content-Type, else from that name. With no usable name, one is built from the
        /// source URL and cut to 248 characters.
        /// </summary>
        private static string GetTargetFileNameForBook(StorageFolder targetFolder, string sourceUrl, HttpResponseMessage response, out string mimetype)
        {
            string fileName = null;
            if (response.Content != null && response.Content.Headers != null && response.Content.Headers.ContentDisposition != null)
            {
                fileName = response.Content.Headers.ContentDisposition.FileName;
            }
            else if (response.RequestMessage != null && response.RequestMessage.RequestUri.AbsolutePath != null)
            {
                fileName = Path.GetFileName(response.RequestMessage.RequestUri.AbsolutePath);
            }
            if (fileName != null)
            {
                fileName = GetValidFileName(fileName);
            }

            if (response.Content != null && response.Content.Headers != null && response.Content.Headers.ContentType != null)
            {
                mimetype = response.Content.Headers.ContentType.MediaType;
            }
            else
            {
                mimetype = null;
            }

            if (mimetype == null)
            {
                mimetype = GetMimetypeFromFileName(fileName);
            }

            string s1 = fileName;
            if (s1 == null || s1 == "")
            {
                // Fake file name:
                s1 = GetFileNameFromSourceUrl(sourceUrl, null);
                if (s1.Length > 248)
                {
                    s1 = s1.Substring(0, 248);
                }
            }
            return s1;
        }

        /// <summary>
        /// The Cache-Control header and an If-Modified-Since value in the past ask for a full fresh
        /// response instead of a cached or not-modified one. The response is returned without
        /// checking its status code.
        /// </summary>
        internal static async Task<HttpResponseMessage> XhrNoCacheAsync(string url, System.Threading.CancellationToken ct = default)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Cache-Control", "no-cache");
                request.Headers.Add("If-Modified-Since", "Mon, 27 Mar 1972 00:00:00 GMT");
                return await client.SendAsync(request, ct);
            }
        }

        /// <summary>
        /// With targetFileNameForImage set, the file is saved under that name with a mimetype
        /// guessed from it; otherwise the name and mimetype come from the response. The result
        /// pairs the URL, the saved file and its mimetype.
        /// </summary>
        internal static async Task<LocalSource> DownloadFileAsync(string sourceUrl, string targetFileNameForImage, StorageFolder targetFolder, System.Threading.CancellationToken ct = default)
        {
            var response = await XhrNoCacheAsync(sourceUrl, ct);

            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                StorageFile file;
                string mimetype;
                if (targetFileNameForImage != null)
                {
                    mimetype = GetMimetypeFromFileName(targetFileNameForImage);
                    file = await CreateFileByPathAsync(targetFolder, targetFileNameForImage, stream);
                }
                else
                {
                    var fileName = GetTargetFileNameForBook(targetFolder, sourceUrl, response, out mimetype);

                    //чтобы при неправильных файл-ссылках не качал страницы сайтов
                    if (mimetype == mimeHtml)
                        throw new HttpRequestException();

                    file = await CreateFileByPathAsync(targetFolder, fileName, stream);
                }
                return new LocalSource(sourceUrl, file, mimetype);
            }
        }

        /// <summary>
        /// Returns the entry's length, or 0 without creating a file when the entry is missing or
        /// empty; entryName becomes the relative path, so its folders are created.
        /// </summary>
        internal static async Task<int> ExtractFile(StorageFolder bookFolder, ABookContainer bookContainer, string entryName)
        {
            var entry = bookContainer.GetEntry(entryName);
            if (entry != null && entry.Length != 0)
            {
                await CreateFileByPathAsync(bookFolder, entryName, entry);
                return entry.Length;
            }
            return 0;
        }

        /// <summary>
        /// Joins two paths, turns "%20" into spaces and '\' into '/', then resolves "." and ".."
        /// segments. Example: "OEBPS/text" + "../images/a%20b.jpg" becomes "OEBPS/text/../images/a
        /// b.jpg" and then "OEBPS/images/a b.jpg".
        /// </summary>
        internal static string CombinePaths(string path1, string path2)
        {
            var s = Path.Combine(path1, path2);
            var regex1 = new Regex("%20");
            s = regex1.Replace(s, " ");
            var regex2 = new Regex(@"\\");
            s = regex2.Replace(s, "/");

            // Resolution runs only when ".." occurs somewhere in the string; otherwise "."
            // segments are left as they are.
            if (s.IndexOf("..") >= 0)
            {
                var arr = s.Split('/');
                var newArr = new string[arr.Length];
                int newCount = 0;
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] == "..")
                    { 
                        // A ".." at the start has nothing to remove and is dropped, so the result
                        // never climbs above the first segment.
                        if (newCount != 0)
                            newCount--;
                    }
                    else if (arr[i] == ".")
                    {
                    }
                    else
                    {
                        newArr[newCount++] = arr[i];
                    }
                }
                s = newArr[0];
                for (int i = 1; i < newCount; i++)
                    s += "/" + newArr[i];
            }
            return s;
        }

        /// <summary>
        /// Распаковывает архив в папку каталога книг и сохраняет в ней обложку (если она есть). Определяет тип файла и вызывает преобразователь.
        /// Если преобразование успешно, каталог переименовывается в имя, состоящее из MD5 ключа книги, подготовленной к чтению.
        /// </summary>
        /// <param name="externalCoverUrl">Внешний адрес файла обложки</param>
        /// <returns>Результат распаковки</returns>
        internal static async Task<StorageFolder> UnpackBook(string existingBookKey, DateTime timeLoaded, LocalSource localSource, string externalCoverUrl, StorageFolder targetFolder, bool version_2_6_compatibile, bool signalDataChanged, bool useTemporaryExt)
        {
            // On any failure the working folder, or the reused folder if one was taken over, is
            // permanently deleted and the caught exception is rethrown after the error is counted.
            StorageFolder bookFolder = null;
            // A passed-in existingBookKey means the book replaces an old copy; the converters
            // receive this flag, and the key is reused instead of hashing the bytes.
            bool mustRemoveOldBook = existingBookKey != null;
            Exception ex = null;
            try
            {
                string bookKey;
                // The "B" + ticks + ".tmp" name marks the folder as a working folder for
                // IsUnusableFolder until the rename at the end; GenerateUniqueName avoids clashes
                // between concurrent imports.
                bookFolder = await targetFolder.CreateFolderAsync("B" + DateTime.Now.Ticks.ToString() + ".tmp", CreationCollisionOption.GenerateUniqueName);

                // The source is copied into the working folder first, and localSource is replaced
                // by the copy, so later reads use the file inside bookFolder.
                localSource = await localSource.CopySourceAsync(bookFolder);

                // Выгружаем распакованный файл в память:
                var message = new MemoryStream();
                using (var randomAccessStream = await localSource.File.OpenReadAsync())
                using (var stream = randomAccessStream.AsStreamForRead(0))
                {
                    // The whole file is held in memory; the same MemoryStream is hashed and then
                    // handed to CreateBookContainer.
                    stream.CopyTo(message);
                }
                // Вычисляем MD5 для содержимого файла:
                if (existingBookKey == null)
                {
                    bookKey = ComputeBookKey(message.GetWindowsRuntimeBuffer());
                }
                else
                {
                    bookKey = existingBookKey;
                }
                // A folder already named by this key means the same content was imported before.
                // It is reused only if both its manifest and its layout load (a PDF has no
                // layout), otherwise it is deleted and the book is converted again.
                var tryFolder = await targetFolder.TryGetItemAsync(bookKey) as StorageFolder;
                if (tryFolder != null)
                {
                    // Книга уже была загружена
                    AnalyticsTracker.CountAddBookDuplicate();
                    var bookManifest = await BookManifest2.LoadFromDeviceAsync(tryFolder);
                    var bookLayout = await BookLayout.LoadAsync(tryFolder);
                    // The && binds tighter than ||: the folder is discarded if the manifest is
                    // missing, or if the layout is missing and the first section is not the fixed
                    // PDF section.
                    if (bookManifest == null || bookLayout == null && bookManifest.Sections[0] != PdfConverter.fixedSectionName)
                    {
                        AnalyticsTracker.CountError(113);
                        await tryFolder.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        tryFolder = null;
                    }
                }
                if (tryFolder != null)
                {
                    // The working folder holds only the source copy made above.
                    await bookFolder.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    bookFolder = tryFolder;
                }
                else
                {
                    // A null container means neither the mimetype, the MOBI parser nor the ZIP
                    // scan recognised the data.
                    ABookContainer bookContainer = CreateBookContainer(localSource, message);
                    if (bookContainer == null)
                        throw new InvalidDataException("Unknown file format");

                    // Each converter writes its output into bookFolder; HTML and RTF types are
                    // recognised but end in InvalidDataException, as do unlisted types.
                    switch (bookContainer.Mimetype)
                    {
                        case mimeFb2:
                        case mimeFb2Zip:
                            {
                                // FB2 containers are read as the XML of the first "*.fb2" entry;
                                // EPUB, MOBI and text converters take the container itself.
                                var file = bookContainer.ReadXml("*.fb2", null, true);
                                var converter = new FB2Converter(localSource.SourceUrl, localSource.File.Name, externalCoverUrl, file, bookFolder, mustRemoveOldBook, timeLoaded);
                                await converter.ConvertBook();
                                break;
                            }
                        case mimeEPubZip:
                        case mimeMobi:
                            {
                                var converter = new EPubConverter(localSource.SourceUrl, localSource.File.Name, externalCoverUrl, bookContainer, bookFolder, mustRemoveOldBook, timeLoaded, version_2_6_compatibile);
                                await converter.ConvertBook();

                                break;
                            }
                        case mimeXhtml:
                        case mimeXhtmlZip:
                        case mimeHtml:
                        case mimeHtmlZip:
                            throw new InvalidDataException("Html converter - not yet implemented");
                        case mimeTxt:
                        case mimeTxtZip:
                            {
                                var converter = new TxtConverter(localSource.SourceUrl, localSource.File.Name, externalCoverUrl, bookContainer, bookFolder, mustRemoveOldBook, timeLoaded);
                                await converter.ConvertBook();
                                break;
                            }
                        case mimePdf:
                        case mimePdfZip:
                            await PdfConverter.ConvertBook(bookContainer, localSource, externalCoverUrl, bookFolder, mustRemoveOldBook, timeLoaded);
                            break;
                        case mimeRtf:
                        case mimeRtfZip:
                            throw new InvalidDataException("Rtf converter - not yet implemented");
                        default:
                            throw new InvalidDataException("Unknown book format");
                    }

                    // переименование каталога по MD5-ключу книги
                    string newFolderName = bookKey;
                    if (useTemporaryExt)
                        newFolderName += ".tmp";
                    // ReplaceExisting overwrites any folder already holding the key, e.g. one left
                    // over from a failed reuse check. With useTemporaryExt the name ends in
                    // ".tmp", so IsUnusableFolder treats it as unusable.
                    await bookFolder.RenameAsync(newFolderName, NameCollisionOption.ReplaceExisting);
                    if (signalDataChanged)
                    {
                        // Сообщить всем в приложении, что изменился кэш книг:
                        Windows.Storage.ApplicationData.Current.SignalDataChanged();
                    }
                }
                return bookFolder;
            }
            catch (Exception ex1)
            {
                AnalyticsTracker.CountError(29);
                ex = ex1;
            }
            if (bookFolder != null)
            {
                await bookFolder.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            // Reached only after a failure; the success paths return from inside the try.
            throw ex;
        }

        /// <summary>
        /// Mimetypes fb2, pdf and txt pick unzipped containers directly. Anything else is tried
        /// first as a MOBI file, using its MOBI 7 book or else its embedded EPUB, then as a ZIP
        /// archive. Returns null when none of these yields a container.
        /// </summary>
        private static ABookContainer CreateBookContainer(LocalSource localSource, MemoryStream memoryStream)
        {
            ABookContainer bookContainer = null;
            if (localSource.Mimetype == mimeFb2)
            {
                bookContainer = new BookContainerUnzippedFb2(memoryStream);
            }
            else if (localSource.Mimetype == mimePdf)
            {
                bookContainer = new BookContainerUnzippedPdf();
            }
            else if (localSource.Mimetype == mimeTxt)
            {
                bookContainer = new BookContainerUnzippedText(memoryStream);
            }
            else
            {
                var mobiBook = MobiBook.Open(memoryStream.ToArray(), localSource.SourceUrl, localSource.File.Name);
                if (mobiBook != null)
                {
                    if (mobiBook.HasMobi7Book)
                    {
                        bookContainer = mobiBook.Mobi7Book;
                    }
                    else if (mobiBook.HasOriginalEpub)
                    {
                        bookContainer = new BookContainerZipped(mobiBook.OriginalEpub, mimeEPubZip);
                    }
                }
                else
                {
                    // Пробуем прочитать файл как simple zip (EPUB или FB2/FB2.zip):
                    var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(memoryStream) { IsStreamOwner = false };
                    bool hasOpfFile = false;
                    bool hasPdfFile = false;
                    bool hasFb2File = false;
                    bool hasTxtFile = false;
                    foreach (ZipEntry entry in zip)
                    {
                        if (entry.Name.ToLower().EndsWith(".opf"))
                        {
                            hasOpfFile = true;
                            // An .opf entry settles the type as EPUB at once; the other flags only
                            // record what was seen.
                            break;
                        }
                        else if (entry.Name.ToLower().EndsWith(".pdf"))
                        {
                            hasPdfFile = true;
                        }
                        else if (entry.Name.ToLower().EndsWith(".fb2"))
                        {
                            hasFb2File = true;
                        }
                        else if (entry.Name.ToLower().EndsWith(".txt"))
                        {
                            hasTxtFile = true;
                        }
                    }
                    // Priority when several kinds of entry are present: EPUB, then PDF, then FB2,
                    // then text.
                    if (hasOpfFile)
                    {
                        bookContainer = new BookContainerZipped(memoryStream, mimeEPubZip);
                    }
                    else if (hasPdfFile)
                    {
                        bookContainer = new BookContainerZipped(memoryStream, mimePdfZip);
                    }
                    else if (hasFb2File)
                    {
                        bookContainer = new BookContainerZipped(memoryStream, mimeFb2Zip);
                    }
                    else if (hasTxtFile)
                    {
                        bookContainer = new BookContainerZipped(memoryStream, mimeTxtZip);
                    }
                }
            }
            return bookContainer;
        }

        /// <summary>
        /// Applies only to URLs containing the host string checked here. An existing "lfrom=" value
        /// has its digits replaced by "PARTNER_ID"; otherwise "lfrom=PARTNER_ID" is appended with
        /// '&amp;' if there is a '?', else with '?'. Example: ".../book?x=1" becomes
        /// ".../book?x=1&amp;lfrom=PARTNER_ID".
        /// </summary>
        internal static string UpdateAbsoluteUrl(string url)
        {
            if (url.IndexOf("litres.ru") >= 0)
            {
                int i = url.IndexOf("?");
                int j = url.IndexOf("lfrom=");
                if (j > 0)
                {
                    int k = j + "lfrom=".Length;
                    // Only the digits right after "lfrom=" are replaced; the rest of the URL after
                    // them is kept.
                    while (k < url.Length && char.IsDigit(url[k]))
                        k++;
                    url = url.Substring(0, j) + "lfrom=PARTNER_ID" + url.Substring(k);
                }
                else if (i > 0)
                    url = url + "&lfrom=PARTNER_ID";
                else
                    url = url + "?lfrom=PARTNER_ID";
            }
            return url;
        }
    }
}
