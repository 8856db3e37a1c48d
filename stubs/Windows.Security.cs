// Stand-in for the Windows Runtime's Windows.Security namespaces and Windows.System.Profile: hashing and hex on
// System.Security.Cryptography, the hardware token from /etc/machine-id, and a plain sign-in stand-in (the web
// account manager and the accounts pane) that always finds the provider, an account and a token for the local user,
// and records a sign-out (printed; the account is then found again only after an interactive sign-in); without a
// network (SCRIPTORIUM_NETWORK offline) no token is given.
// The token is "local-token-" + the user name; the local cloud server accepts any bearer token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Authentication.Web.Core;
using Windows.Security.Credentials;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
	public enum BinaryStringEncoding { Utf8 = 0, Utf16LE = 1, Utf16BE = 2 }

	public static class CryptographicBuffer
	{
		public static IBuffer ConvertStringToBinary (string value, BinaryStringEncoding encoding)
		{
			Encoding textEncoding = encoding == BinaryStringEncoding.Utf16LE ? Encoding.Unicode
				: encoding == BinaryStringEncoding.Utf16BE ? Encoding.BigEndianUnicode : Encoding.UTF8;
			return new Windows.Storage.Streams.Buffer(textEncoding.GetBytes(value ?? ""));
		}

		// Lower-case hex, as WinRT gives it.
		public static string EncodeToHexString (IBuffer buffer)
		{
			return Convert.ToHexStringLower(buffer.ToArray());
		}
	}
}

namespace Windows.Security.Cryptography.Core
{
	public sealed class HashAlgorithmProvider
	{
		HashAlgorithmProvider () { }

		// Only MD5 is asked for; another name throws, as an unknown algorithm does on Windows.
		public static HashAlgorithmProvider OpenAlgorithm (string algorithm)
		{
			if (!string.Equals(algorithm, "MD5", StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Unsupported hash algorithm: " + algorithm, "algorithm");
			return new HashAlgorithmProvider();
		}

		public IBuffer HashData (IBuffer data)
		{
			return new Windows.Storage.Streams.Buffer(MD5.HashData(data.ToArray()));
		}
	}
}

namespace Windows.System.Profile
{
	public sealed class HardwareToken
	{
		internal HardwareToken (IBuffer id)
		{
			Id = id;
		}

		public IBuffer Id { get; private set; }
	}

	public static class HardwareIdentification
	{
		// The token is the bytes of /etc/machine-id (trimmed) when it is there, else the MD5 of the machine name.
		public static HardwareToken GetPackageSpecificToken (IBuffer nonce)
		{
			byte[] id = null;
			try
			{
				if (File.Exists("/etc/machine-id"))
				{
					string text = File.ReadAllText("/etc/machine-id").Trim();
					if (text.Length > 0)
						id = Encoding.ASCII.GetBytes(text);
				}
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			if (id == null)
				id = MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName));
			return new HardwareToken(new Windows.Storage.Streams.Buffer(id));
		}
	}
}

namespace Windows.Security.Credentials
{
	public sealed class WebAccountProvider
	{
		internal WebAccountProvider (string id)
		{
			Id = id;
		}

		public string Id { get; private set; }
	}

	public sealed class WebAccount
	{
		internal WebAccount (WebAccountProvider webAccountProvider, string userName)
		{
			WebAccountProvider = webAccountProvider;
			Id = userName;
		}

		public string Id { get; private set; }
		public WebAccountProvider WebAccountProvider { get; private set; }

		// Signs the account out of this process: it is not found again until the next interactive sign-in. The
		// sign-out is printed, as the launcher prints what it opens.
		public IAsyncAction SignOutAsync ()
		{
			WebAuthenticationCoreManager.signedOut.Add(Id);
			Console.WriteLine("sign-out " + Id);
			return new TaskAsyncInfo<bool>(Task.FromResult(true));
		}
	}
}

namespace Windows.Security.Authentication.Web.Core
{
	public enum WebTokenRequestStatus { Success = 0, UserInteractionRequired = 3, ProviderError = 5 }

	public sealed class WebTokenRequest
	{
		public WebTokenRequest (WebAccountProvider provider, string scope)
		{
			WebAccountProvider = provider;
		}

		public WebAccountProvider WebAccountProvider { get; private set; }
	}

	public sealed class WebTokenResponse
	{
		internal WebTokenResponse (string token, WebAccount webAccount)
		{
			Token = token;
			WebAccount = webAccount;
		}

		public string Token { get; private set; }
		public WebAccount WebAccount { get; private set; }
	}

	public sealed class WebTokenRequestResult
	{
		internal WebTokenRequestResult (WebTokenRequestStatus status, WebTokenResponse response)
		{
			ResponseStatus = status;
			ResponseData = response == null ? new WebTokenResponse[0] : new[] { response };
		}

		public WebTokenRequestStatus ResponseStatus { get; private set; }
		public IReadOnlyList<WebTokenResponse> ResponseData { get; private set; }
	}

	// The local user is the only account; every provider id is found, and a token is given silently and on request.
	// An account signed out is not found until it signs in again through RequestTokenAsync.
	public static class WebAuthenticationCoreManager
	{
		internal static readonly HashSet<string> signedOut = new HashSet<string>();

		internal static string LocalUser
		{
			get { return string.IsNullOrEmpty(Environment.UserName) ? "user" : Environment.UserName; }
		}

		static IAsyncOperation<T> Done<T> (T result)
		{
			return new TaskAsyncInfo<T>(Task.FromResult(result));
		}

		static WebTokenRequestResult Success (WebAccountProvider provider)
		{
			WebAccount account = new WebAccount(provider, LocalUser);
			return new WebTokenRequestResult(WebTokenRequestStatus.Success, new WebTokenResponse("local-token-" + LocalUser, account));
		}

		public static IAsyncOperation<WebAccountProvider> FindAccountProviderAsync (string webAccountProviderId)
		{
			return FindAccountProviderAsync(webAccountProviderId, null);
		}

		public static IAsyncOperation<WebAccountProvider> FindAccountProviderAsync (string webAccountProviderId, string authority)
		{
			return Done(string.IsNullOrEmpty(webAccountProviderId) ? null : new WebAccountProvider(webAccountProviderId));
		}

		// Null for an id other than the local user's, as for an account that is gone from the system.
		public static IAsyncOperation<WebAccount> FindAccountAsync (WebAccountProvider provider, string webAccountId)
		{
			return Done(provider != null && webAccountId == LocalUser && !signedOut.Contains(webAccountId) ? new WebAccount(provider, LocalUser) : null);
		}

		// Without a network (the network stand-in reports no profile) the provider can't be reached: ProviderError.
		static bool Offline
		{
			get { return Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile() == null; }
		}

		public static IAsyncOperation<WebTokenRequestResult> GetTokenSilentlyAsync (WebTokenRequest request, WebAccount webAccount)
		{
			if (webAccount == null)
				return Done(new WebTokenRequestResult(WebTokenRequestStatus.UserInteractionRequired, null));
			if (Offline)
				return Done(new WebTokenRequestResult(WebTokenRequestStatus.ProviderError, null));
			return Done(Success(webAccount.WebAccountProvider ?? request.WebAccountProvider));
		}

		public static IAsyncOperation<WebTokenRequestResult> RequestTokenAsync (WebTokenRequest request)
		{
			if (Offline)
				return Done(new WebTokenRequestResult(WebTokenRequestStatus.ProviderError, null));
			signedOut.Remove(LocalUser);
			return Done(Success(request.WebAccountProvider));
		}
	}
}

namespace Windows.UI.ApplicationSettings
{
	public delegate void WebAccountProviderCommandInvokedHandler (WebAccountProviderCommand command);

	public sealed class WebAccountProviderCommand
	{
		public WebAccountProviderCommand (WebAccountProvider webAccountProvider, WebAccountProviderCommandInvokedHandler invoked)
		{
			WebAccountProvider = webAccountProvider;
			Invoked = invoked;
		}

		public WebAccountProvider WebAccountProvider { get; private set; }
		public WebAccountProviderCommandInvokedHandler Invoked { get; private set; }
	}

	public sealed class AccountsSettingsPaneCommandsRequestedEventArgs
	{
		internal AccountsSettingsPaneCommandsRequestedEventArgs ()
		{
			WebAccountProviderCommands = new List<WebAccountProviderCommand>();
		}

		public IList<WebAccountProviderCommand> WebAccountProviderCommands { get; private set; }
	}

	public sealed class AccountsSettingsPane
	{
		static readonly AccountsSettingsPane current = new AccountsSettingsPane();

		AccountsSettingsPane () { }

		public event TypedEventHandler<AccountsSettingsPane, AccountsSettingsPaneCommandsRequestedEventArgs> AccountCommandsRequested;

		public static AccountsSettingsPane GetForCurrentView ()
		{
			return current;
		}

		// Asks the listeners for their commands, returns as the shown pane does, and a moment later "clicks" the first
		// command, as the user would (the caller sets up its wait for the click after this returns).
		public static IAsyncAction ShowAddAccountAsync ()
		{
			AccountsSettingsPaneCommandsRequestedEventArgs args = new AccountsSettingsPaneCommandsRequestedEventArgs();
			TypedEventHandler<AccountsSettingsPane, AccountsSettingsPaneCommandsRequestedEventArgs> handler = current.AccountCommandsRequested;
			if (handler != null)
				handler(current, args);
			if (args.WebAccountProviderCommands.Count > 0)
			{
				WebAccountProviderCommand command = args.WebAccountProviderCommands[0];
				Task.Delay(100).ContinueWith(_ => command.Invoked?.Invoke(command));
			}
			return new TaskAsyncInfo<bool>(Task.FromResult(true));
		}
	}
}
