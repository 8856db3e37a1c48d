using System;
using System.Runtime.InteropServices;

namespace Scriptorium
{
	internal sealed class HrefResolver
	{
		// Aggregate structure is used because base uri can be incompatible
		private static Uri currentBasePath;
		private Uri uri;
		
		public HrefResolver([In] string href)
		{
			try
			{
				// Relative hrefs with no base set throw and fall back to the sources registry
				// address.
				if (!(href.ToLower().StartsWith("http") || href.ToLower().StartsWith("bbr:")))
					uri = new Uri(currentBasePath, href);
				else
				{
					try
					{
						uri = new Uri(href);
					}
					catch
					{
						uri = new Uri(currentBasePath, href);
						AnalyticsTracker.CountError(5);
					}
				}
			}
			catch
			{
				uri = new Uri(OpdsFeed2.OpdsSourcesRegistryUri);
				AnalyticsTracker.CountError(6);
			}
		}

		internal string Host { get { return uri.Host; } }

		internal string AbsoluteCanonicalUri { get { return uri.AbsoluteUri; } }

		internal bool IsWellFormedOriginalString { get { return uri.IsWellFormedOriginalString(); } }
		
		internal static bool IsAbsoluteHref(string href)
		{
			// Null or empty counts as absolute.
			Uri absolute;
			return string.IsNullOrEmpty(href) || Uri.TryCreate(href, UriKind.Absolute, out absolute);
		}

		internal static string EnsureAbsoluteHref(string href, bool storeAsCurrentAbsolutePath)
		{
			// Empty value returns null, so there is no way to decide if it is used to remove the attribute or it's ignored
			// Thus we ignore empty attributes completely
			if (href == "")
				href = null;

			if (!string.IsNullOrEmpty(href))
			{
				HrefResolver hrefUri = new HrefResolver(href);
				// store any as base path
				if (storeAsCurrentAbsolutePath)
					currentBasePath = new Uri(hrefUri.uri.AbsoluteUri);
				href = hrefUri.uri.AbsoluteUri;
			}
			return href;
		}

		internal static bool IsCurrentBasePathDefined { get { return currentBasePath != null; } }

		/// <summary>
		/// Throws if no base is stored; the host test is a substring search in the base string.
		/// </summary>
		internal static bool CurrentBasePathComesFromTheSameDomain(string href)
		{
			Uri newUri = new Uri(href);

			return currentBasePath.OriginalString.IndexOf(newUri.Host) >= 0;
		}

	}
}
