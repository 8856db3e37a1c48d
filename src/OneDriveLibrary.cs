/*
 * Connects the library to a OneDrive drive through Microsoft Graph. It gets a bearer token from
 * the Windows web account manager, either silently or through the account settings pane, and then
 * makes HTTP calls to list, look up, create, rename-by-property and delete items, read the quota,
 * and download or upload files. Every Graph call goes through BuildUrlAsync, which refreshes the
 * token when it is missing or older than expirationHalftime, sets the Authorization header on that
 * call's own HttpClient, and prefixes relative paths with the Graph base URL. Provider and account
 * ids persist in AppSettings between sessions, while the inherited AccessToken is set or cleared
 * by the authentication methods. HTTP failures surface as LibraryException unless a method catches
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Authentication.Web.Core;
using Windows.Security.Credentials;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.UI;
using Windows.UI.ApplicationSettings;
using Windows.UI.Popups;

namespace Scriptorium
{
	class OneDriveLibrary: ALibrary
	{
		private const int UserNotFoundLoginExceptionHResult = unchecked((int)0x80070525);

		// This one is less obvious. I cannot find it documented anywhere.
		// It happens if user does not consent to app's access to account.
		private const int ConsentNotGrantedExceptionHResult = unchecked((int)0x8086000c);
		private const int InvalidClientExceptionHResult = unchecked((int)0x80860003);
		private const int InvalidAuthTargetExceptionHResult = unchecked((int)0x80860001);

		// Downloading external URI is not supported.
		private const int RequestIsNotSupported = unchecked((int)0x80070032);

		/// <summary>
		/// Read once when the type is initialised. Relative paths are appended directly to this
		/// value, so an override must end with a slash just as the default does.
		/// </summary>
		private static readonly string MicrosoftGraphApiPrefix = Environment.GetEnvironmentVariable("SCRIPTORIUM_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0/";

		/// <summary>
		/// Space-separated scopes sent with every token request, both silent and interactive.
		/// </summary>
		private const string scope = "files.readwrite offline_access";

		/// <summary>
		/// Shared by all instances. It exists only while the interactive sign-in waits and is null
		/// otherwise; the account command callback cancels it to end the wait early.
		/// </summary>
		static CancellationTokenSource authenticationDelaySource;

		internal OneDriveLibrary(CardTree2 cardTree, StorageFolder libraryFolder): base(cardTree, libraryFolder)
		{
		}

		/// <summary>
		/// Resolves the library folder under the drive root by name. If the folder is missing and
		/// the library was already attached, it detaches instead of creating a new folder. Any
		/// exception is counted and yields default, so callers see a null-like result rather than
		/// an error.
		/// </summary>
		internal override async Task<SFolder> OpenOrCreateLibrarySilentlyAsync(string libraryFolderName)
		{
			try
			{
				// The root item is built locally rather than fetched. Its path is what
				// GetOneDriveFolderItemPath and OneDriveFolderChildrenPath build on.
				SFolder rootFolder = new SFolder(this, new OneDriveItem("me/drive/root", "Root", "me/drive/root:", 0, DateTime.Now, true));

				OneDriveItem item = await GetFolderItemByNameAsync(rootFolder, libraryFolderName);

				if (item == null)
				{
					if (IsAttached)
					{
						// We have to detach from the library already here to not obscure the cause of the error.
						DetachFromLibrary(true);
					}
					else
					{
						// Creation uses conflictBehavior 'fail', so a folder that appears in the
						// meantime makes this throw, and the catch below returns default.
						item = await CreateFolderAsync(rootFolder, libraryFolderName);
					}
				}

				if (item != null)
				{
					SFolder libraryFolder = new SFolder(this, item);
					// Refreshes the quota as a side effect of opening. That method swallows its
					// own errors, so a quota failure does not stop the folder from being returned.
					await UpdateStorageQuota();
					return libraryFolder;
				}
			}
			catch (Exception)
			{
				AnalyticsTracker.CountError(124);
			}

			return default;
		}

		internal override async Task SignOutAsync(string providerId, string accountId)
		{
			try
			{
				// The token is cleared first, so the local session ends even if the account lookup
				// or sign-out below throws; all such exceptions are swallowed.
				ClearAccessToken();

				if (providerId != null && accountId != null)
				{
					WebAccountProvider provider = await WebAuthenticationCoreManager.FindAccountProviderAsync(providerId);

					if (provider != null)
					{
						WebAccount account = await WebAuthenticationCoreManager.FindAccountAsync(provider, accountId);
						if (account != null)
						{
							await account.SignOutAsync();
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns true only when a token was obtained without any UI. Every false path clears the
		/// token, so IsAccessTokenAvailable agrees with the result.
		/// </summary>
		internal override async Task<bool> AuthenticateAccessToLibrarySilentAsync()
		{
			// Offline, or on a metered connection while metered sync is disabled, no token request
			// is attempted at all.
			if (!NetworkConnectionStatus.IsConnected || (NetworkConnectionStatus.IsMetered && !IsSynchronizationMeteredEnabled))
			{
				ClearAccessToken();
				return false;
			}

			try
			{
				string accountId = AppSettings.User_account_id;
				string providerId = AppSettings.User_provider_id;

				if (String.IsNullOrEmpty(providerId) || String.IsNullOrEmpty(accountId))
				{
					// Signed out, inform about it via token reset.
					ClearAccessToken();
					return false;
				}

				WebAccountProvider provider = await WebAuthenticationCoreManager.FindAccountProviderAsync(providerId);
				WebAccount account = await WebAuthenticationCoreManager.FindAccountAsync(provider, accountId);

				// The stored account no longer exists on this device, so the saved ids are
				// forgotten. Later calls then take the signed-out branch above.
				if (account == null)
				{
					AppSettings.User_account_id = null;
					AppSettings.User_provider_id = null;
					ClearAccessToken();
					return false;
				}

				// GetTokenSilentlyAsync never shows UI; any status other than Success, such as
				// needing user interaction, simply clears the token.
				WebTokenRequest webTokenRequest = new WebTokenRequest(provider, OneDriveLibrary.scope);
				WebTokenRequestResult webTokenRequestResult = await WebAuthenticationCoreManager.GetTokenSilentlyAsync(webTokenRequest, account);
				if (webTokenRequestResult.ResponseStatus == WebTokenRequestStatus.Success)
					AccessToken = webTokenRequestResult.ResponseData[0].Token;
				else
					ClearAccessToken();
			}
			catch (Exception)
			{
				ClearAccessToken();
			}

			// A successful token resets the consent flag that other code may have set after a
			// refusal.
			if (IsAccessTokenAvailable)
				IsUserConsentNotGranted = false;

			return IsAccessTokenAvailable;
		}

		/// <summary>
		/// Tries the silent path first. Otherwise it shows the add-account pane with a single
		/// provider command and waits up to five seconds for that command to finish. It returns
		/// true only if the command completed and left a token.
		/// </summary>
		internal override async Task<bool> AuthenticateAccessToLibraryWithUserInteractionAsync()
		{
			bool authenticationCompletedNormally = false;

			try
			{
				if (await AuthenticateAccessToLibrarySilentAsync())
					return true;
			}
			catch (Exception)
			{
			}

			try
			{
				// Looks up the provider for the authority and the consumers tenant, which selects
				// personal accounts.
				WebAccountProvider provider = await WebAuthenticationCoreManager.FindAccountProviderAsync("https://login.windows.net", "consumers");
				if (provider != null)
				{
					// A local function, so that the same delegate instance can be unsubscribed
					// after the wait.
					void OnAccountsSettingsPaneCommandsRequestedHandler(AccountsSettingsPane s, AccountsSettingsPaneCommandsRequestedEventArgs e)
					{
						e.WebAccountProviderCommands.Clear();
						e.WebAccountProviderCommands.Add(new WebAccountProviderCommand(provider, async (command) =>
						{
							try
							{
								// RequestTokenAsync may show the sign-in and consent UI. On
								// success, the chosen account's ids are saved so later silent
								// authentication can find it.
								WebTokenRequest webTokenRequest = new WebTokenRequest(command.WebAccountProvider, scope);
								WebTokenRequestResult webTokenRequestResult = await WebAuthenticationCoreManager.RequestTokenAsync(webTokenRequest);
								if (webTokenRequestResult.ResponseStatus == WebTokenRequestStatus.Success)
								{
									WebAccount account = webTokenRequestResult.ResponseData[0].WebAccount;
									AppSettings.User_provider_id = account.WebAccountProvider.Id;
									AppSettings.User_account_id = account.Id;
									AccessToken = webTokenRequestResult.ResponseData[0].Token;
								}
								else
								{
									ClearAccessToken();
									AnalyticsTracker.CountError(165);
								}
								// Marks completion even when the request failed, so the check
								// after the wait relies on IsAccessTokenAvailable to tell the two
								// apart. Cancel then ends the five-second delay early.
								authenticationCompletedNormally = true;
								authenticationDelaySource.Cancel();
							}
							catch (Exception)
							{
							}
						}));
					}

					AccountsSettingsPane accountsSettingsPane = AccountsSettingsPane.GetForCurrentView();
					accountsSettingsPane.AccountCommandsRequested += OnAccountsSettingsPaneCommandsRequestedHandler;
					await AccountsSettingsPane.ShowAddAccountAsync();
					
					// Some users may find it a little surprising that Scriptorium and Writer let user select provider and may blame it as a sign
					// that the sample app is unpolished. To prevent that, use a little hocus pocus: artificially slow down the process,
					// so user has at least the impression that choice takes some time. The alternative would be to inform user about
					// the need to switch to Scriptorium/Writer after user logs in, which may be also perceived as slightly awkward,
					// although no one has called Scriptorium's currently empty-looking screen elegant either.

					authenticationDelaySource = new CancellationTokenSource();
					try
					{
						// If no account command completes within 5000 ms, the delay runs out and
						// the method continues with authenticationCompletedNormally still false.
						await Task.Delay(5000, authenticationDelaySource.Token);
					}
					catch (TaskCanceledException)  // Cancel() called by handler's code.
					{
					}
					authenticationDelaySource.Dispose();
					authenticationDelaySource = null;

					// Unsubscribing here keeps a later pane from receiving this call's provider
					// command.
					accountsSettingsPane.AccountCommandsRequested -= OnAccountsSettingsPaneCommandsRequestedHandler;

					if (authenticationCompletedNormally && IsAccessTokenAvailable)
					{
						IsUserConsentNotGranted = false;
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				AnalyticsTracker.Trace("AuthenticateAccessToLibraryWithUserInteractionAsync: " + ex.Message);
			}

			ClearAccessToken();
			return false;
		}

		/// <summary>
		/// Every Graph request goes through here. It ensures a fresh token, puts it on the given
		/// client, and turns a relative Graph path into an absolute URL.
		/// </summary>
		private async Task<string> BuildUrlAsync(string source, HttpClient httpClient)
		{
			// The token is renewed once its age passes expirationHalftime, well before it actually
			// expires. A failed renewal throws rather than sending an unauthenticated request.
			if (IsAccessTokenAvailable == false || (DateTime.Now - accessTokenRequestTime > expirationHalftime))
			{
				ClearAccessToken();
				if (await AuthenticateAccessToLibrarySilentAsync() == false)
				{
					throw new LibraryException("Access token refreshing was insuccessful");
				}
			}

			httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

			// Absolute URLs that already start with the prefix are kept, which lets paging links
			// returned by Graph be passed back in unchanged.
			source = (source.StartsWith(MicrosoftGraphApiPrefix) ? source : MicrosoftGraphApiPrefix + source);

			return source;
		}

		internal override async Task UpdateStorageQuota()
		{
			try
			{
				// These stay -1 if the response has no quota object or lacks either field.
				long total = -1;
				long remaining = -1;

				using (HttpClient httpClient = new HttpClient())
				{
					string url = await BuildUrlAsync("me/drive", httpClient);
					string response = await (await httpClient.GetAsync(url)).Content.ReadAsStringAsync();
					JsonParser parser = new JsonParser(new StringReader(response));
					if (parser.ReadObjectStart())
					{
						do
						{
							string key = parser.ReadKeyName();
							switch (key)
							{
								// Inside the quota object, only total and remaining are read;
								// other values are skipped with ReadValue so the parser stays
								// aligned.
								case "quota":
									if (parser.ReadObjectStart())
									{
										do
										{
											key = parser.ReadKeyName();
											switch (key)
											{
												case "total": total = parser.ReadLong(); break;
												case "remaining": remaining = parser.ReadLong(); break;
												default: parser.ReadValue(); break;
											}
										} while (parser.ReadComma());
									}
									parser.ReadObjectEnd();
									break;
								// A Graph error body is reported, and the quota is then stored
								// with whatever values were read, -1 by default.
								case "error":
									AnalyticsTracker.CountError(135);
									OneDriveItem.ReportHttpError(parser);
									break;
								default:
									parser.ReadValue();
									break;
							}
						} while (parser.ReadComma());
						parser.ReadObjectEnd();
					}
				}

				// On any exception this line is never reached, so the previous libraryStorageQuota
				// remains in place.
				libraryStorageQuota = new SLibraryStorageQuota(total, remaining);
			}
			catch (Exception)
			{
				AnalyticsTracker.CountError(130);
			}
		}

		/// <summary>
		/// Fetches a Graph resource as text and throws LibraryException on any non-success status.
		/// Paging and folder property reads depend on it.
		/// </summary>
		internal async Task<string> GetTextAsync(string source)
		{
			using (HttpClient httpClient = new HttpClient())
			{
				string url = await BuildUrlAsync(source, httpClient);
				HttpResponseMessage httpResponseMessage = await httpClient.GetAsync(url);

				if (!httpResponseMessage.IsSuccessStatusCode)
				{
					throw new LibraryException("HTTP error (GetTextAsync): code=" + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
				}

				return await httpResponseMessage.Content.ReadAsStringAsync();
			}
		}

		/// <summary>
		/// Downloads a file's content through its OneDriveFileContentPath and returns the response
		/// stream.
		/// </summary>
		internal async Task<Stream> GetStreamAsync(SFile file)
		{
			HttpClientHandler httpClientHandler = new HttpClientHandler();
			httpClientHandler.MaxRequestContentBufferSize = 10000000;

			using (HttpClient httpClient = new HttpClient(httpClientHandler))
			{
				string url = await BuildUrlAsync(file.OneDriveFileContentPath, httpClient);
				HttpResponseMessage httpResponseMessage = await httpClient.GetAsync(url);

				if (!httpResponseMessage.IsSuccessStatusCode)
				{
					throw new LibraryException("HTTP error (GetStreamAsync): code=" + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
				}

				return await httpResponseMessage.Content.ReadAsStreamAsync();
			}
		}

		/// <summary>
		/// Uploads a string as a file's content with a single PUT and returns the response body,
		/// which is the resulting item's JSON.
		/// </summary>
		internal async Task<string> PutTextAsync(SFolder folder, string fileName, string text)
		{
			HttpClientHandler httpClientHandler = new HttpClientHandler();
			httpClientHandler.MaxRequestContentBufferSize = 10000000;

			using (HttpClient httpClient = new HttpClient(httpClientHandler))
			{
				string url = await BuildUrlAsync(folder.GetOneDriveFileContentPath(fileName), httpClient);

				// StreamWriter writes UTF-8 by default. Position must be reset to 0 after Flush,
				// or StreamContent would send an empty body.
				MemoryStream memoryStream = new MemoryStream();
				StreamWriter streamWriter = new StreamWriter(memoryStream);
				streamWriter.Write(text);
				streamWriter.Flush();
				memoryStream.Position = 0;
				HttpContent httpContent = new StreamContent(memoryStream);

				HttpResponseMessage httpResponseMessage = await httpClient.PutAsync(url, httpContent);

				if (!httpResponseMessage.IsSuccessStatusCode)
				{
					if (httpResponseMessage.StatusCode == HttpStatusCode.InsufficientStorage)
						throw new LibraryException("resource_quota_exceeded", httpResponseMessage.StatusCode.ToString());
					throw new LibraryException("HTTP error (PutTextAsync): " + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
				}

				return await httpResponseMessage.Content.ReadAsStringAsync();
			}
		}

		internal async Task<string> PutFileAsync(SFolder folder, string fileName, StorageFile sourceFile)
		{
			// The size decides the upload method: under 4194304 bytes (4 MiB) a single PUT,
			// otherwise an upload session sent in chunks.
			BasicProperties basicProperties = await sourceFile.GetBasicPropertiesAsync();

			// Filesize below 4MB -> normal upload

			if (basicProperties.Size < 4194304)
			{
				HttpClientHandler httpClientHandler = new HttpClientHandler();
				httpClientHandler.MaxRequestContentBufferSize = 10000000;

				using (HttpClient httpClient = new HttpClient(httpClientHandler))
				{
					string url = await BuildUrlAsync(folder.GetOneDriveFileContentPath(fileName), httpClient);

					// The long timeout allows a slow single-request upload of up to 4 MiB.
					httpClient.Timeout = TimeSpan.FromMinutes(15);

					using (Stream stream = await sourceFile.OpenStreamForReadAsync())
					{
						HttpContent httpContent = new StreamContent(stream);
						HttpResponseMessage httpResponseMessage = await httpClient.PutAsync(url, httpContent);

						if (!httpResponseMessage.IsSuccessStatusCode)
						{
							if (httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized)
								throw new LibraryException("UnauthorizedBookUpload", httpResponseMessage.StatusCode.ToString());
							else if (httpResponseMessage.StatusCode == HttpStatusCode.InsufficientStorage)
								throw new LibraryException("resource_quota_exceeded", httpResponseMessage.StatusCode.ToString());
							else
								throw new LibraryException("HTTP error (PutFileAsync): " + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
						}

						return await httpResponseMessage.Content.ReadAsStringAsync();
					}
				}
			}

			// Filesize above 4MB -> chunked request

			else
			{
				// Filled from the upload session response. If the response lacks uploadUrl, it
				// stays null when the chunks are sent.
				string chunkedUploadUrl = null;
				string response = null;

				using (HttpClient httpClient = new HttpClient())
				{
					// Creates an upload session on the item path. Unlike the single PUT, this asks
					// Graph to rename on a name conflict.
					string url = await BuildUrlAsync(folder.GetOneDriveFolderItemPath(fileName) + ":/createUploadSession", httpClient);
					HttpContent httpContent = new StringContent(JsonWriter.GetJsonString("{'@microsoft.graph.conflictBehavior':'rename'}"), Encoding.UTF8, "application/json");
					HttpResponseMessage httpResponseMessage = await httpClient.PostAsync(url, httpContent);
					if (!httpResponseMessage.IsSuccessStatusCode)
					{
						if (httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized)
							throw new LibraryException("UnauthorizedBookUpload", httpResponseMessage.StatusCode.ToString());
						else if (httpResponseMessage.StatusCode == HttpStatusCode.InsufficientStorage)
							throw new LibraryException("resource_quota_exceeded", httpResponseMessage.StatusCode.ToString());
						else
							throw new LibraryException("HTTP error (PutFileAsync-BIG): " + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
					}
					response = await httpResponseMessage.Content.ReadAsStringAsync();
					JsonParser parser = new JsonParser(new StringReader(response));
					if (parser.ReadObjectStart())
					{
						do
						{
							string key = parser.ReadKeyName();
							if (key == "uploadUrl")
								chunkedUploadUrl = parser.ReadString();
							else
								parser.ReadValue();
						} while (parser.ReadComma());
						parser.ReadObjectEnd();
					}
				}

				// Each chunk goes to the session URL exactly as returned, with no Bearer header
				// and no prefixing. The last chunk's response body becomes the return value.
				using (Stream stream = await sourceFile.OpenStreamForReadAsync())
				{
					long totalLength = stream.Length;

					// 3276800 bytes is ten times 327680 (320 KiB). A 5,000,000-byte file goes as
					// bytes 0-3276799/5000000, then 3276800-4999999/5000000 with a length of
					// 1723200.
					const long DefaultChunkUploadSize = 3276800;

					byte[] buffer = new byte[DefaultChunkUploadSize];

					long position = 0;

					for (; ; )
					{
						// Read may return fewer bytes than the buffer holds. The range and the
						// position advance both use the actual length, so the ranges stay
						// contiguous.
						int length = stream.Read(buffer, 0, buffer.Length);

						if (length == 0)
							break;

						using (HttpClient httpClient = new HttpClient())
						{
							HttpContent httpContent = new ByteArrayContent(buffer, 0, length);
							httpContent.Headers.Add("Content-Length", length.ToString());
							httpContent.Headers.Add("Content-Range", "bytes " + position.ToString() + "-" + (position + length - 1).ToString() + "/" + totalLength.ToString());

							HttpResponseMessage httpResponseMessage = await httpClient.PutAsync(chunkedUploadUrl, httpContent);
							if (!httpResponseMessage.IsSuccessStatusCode)
							{
								if (httpResponseMessage.StatusCode == HttpStatusCode.InsufficientStorage)
									throw new LibraryException("resource_quota_exceeded", httpResponseMessage.StatusCode.ToString());
								throw new LibraryException("HTTP error (PutFileAsync-PART): " + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
							}

							response = await httpResponseMessage.Content.ReadAsStringAsync();
						}

						position += length;
					}
				}

				// For a chunked upload this is the body of the final PUT, or the session response
				// if the stream was empty.
				return response;
			}
		}

		/// <summary>
		/// Creates a child folder with a POST to the parent's children path and parses the new item
		/// from the response.
		/// </summary>
		internal async Task<OneDriveItem> CreateFolderAsync(SFolder parentFolder, string folderName)
		{
			using (HttpClient httpClient = new HttpClient())
			{
				string url = await BuildUrlAsync(parentFolder.OneDriveFolderChildrenPath, httpClient);
				// The '{0}' placeholder in the template receives folderName; conflictBehavior
				// 'fail' makes an existing name an HTTP error instead of a renamed copy.
				HttpContent httpContent = new StringContent(JsonWriter.GetJsonString("{ 'name':'{0}', 'folder':{}, '@microsoft.graph.conflictBehavior':'fail' }", folderName), Encoding.UTF8, "application/json");
				HttpResponseMessage httpResponseMessage = await httpClient.PostAsync(url, httpContent);

				if (!httpResponseMessage.IsSuccessStatusCode)
				{
					throw new LibraryException("HTTP error (CreateFolderAsync): code=" + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
				}

				return OneDriveItem.Read(new JsonParser(new StringReader(await httpResponseMessage.Content.ReadAsStringAsync())));
			}
		}

		/// <summary>
		/// Sets a single string property on a folder item with PATCH and returns the updated item
		/// as Graph reports it.
		/// </summary>
		internal async Task<OneDriveItem> ChangeFolderPropertyAsync(SFolder folder, string propertyName, string propertyValue)
		{
			using (HttpClient httpClient = new HttpClient())
			{
				string url = await BuildUrlAsync(folder.OneDriveFolderPath, httpClient);
				HttpContent httpContent = new StringContent(JsonWriter.GetJsonString("{ '{0}':'{1}', '@microsoft.graph.conflictBehavior':'fail' }", propertyName, propertyValue), Encoding.UTF8, "application/json");
				HttpResponseMessage httpResponseMessage = await httpClient.PatchAsync(new Uri(url), httpContent);

				if (!httpResponseMessage.IsSuccessStatusCode)
				{
					throw new LibraryException("HTTP error (ChangeFolderPropertyAsync): " + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
				}

				return OneDriveItem.Read(new JsonParser(new StringReader(await httpResponseMessage.Content.ReadAsStringAsync())));
			}
		}

		/// <summary>
		/// Reads the folder's current item metadata through GetTextAsync, which throws on a
		/// non-success status.
		/// </summary>
		internal async Task<OneDriveItem> GetFolderProperties(SFolder folder)
		{
			return OneDriveItem.Read(new JsonParser(new StringReader(await GetTextAsync(folder.OneDriveFolderPath))));
		}

		/// <summary>
		/// Collects all children of a folder across pages. Each call to ReadItemList adds one page
		/// to the list and returns the next page URL, or null after the last page.
		/// </summary>
		internal override async Task<System.Collections.Generic.IEnumerable<object>> GetFolderItemsAsync(SFolder folder)
		{
			List<OneDriveItem> oneDriveItems = null;
			// Asks for up to 250 children per page. The following pages come from the URLs that
			// ReadItemList returns.
			string url = folder.OneDriveFolderChildrenPath + "?$top=250";

			while ((url = OneDriveItem.ReadItemList(await GetTextAsync(url), ref oneDriveItems)) != null)
			{
			}

			return oneDriveItems;
		}

		/// <summary>
		/// Looks up a child by name. A 404 is the normal 'not found' case and returns null; any
		/// other failure throws.
		/// </summary>
		internal async Task<OneDriveItem> GetFolderItemByNameAsync(SFolder folder, string itemName)
		{
			using (HttpClient httpClient = new HttpClient())
			{
				string url = await BuildUrlAsync(folder.GetOneDriveFolderItemPath(itemName), httpClient);
				HttpResponseMessage httpResponseMessage = await httpClient.GetAsync(url);

				if (httpResponseMessage.StatusCode == HttpStatusCode.NotFound)
				{
					return null;
				}

				if (!httpResponseMessage.IsSuccessStatusCode)
				{
					throw new LibraryException("HTTP error (GetFolderItemByNameAsync): " + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
				}

				return OneDriveItem.Read(new JsonParser(new StringReader(await httpResponseMessage.Content.ReadAsStringAsync())));
			}
		}

		/// <summary>
		/// Deletes a folder item with HTTP DELETE and throws LibraryException on any non-success
		/// status.
		/// </summary>
		internal override async Task DeleteFolderAsync(SFolder folder)
		{
			using (HttpClient httpClient = new HttpClient())
			{
				string url = await BuildUrlAsync(folder.OneDriveFolderPath, httpClient);
				HttpResponseMessage httpResponseMessage = await httpClient.DeleteAsync(url);

				if (!httpResponseMessage.IsSuccessStatusCode)
				{
					throw new LibraryException("HTTP error (DeleteFolderAsync): " + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
				}
			}
		}

		/// <summary>
		/// Deletes a file item with HTTP DELETE and throws LibraryException on any non-success
		/// status.
		/// </summary>
		internal override async Task DeleteFileAsync(SFile file)
		{
			using (HttpClient httpClient = new HttpClient())
			{
				string url = await BuildUrlAsync(file.OneDriveFilePath, httpClient);
				HttpResponseMessage httpResponseMessage = await httpClient.DeleteAsync(url);

				if (!httpResponseMessage.IsSuccessStatusCode)
				{
					throw new LibraryException("HTTP error (DeleteFileAsync): " + httpResponseMessage.StatusCode + " reason=" + httpResponseMessage.ReasonPhrase + " request=" + httpResponseMessage.RequestMessage);
				}
			}
		}

		/// <summary>
		/// Turns a listed child into book-folder data. Files yield false with every out value at
		/// its default.
		/// </summary>
		internal override bool GetBookFolderData(object item, out string folderName, out SFolder folder, out DateTime modificationTime, out long archivedBookSize)
		{
			OneDriveItem oneDriveItem = (OneDriveItem)item;

			folderName = null;
			folder = default;
			modificationTime = DateTime.MinValue;
			archivedBookSize = 0;

			if (oneDriveItem.IsFolder)
			{
				folderName = oneDriveItem.Name;
				folder = new SFolder(this, oneDriveItem);
				modificationTime = oneDriveItem.UpdatedTime;
				archivedBookSize = oneDriveItem.Size;
			}

			// A folder whose Name is null also returns false, even though the other out values
			// were filled.
			return folderName != null;
		}
	}
}
