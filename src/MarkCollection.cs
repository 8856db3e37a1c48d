/*
 * Keeps each book's marks (bookmarks, highlights and notes) as one list ordered by bookref in
 * book.Marks, next to the book's section names in book.Sections. EnsureMarksLoadedAsync fills both
 * from a JSON file in the book's library folder, and most other methods index book.Marks directly,
 * so it has to run before them. New marks go in at the index GetInsertionIndex finds, which keeps
 * the order that the section, range and merge methods rely on when they scan or stop early.
 * MergeMarks combines a library list with a device list and returns voice-record file actions,
 * which SynchronizeVoiceRecords then carries out. The last methods turn the live marks into plain
 * text or HTML.
 */
using Windows.Data.Xml.Dom;
using Windows.Storage;
using SXML;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace Scriptorium
{
    internal static class MarkCollection
    {
        private enum MarksStatus
        {
            Uninitialized,
            Loading,
            Ready,
        }
        
        /// <summary>
        /// Name of the JSON file that holds the marks, looked up directly inside the book's folder.
        /// </summary>
        private const string _marksFileName = "Marks.json";
        /// <summary>
        /// Written into every saved list; ReadMarkList reads the value back but ignores it.
        /// </summary>
        private const string _marksFormatVersion = "1.0";
        internal const char symbolBookmark = '⛊';
        internal const char symbolHighlight = '\uE193';
        internal const char symbolNote = '\uE1C2';
        private const char symbolCopy = '\uE16F';
        private const char symbolShare = '\uE117';
        private const char symbolDelete = '\uE0A4';
        internal const char symbolGoto = '\uE0AE';
        internal const char symbolMoreCommands = '\uE10C';
        /// <summary>
        /// A line of equals signs ending in a newline; the plain text export writes it under the
        /// header and after each mark.
        /// </summary>
        internal const string delimiter = "========================================\n";

        internal static async Task EnsureMarksLoadedAsync(StorageFolder libraryFolder, ABookCard book, string[] sections)
        {
            // Loads only while Marks is still null, so later calls keep the loaded list and ignore
            // the sections they pass in.
            if (book.Marks == null)
            {
                // GetFolderAsync throws when no folder matches book.Key; this method does not
                // catch that.
                StorageFolder bookFolder = await libraryFolder.GetFolderAsync(book.Key);
                StorageFile marksFile = (StorageFile)await bookFolder.TryGetItemAsync(_marksFileName);
                List<MarkCard> markCards = null;
                if (marksFile != null)
                {
                    markCards = await LoadAsync(bookFolder, marksFile);
                }
                // A missing file and an unreadable one both end here, so the book still gets an
                // empty list and is treated as loaded.
                if (markCards == null)
                {
                    markCards = new List<MarkCard>();
                }
                book.Marks = markCards;
                // Sections are stored together with the marks because the bookref comparers take
                // them as an argument when ordering.
                book.Sections = sections;
            }
        }

        /// <summary>
        /// Returns null, never an empty list, when there is no file or when reading fails, so
        /// callers can't tell those two cases apart.
        /// </summary>
        internal static async Task<List<MarkCard>> LoadAsync(StorageFolder bookFolder, StorageFile marksFile)
        {
            try
            {
                // A null file means the caller has not looked it up yet, so it is fetched from
                // bookFolder here.
                if (marksFile == null)
                {
                    marksFile = (StorageFile)await bookFolder.TryGetItemAsync(_marksFileName);
                }
                if (marksFile == null)
                {
                    return null;
                }
                JsonParser jsonReader = new JsonParser(new StringReader(await FileIO.ReadTextAsync(marksFile)));
                return ReadMarkList(jsonReader);
            }
            catch (Exception)
            {
                AnalyticsTracker.CountError(45);
                return null;
            }
        }

        /// <summary>
        /// Expects an object such as {"marksFormatVersion":"1.0","marks":[...]} and returns the
        /// cards in file order, without sorting them again.
        /// </summary>
        internal static List<MarkCard> ReadMarkList(JsonParser json)
        {
            List<MarkCard> markCards = new List<MarkCard>();
            if (json.ReadObjectStart())
            {
                do
                {
                    switch (json.ReadKeyName())
                    {
                        case "marksFormatVersion":
                            // The version is read only to move past it; the value is not checked.
                            json.ReadString();
                            break;

                        case "marks":
                            if (json.ReadArrayStart())
                            {
                                do
                                {
                                    MarkCard markCard = new MarkCard();
                                    // A card whose Read returns false is dropped, and reading goes
                                    // on with the next array item.
                                    if (markCard.Read(json))
                                    {
                                        markCards.Add(markCard);
                                    }
                                } while (json.ReadComma());
                            }
                            // The array end is read even when the array start was not, so an empty
                            // or missing array leaves the parser in the same place.
                            json.ReadArrayEnd();
                            break;

                        default:
                            // Unknown keys are skipped through their whole value, so extra fields
                            // in the file don't stop the load.
                            json.ReadValue();
                            break;
                    }
                } while (json.ReadComma());
            }
            json.ReadObjectEnd();
            return markCards;
        }

        /// <summary>
        /// Writes every card in list order, deleted ones too, so a saved copy still carries its
        /// deletions into MergeMarks.
        /// </summary>
        internal static void WriteMarkList(JsonWriter json, List<MarkCard> markCards)
        {
            json.WriteObjectStart();
            json.WriteStringValue("marksFormatVersion", _marksFormatVersion);
            json.WriteKey("marks");
            json.WriteArrayStart();
            foreach (MarkCard markCard in markCards)
            {
                json.WriteArrayItem();
                markCard.Write(json);
            }
            json.WriteArrayEnd();
            json.WriteObjectEnd();
        }

        /// <summary>
        /// Adds a mark at its ordered place, or replaces the mark that has exactly the same
        /// bookref, and then queues a save. Returns null and changes nothing while the book's
        /// collection is not ready.
        /// </summary>
        internal static MarkCard CreateMark(CardTree2 cardTree, ABookCard book, string bookref, string markStyle, string quote, string note)
        {
            if (!book.IsMarkCollectionReady)
            {
                return null;
            }

            // The kind counted follows from the arguments: a null style is a bookmark, a style
            // with a note is a note, and a style without a note is a highlight.
            if (markStyle == null)
            {
                AnalyticsTracker.CountBookmarkAdd();
            }
            else if (note != null)
            {
                AnalyticsTracker.CountNoteAdd();
            }
            else
            {
                AnalyticsTracker.CountHighlightAdd();
            }

            List<MarkCard> marks = book.Marks;
            string[] sections = book.Sections;
            // Exact, not fuzzy, comparison, so only an identical bookref counts as the same place.
            // For marks at [a, c] and bookref b the index is 1, and the new mark goes between
            // them.
            int insertionIndex = GetInsertionIndex(marks, sections, bookref, false);
            MarkCard newMarkCard = new MarkCard(bookref, markStyle, quote, note);
            // Because the insertion index is the first mark not before bookref, an equal bookref
            // can only sit at that index, so this single check is enough to find a duplicate.
            if (insertionIndex < marks.Count && marks[insertionIndex].Bookref == bookref)
            {
                marks[insertionIndex] = newMarkCard;
            }
            else
            {
                marks.Insert(insertionIndex, newMarkCard);
            }

            // Every change asks for a save and sync through the request queue; the list itself is
            // already changed in memory.
            RequestSaveAndSynchronizeMarks.AddRequest(cardTree.Library, book.Key, true, false);
            return newMarkCard;
        }

        /// <summary>
        /// Does nothing while the collection is not ready; otherwise the mark carries out its own
        /// deletion.
        /// </summary>
        internal static async Task DeleteMarkAsync(CardTree2 cardTree, ABookCard book, MarkCard mark)
        {
            if (book.IsMarkCollectionReady)
            {
                await mark.DeleteAsync(cardTree, book);
            }
        }

        /// <summary>
        /// One file step that SynchronizeVoiceRecords carries out, built by MergeMarks; Bookref
        /// gives the file name.
        /// </summary>
        internal struct VoiceRecordAction
        {
            internal readonly VoiceRecordActionType ActionType;
            internal readonly string Bookref;

            internal VoiceRecordAction(VoiceRecordActionType actionType, string bookref)
            {
                ActionType = actionType;
                Bookref = bookref;
            }
        }

        /// <summary>
        /// Library is the shared book folder and Device is the local one; each value moves or
        /// removes a voice file in one of the two places.
        /// </summary>
        internal enum VoiceRecordActionType
        {
            DownloadFromLibrary,
            UploadToLibrary,
            DeleteFromLibrary,
            DeleteFromDevice,
        }

        /// <summary>
        /// Gets flyout command listentries for marks in a given section of a book.
        /// </summary>
        internal static CardWrapper[] GetSectionMarks(ABookCard book, string sectionName)
        {
            // Expects Marks to be loaded already; this method has no null check.
            List<MarkCard> marks = book.Marks;
            List<CardWrapper> dCommands = null;
            for (int i=0; i < marks.Count; i++)
            {
                // Sections are matched by substring. Since the list is ordered, the marks of one
                // section sit together, so the scan stops at the first mark that does not match
                // after a live match has been found.
                if (marks[i].Bookref.Contains(sectionName))
                {
                    // A deleted mark that matches is skipped without starting the list, so leading
                    // deleted matches do not end the scan early.
                    if (!marks[i].IsDeleted)
                    {
                        if (dCommands == null)
                        {
                            dCommands = new List<CardWrapper>();
                        }
                        dCommands.Add(marks[i].Wrap);
                    }
                }
                else if (dCommands != null)
                {
                    break;
                }
            }

            if (dCommands != null)
            {
                return dCommands.ToArray();
            }
            // Null instead of an empty array when the section has no live marks.
            return null;
        }

        /// <summary>
        /// Indexes the raw list, deleted marks included, with no bounds check; an index out of
        /// range throws.
        /// </summary>
        internal static MarkCard GetMarkByIndex(ABookCard book, int index)
        {
            return book.Marks[index];
        }

        internal static MarkCard GetMarkById(ABookCard book, long markId)
        {
            // Linear scan that returns the first card with this id, or null when there is no list
            // or no match.
            List<MarkCard> marks = book.Marks;
            if (marks != null)
            {
                for (int i=0; i<marks.Count; i++)
                {
                    if (marks[i].MarkId == markId)
                    {
                        return marks[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Internal method to get mark before a range.  Used to find mark before cursor.
        /// </summary>
        /// <param name="rangeBookref">Range to search before.</param>
        /// <param name="ignoreBookmarks">True if caller wants only non-bookmarks.</param>
        /// <returns>Mark card or null if none.</returns>
        internal static MarkCard GetMarkClosestToRange(ABookCard book, string rangeBookref, bool ignoreBookmarks)
        {
            // The list is ordered, so the last qualifying mark seen before the first mark at or
            // after the range is the nearest one before it. With live marks A, B and C and a range
            // between B and C, the result is B.
            List<MarkCard> marks = book.Marks;

            MarkCard markClosest = null;
            if (marks != null)
            {
                for (int i = 0; i < marks.Count; i++)
                {
                    if (!ignoreBookmarks || !marks[i].IsBookmark)
                    {
                        if (!marks[i].IsDeleted)
                        {
                            // The fuzzy comparison decides where the mark stands against the
                            // range. A result at or below zero means this mark and every later
                            // mark are no longer before the range.
                            if (MarkCard.CompareBookrefsFuzzy(rangeBookref, marks[i].Bookref, book.Sections) <= 0)
                            {
                                break;
                            }
                            markClosest = marks[i];
                        }
                    }
                }
            }
            return markClosest;
        }

        internal static MarkCard GetOverlappingMark(ABookCard book, string bookref)
        {
            List<MarkCard> marks = book.Marks;
            string[] sections = book.Sections;
            if (marks != null)
            {
                // Starts at the first mark the fuzzy comparison does not place before bookref, so
                // earlier marks are never tested.
                for (int i = GetInsertionIndex(marks, sections, bookref, true); i < marks.Count; i++)
                {
                    MarkCard markCard = marks[i];
                    if (!markCard.IsDeleted && !markCard.IsBookmark)
                    {
                        // Only the first live non-bookmark from that index is tested: it is
                        // returned if it fuzzily equals bookref, and otherwise the search ends
                        // with null.
                        if (MarkCard.CompareBookrefsFuzzy(markCard.Bookref, bookref, sections) == 0)
                        {
                            return markCard;
                        }
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Linear scan for the first mark whose bookref is not before the given one. It returns the
        /// count when every mark comes first, and 0 for a null list. With marks [a, c], b gives 1
        /// and d gives 2.
        /// </summary>
        private static int GetInsertionIndex(List<MarkCard> marks, string[] sections, string bookref, bool fuzzy)
        {
            if (marks == null)
            {
                return 0;
            }

            int index = marks.Count;
            for (int i = 0; i < marks.Count; i++)
            {
                MarkCard markCard = marks[i];
                // Fuzzy mode uses the looser comparer for lookups; exact mode is what CreateMark
                // needs to spot a duplicate bookref.
                if ((fuzzy ? MarkCard.CompareBookrefsFuzzy(bookref, markCard.Bookref, sections)
                           : MarkCard.CompareBookrefs(bookref, markCard.Bookref, sections)) <= 0)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        internal static CardWrapper[] GetMarksStartingInRange(ABookCard book, string rangeBookref, bool bookmarks)
        {
            List<MarkCard> marks = book.Marks;
            string[] sections = book.Sections;
            List<CardWrapper> dCommands = null;

            if (marks != null)
            { 
                // Scans the whole list without stopping early and keeps either only bookmarks or
                // only other marks, as the flag says.
                for (int i = 0; i < marks.Count; i++)
                {
                    MarkCard markCard = marks[i];
                    if (!markCard.IsDeleted && bookmarks == markCard.IsBookmark)
                    {
                        // A mark is kept when the range's end compares after the mark and the
                        // range's start compares at or before it, that is, when the mark starts
                        // inside the range by these comparers.
                        if (MarkCard.CompareBookrefsEndToStart(rangeBookref, markCard.Bookref, sections) > 0)
                        {
                            if (MarkCard.CompareBookrefsStartToStart(rangeBookref, markCard.Bookref, sections) <= 0)
                            {
                                if (dCommands == null)
                                {
                                    dCommands = new List<CardWrapper>();
                                }
                                dCommands.Add(markCard.Wrap);
                            }
                        }
                    }
                }
            }

            if (dCommands != null)
            {
                return dCommands.ToArray();
            }
            // Null instead of an empty array when nothing matches.
            return null;
        }

        /// <summary>
        /// The Conditional attribute removes every call to this method outside DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        private static void VerifyOrder(List<MarkCard> marks, string[] sections)
        {
            // Runs the comparer over each pair of neighbouring marks, from index 1 to the end.
            for (int i=1; i<marks.Count; i++)
            {
                marks[i-1].CompareBookrefs(marks[i], sections);
            }
        }

        internal static async Task SynchronizeVoiceRecords(List<VoiceRecordAction> voiceRecordActions, ALibrary library,
                                                           StorageFolder deviceBookFolder, ABookCard book)
        {
            // A null list means there is nothing to do; MergeMarks itself always returns a list,
            // possibly empty.
            if (voiceRecordActions == null)
            {
                return;
            }

            for (int i=0; i < voiceRecordActions.Count; i++)
            {
                // The file name comes from the bookref alone, so every action for the same mark
                // affects the same file.
                string fileName = VoiceNoteService.GetFileNameFromBookref(voiceRecordActions[i].Bookref);
                // Each action has its own try, so a failed copy or a missing file skips only that
                // action and the loop goes on with the rest.
                try
                {
                    switch (voiceRecordActions[i].ActionType)
                    {
                        case VoiceRecordActionType.DownloadFromLibrary:
                            await book.CopyFileToDeviceAsync(book.libraryBookFolder, default(SFile), fileName, deviceBookFolder);
                            break;

                        case VoiceRecordActionType.UploadToLibrary:
                            await book.CopyFileToLibraryAsync(book.libraryBookFolder, fileName, deviceBookFolder);
                            // Uploads and library deletes both touch the library book folder after
                            // they change it.
                            await book.TouchBookFolderAsync();
                            break;

                        case VoiceRecordActionType.DeleteFromDevice:
                            // GetFileAsync throws when the file is already gone, and the catch
                            // below takes that as a skipped action.
                            StorageFile file = await deviceBookFolder.GetFileAsync(fileName);
                            await file.DeleteAsync();
                            break;

                        case VoiceRecordActionType.DeleteFromLibrary:
                            var sfile = await book.GetFileAsync(book.libraryBookFolder, fileName);
                            await book.Library.DeleteFileAsync(sfile);
                            await book.TouchBookFolderAsync();
                            break;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Makes a mark for each mp3 file in the library book folder that no mark points to, so a
        /// voice recording is not left without a note.
        /// </summary>
        internal static async Task UpdateVoiceNotesAsync(CardTree2 cardTree, ABookCard book)
        {
            List<MarkCard> marks = book.Marks;
            if (marks == null)
            {
                return;
            }

            var files = await (await cardTree.Library.LibraryFolder.GetFolderAsync(book.Key)).GetFilesAsync();
            for (int i=0; i < files.Count; i++)
            {
                // The name is lower-cased first, so extensions in any letter case match.
                if (files[i].Name.ToLower().EndsWith("mp3"))
                {
                    string bookref = VoiceNoteService.GetBookrefFromFilename(files[i].Name);

                    bool matched = false;
                    for (int j=0; j<marks.Count; j++)
                    {
                        // The exact bookref is compared and deleted marks are not excluded, so a
                        // deleted mark at that place also counts as a match and no new mark is
                        // made.
                        if (marks[j].Bookref == bookref)
                        {
                            matched = true;
                            break;
                        }
                    }
                    
                    if (!matched)
                    {
                        // Goes through CreateMark, so the new mark is counted as a note, placed in
                        // order, queued for saving, and skipped while the collection is not ready.
                        // Since marks is the same list, the inner loop sees it for the next file.
                        CreateMark(cardTree, book, bookref, "1", "Voice Record Recovered", VoiceNoteService.CharEllipsis);
                        AnalyticsTracker.CountVoiceNoteAutorecovery();
                    }
                }
            }
        }

        /// <summary>
        /// Merges two bookref-ordered lists in one pass and changes deviceCards in place until it
        /// holds the merged result. The out flags report which side must be saved, and
        /// voiceRecordActions lists the file steps that bring the voice notes in line with the
        /// chosen cards.
        /// </summary>
        internal static void MergeMarks(List<MarkCard> libraryCards, List<MarkCard> deviceCards,
                                        string[] sections, out bool libraryNeedsUpdate,
                                        out bool deviceNeedsUpdate, out List<VoiceRecordAction> voiceRecordActions)
        {
            libraryNeedsUpdate = false;
            deviceNeedsUpdate = false;
            voiceRecordActions = new List<VoiceRecordAction>();
            int deviceIndex = 0;
            // deviceIndex only moves forward. Each library card either goes in before the current
            // device card, matches it, or lets device cards that have no library counterpart pass.
            // With library [A, C] and device [B, C], A goes in before B, B is passed with the
            // library marked for update, and C matches C.
            foreach (MarkCard libraryCard in libraryCards)
            {
                while (true)
                {
                    // When the device list runs out, the remaining library cards are appended in
                    // order. Only live notes trigger a download.
                    if (deviceIndex == deviceCards.Count)
                    {
                        deviceCards.Insert(deviceIndex, libraryCard);
                        deviceIndex++;
                        deviceNeedsUpdate = true;
                        if (!libraryCard.IsDeleted && libraryCard.IsNote)
                        {
                            voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.DownloadFromLibrary, libraryCard.Bookref));
                        }
                        break;
                    }

                    MarkCard deviceCard = deviceCards[deviceIndex];
                    int compareResult = libraryCard.CompareBookrefs(deviceCard, sections);
                    // The library card comes before the current device card, so the device never
                    // had it; it goes in at this position.
                    if (compareResult < 0)
                    {
                        deviceCards.Insert(deviceIndex, libraryCard);
                        deviceIndex++;
                        deviceNeedsUpdate = true;
                        if (!libraryCard.IsDeleted && libraryCard.IsNote)
                        {
                            voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.DownloadFromLibrary, libraryCard.Bookref));
                        }
                        break;
                    }

                    if (compareResult == 0)
                    {
                        // Different load times mean the two copies come from different loads, so
                        // the notes rule below applies, and the newer load time picks the
                        // direction of the voice file.
                        if (libraryCard.TimeLoaded != deviceCard.TimeLoaded)
                        {
                            // Until turning off bookmarks is found to change marks, both notes and bookmarks can be present and the notes should always
                            // prevail, regardless of which is newer.  In some complicated circumstance (certainly the wrong order of updating marks), the
                            // sync may take the bookmark without checking current state of library. 
                            if (!deviceCard.IsBookmark || !libraryCard.IsBookmark)
                            {
                                // A device bookmark gives way to a library mark that is not a
                                // bookmark. Otherwise a differing library note is merged into the
                                // device card, and both sides need saving.
                                if (deviceCard.IsBookmark && !libraryCard.IsBookmark)
                                {
                                    deviceCards[deviceIndex] = libraryCard;
                                    deviceNeedsUpdate = true;
                                }
                                else if (libraryCard.Note != null && libraryCard.Note != deviceCard.Note)
                                {
                                    deviceCard.MergeNotes(libraryCard);
                                    deviceNeedsUpdate = true;
                                    libraryNeedsUpdate = true;
                                }
                            }

                            // A library load time that is not newer sends the file the other way:
                            // a device-side deletion removes the library file, and otherwise a
                            // note is uploaded.
                            if (libraryCard.TimeLoaded > deviceCard.TimeLoaded)
                            {
                                if (libraryCard.IsDeleted && !deviceCard.IsDeleted)
                                {
                                    voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.DeleteFromDevice, libraryCard.Bookref));
                                }
                                else if (libraryCard.IsNote)
                                {
                                    voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.DownloadFromLibrary, libraryCard.Bookref));
                                }
                            }
                            else
                            {
                                if (deviceCard.IsDeleted && !libraryCard.IsDeleted)
                                {
                                    voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.DeleteFromLibrary, deviceCard.Bookref));
                                }
                                else if (libraryCard.IsNote)
                                {
                                    voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.UploadToLibrary, deviceCard.Bookref));
                                }
                            }
                        }
                        else if (libraryCard.TimeModified > deviceCard.TimeModified)
                        {
                            deviceCards[deviceIndex] = libraryCard;
                            deviceNeedsUpdate = true;

                            if (libraryCard.IsDeleted)
                            {
                                voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.DeleteFromDevice, deviceCard.Bookref));
                            }
                            else if (libraryCard.IsNote)
                            {
                                voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.DownloadFromLibrary, deviceCard.Bookref));
                            }
                        }
                        else if (libraryCard.TimeModified < deviceCard.TimeModified)
                        {
                            libraryNeedsUpdate = true;
                            if (deviceCard.IsDeleted)
                            {
                                voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.DeleteFromLibrary, deviceCard.Bookref));
                            }
                            else if (deviceCard.IsNote)
                            {
                                voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.UploadToLibrary, deviceCard.Bookref));
                            }
                        }
                        deviceIndex++;
                        break;
                    }

                    // Reached when the library card comes after this device card, so the device
                    // card has no library counterpart. The pointer moves on while the same library
                    // card stays and the loop tests it against the next device card.
                    deviceIndex++;
                    libraryNeedsUpdate = true;
                    if (!deviceCard.IsDeleted && deviceCard.IsNote)
                    {
                        voiceRecordActions.Add(new VoiceRecordAction(VoiceRecordActionType.UploadToLibrary, deviceCard.Bookref));
                    }
                }
            }

            // Device cards left over after the last library card are also missing from the
            // library.
            if (deviceIndex < deviceCards.Count)
            {
                libraryNeedsUpdate = true;
            }
        }

        /// <summary>
        /// True only when at least one card is not deleted; null or empty lists give false.
        /// </summary>
        internal static bool HasMarks(List<MarkCard> marks)
        {
            if (marks != null && marks.Count > 0)
            {
                for (int i = 0; i < marks.Count; i++)
                {
                    if (!marks[i].IsDeleted)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when there are no live marks. Otherwise the text is a localized book and
        /// author header, a delimiter line, then each live mark followed by its own delimiter.
        /// </summary>
        internal static string GetMarksPlainText(ABookCard book)
        {
            List<MarkCard> marks = book.Marks;
            if (HasMarks(marks))
            {
                StringBuilder plainText = new StringBuilder();
                plainText.Append(LocalizationService.GetString("library_book"));
                plainText.Append(": ");
                plainText.Append(book.Title);
                plainText.Append("\n");
                plainText.Append(LocalizationService.GetString("library_author"));
                plainText.Append(": ");
                plainText.Append(book.FirstAuthor);
                plainText.Append("\n");
                plainText.Append(MarkCollection.delimiter);

                for (int i = 0; i < marks.Count; i++)
                {
                    if (!marks[i].IsDeleted)
                    {
                        marks[i].AppendMarkPlainText(plainText, book, false);
                        plainText.Append(MarkCollection.delimiter);
                    }
                }

                return plainText.ToString();
            }
            return null;
        }

        /// <summary>
        /// Returns null when there are no live marks. Otherwise two headings hold the title and
        /// first author, entity-encoded through MarkCard, and an ordered list has one item per live
        /// mark.
        /// </summary>
        internal static string GetMarksHtml(ABookCard book)
        {
            List<MarkCard> marks = book.Marks;
            if (HasMarks(marks))
            {
                StringBuilder html = new StringBuilder();
                html.Append("<h2>");
                html.Append(LocalizationService.GetString("library_book"));
                html.Append(": \"");
                html.Append(MarkCard.Entititize(book.Title));
                html.Append("\"</h2>");
                html.Append("<h2>");
                html.Append(LocalizationService.GetString("library_author"));
                html.Append(": \"");
                html.Append(MarkCard.Entititize(book.FirstAuthor));
                html.Append("\"</h2>");
                html.Append("<br />");

                html.Append("<ol>");
                for (int i = 0; i < marks.Count; i++)
                {
                    if (!marks[i].IsDeleted)
                    {
                        MarkCard markCard = marks[i];
                        html.Append("<li>");
                        markCard.AppendMarkHtml(html, book, false);
                        html.Append("</li>");
                    }
                }
                html.Append("</ol>");
                return html.ToString();
            }
            return null;
        }

        /// <summary>
        /// Never returns null. With no live marks it returns the empty and help strings joined with
        /// no markup added; otherwise it returns one div styled with the reading font setting and
        /// black text.
        /// </summary>
        internal static string GetMarksFlyoutHtml(ABookCard book)
        {
            List<MarkCard> marks = book.Marks;
            StringBuilder html = new StringBuilder();
            if (!HasMarks(marks))
            {
                html.Append(LocalizationService.GetString("readingview_marksEmpty"));
                html.Append(LocalizationService.GetString("readingview_marksHelp"));
            }
            else
            {
                string fontStyle = AppSettings.Readingview_fontStyle;
                html.Append("<div style=\"");
                // The setting is placed as it is inside the style attribute, right before the
                // colour declaration.
                html.Append(fontStyle);
                html.Append(" color:black;\">");
                for (int i = 0; i < marks.Count; i++)
                {
                    if (!marks[i].IsDeleted)
                    {
                        marks[i].AppendMarkView(html);
                    }
                }
                html.Append("</div>");
            }
            return html.ToString();
        }
    }
}
