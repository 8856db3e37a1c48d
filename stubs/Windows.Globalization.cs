// Stand-in for the Windows Runtime's Windows.Globalization.ApplicationLanguages and
// Windows.System.UserProfile.GlobalizationPreferences: the app's language override, and the user's languages taken
// from the current UI culture.
using System.Collections.Generic;
using System.Globalization;

namespace Windows.Globalization
{
	public static class ApplicationLanguages
	{
		static string primaryLanguageOverride = "";

		// The resource loader reads it on each call, so a change takes effect at once.
		public static string PrimaryLanguageOverride
		{
			get { return primaryLanguageOverride; }
			set { primaryLanguageOverride = value ?? ""; }
		}
	}
}

namespace Windows.System.UserProfile
{
	public static class GlobalizationPreferences
	{
		// The current UI culture's name, or en-US when that is the invariant culture.
		public static IReadOnlyList<string> Languages
		{
			get
			{
				string name = CultureInfo.CurrentUICulture.Name;
				return new[] { string.IsNullOrEmpty(name) ? "en-US" : name };
			}
		}
	}
}
