/*
 * Turns OneDrive JSON responses into immutable item records, reading them with a streaming
 * JsonParser. ReadItemList walks one page of a listing, reads each entry with Read and appends it
 * to a list the caller owns. It returns the next-page link, so the caller can fetch further pages
 * into the same list. Any "error" object found in a response becomes a LibraryException through
 * ReportHttpError, which always throws.
 */
using Windows.Storage.Streams;
using System;
using System.IO;
using System.Collections.Generic;

namespace Scriptorium
{
	// It's a record in the JSON response of the list of folders or files

				// https://docs.microsoft.com/en-us/onedrive/developer/rest-api/resources/item?view=odsp-graph-online
				// https://docs.microsoft.com/en-us/onedrive/developer/rest-api/api/item_list
				// https://docs.microsoft.com/en-us/onedrive/developer/rest-api/api/item_children

	sealed class OneDriveItem
	{
	internal readonly string Id, Name, Path;
	internal readonly long Size;
	internal readonly DateTime UpdatedTime;
	internal readonly bool IsFolder;

	internal OneDriveItem(string id, string name, string path, long size, DateTime updatedTime, bool isFolder)
		{
		Id = id; Name = name; Path = path; Size = size; UpdatedTime = updatedTime; IsFolder = isFolder;
		}

	internal bool IsFile { get { return !IsFolder; } }

	/// <summary>
	/// Reads one item object key by key and skips unknown keys with ReadValue, so the parser stays
	/// in position. The presence of a "folder" or "file" key decides the item's kind, not its
	/// content. UpdatedTime comes from fileSystemInfo.lastModifiedDateTime and is DateTime.MinValue
	/// when that value is missing or can't be parsed.
	/// </summary>
	internal static OneDriveItem Read(JsonParser json)
		{
		string id = "", name = "", path = "";
		long size = 0;
		DateTime updatedTime = DateTime.MinValue, createdTime = DateTime.MinValue;
		bool isFolder = false, isFile = false;
		if (json.ReadObjectStart())
			{
			do switch (json.ReadKeyName())
				{
				case "id": id = json.ReadString(); break;
				case "name": name = json.ReadString(); break;
				case "size": size = json.ReadLong(); break;

				case "parentReference":
					if (json.ReadObjectStart())
						{
						do switch (json.ReadKeyName()) { case "path": path = json.ReadString(); break; default: json.ReadValue(); break; }
						while (json.ReadComma());
						}
					json.ReadObjectEnd();
					break;

				case "folder": isFolder = true;
					if (json.ReadObjectStart())
						{
						// The child count is read and thrown away only so that the value is
						// consumed.
						do switch (json.ReadKeyName()) { case "childCount": json.ReadInt(); break; default: json.ReadValue(); break; }
						while (json.ReadComma());
						}
					json.ReadObjectEnd();
					break;

				case "file": isFile = true; json.ReadValue(); break;

				case "fileSystemInfo":
					if (json.ReadObjectStart())
						{
						do switch (json.ReadKeyName())
							{
							case "createdDateTime": DateTime.TryParse(json.ReadString(), out createdTime); break;
							case "lastModifiedDateTime": DateTime.TryParse(json.ReadString(), out updatedTime); break;
							default: json.ReadValue(); break;
							}
						while (json.ReadComma());
						}
					json.ReadObjectEnd();
					break;

				case "@odata.nextLink": json.ReadValue(); break;
				case "error": ReportHttpError(json); break;
				default: json.ReadValue(); break;
				}
			while (json.ReadComma());
			json.ReadObjectEnd();
			}

		if (id == null || name == null)
			throw new LibraryException("folder_item_expected", "A response with a single OneDrive item is expected.");

		// Exactly one of folder and file must be present, so an item with neither or with both is
		// rejected.
		if (!isFolder && !isFile || isFolder && isFile)
			throw new LibraryException("folder_or_file_expected", "A response does not represent neither file nor folder.");

		return new OneDriveItem(id, name, path, size, updatedTime, isFolder);
		}

	/// <summary>
	/// itemList may be null on the first page, and it is created here; because it is passed by ref,
	/// the caller keeps it across pages. Returns null when the response has no nextLink, which
	/// marks the last page.
	/// </summary>
	internal static string ReadItemList(string httpResponse, ref List<OneDriveItem> itemList)
		{
		if (itemList == null)
			itemList = new List<OneDriveItem>();

		string nextLink = null;
		JsonParser json = new JsonParser(new StringReader(httpResponse));
		if (json.ReadObjectStart())
			do switch (json.ReadKeyName())
				{
				case "@odata.nextLink": nextLink = json.ReadString(); break;

				case "value":
					if (json.ReadArrayStart())
						do
							{
							OneDriveItem item = OneDriveItem.Read(json);
							bool isNew = true;
							// child IDs are not unique @MicrosoftDocs/onedrive-api-docs #953
							for (int i = 0; i < itemList.Count; i++)
								if (itemList[i].Id == item.Id) 
									{ isNew = false; break; }
							if (isNew) itemList.Add(item); 
							}
						while (json.ReadComma());
					json.ReadArrayEnd();
					break;

				case "error": ReportHttpError(json); break;
				default: json.ReadValue(); break;
				}
			while (json.ReadComma());
		json.ReadObjectEnd();

		if (itemList == null)
			throw new LibraryException("data_expected", "A response with a list of OneDrive items is expected.");
	
		return nextLink;
		}

	/// <summary>
	/// Never returns normally: the code and message are empty strings when absent, and they are
	/// thrown as a LibraryException.
	/// </summary>
	internal static void ReportHttpError(JsonParser json)
		{
		string errorCode = "", errorMessage = "";
		if (json.ReadObjectStart()) do switch (json.ReadKeyName())
			{
			case "code": errorCode = json.ReadString(); break;
			case "message": errorMessage = json.ReadString(); break;
			default: json.ReadValue(); break;
			}
			while (json.ReadComma());
		json.ReadObjectEnd();
		
		throw new LibraryException(errorCode, errorMessage);
		}
	}
}
