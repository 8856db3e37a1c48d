/*
 * Chooses the app's interface language and fetches localized strings. GetSystemLanguage takes the
 * first OS-preferred language, maps it to a supported tag (falling back to en-US) and caches it.
 * GetUserInterfaceLanguage and SetPreferredUiLanguage substitute that value when the app setting
 * is "system"; the latter also applies it as the primary language override. GetString reads from
 * the "Scriptorium/Resources" map through a lazily created loader and fills numbered placeholders.
 */
namespace Scriptorium
{
    internal sealed class LocalizationService
    {
        public LocalizationService() {}

        public static Windows.ApplicationModel.Resources.ResourceLoader ResourceLoader
        {
            get
            {
                // The loader is created on first access and reused by every later GetString call.
                if (resourceLoader == null) {
                    resourceLoader = Windows.ApplicationModel.Resources.ResourceLoader.GetForCurrentView("Scriptorium/Resources");
                }

                return resourceLoader;
            }
        }

        internal static string GetSystemLanguage()
        {
            // The result is cached in a static field, so later changes to OS preferences are not
            // seen until the process restarts.
            if (systemLanguage == null) {
                if (Windows.System.UserProfile.GlobalizationPreferences.Languages.Count > 0) {
                    systemLanguage = Windows.System.UserProfile.GlobalizationPreferences.Languages[0];
                }

                if (systemLanguage == null) {
                    systemLanguage = "en-US";
                }

                // Exact supported tags pass through unchanged, and "es" stays bare. Bare codes map
                // to a regional tag: "de" becomes "de-DE", "zh" becomes "zh-TW". Anything else,
                // such as "de-AT" or "pt-BR", falls to en-US.
                switch (systemLanguage) {
                case "de-DE": case "fr-FR": case "it-IT": case "bg-BG": case "es": case "pl-PL": case "ru-RU": case "uk-UA": case "hy-AM": case "zh-TW": case "zh-CN": case "en-US":
                    break;
                case "de":
                    systemLanguage = "de-DE"; break;
                case "fr":
                    systemLanguage = "fr-FR"; break;
                case "it":
                    systemLanguage = "it-IT"; break;
                case "bg":
                    systemLanguage = "bg-BG"; break;
                case "pl":
                    systemLanguage = "pl-PL"; break;
                case "ru":
                    systemLanguage = "ru-RU"; break;
                case "uk":
                    systemLanguage = "uk-UA"; break;
                case "hy":
                    systemLanguage = "hy-AM"; break;
                case "zh":
                    systemLanguage = "zh-TW"; break;
                case "en":
                    systemLanguage = "en-US"; break;
                default:
                    systemLanguage = "en-US"; break;
                }
            }

            return systemLanguage;
        }

        internal static string GetUserInterfaceLanguage() {
            string preferredLanguage = AppSettings.Application_language;
            // Only the value "system" means follow the OS; any other setting value is returned
            // exactly as stored.
            if(preferredLanguage == "system") {
                preferredLanguage = GetSystemLanguage();
            }
            return preferredLanguage;
        }

        public static void SetPreferredUiLanguage()
        {
            string systemLanguage = GetSystemLanguage();
            string preferredLanguage = AppSettings.Application_language;
            if (preferredLanguage == "system")
            {
                preferredLanguage = systemLanguage;
            }

            // This makes resource lookups prefer the chosen language over the OS order.
            Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = preferredLanguage;
        }

        internal static string GetString(string key, params string[] arguments)
        {
            var t = ResourceLoader.GetString(key);
            // Placeholder {n} takes arguments[n].
            if (arguments.Length > 0)
            {
                // Arguments are applied in index order on the already-substituted text. With "{0}"
                // and arguments ("{1}", "x"), the result is first "{1}" and then "x".
                for (int i = 0; i < arguments.Length; ++i)
                {
                    var toReplace = "{" + i + "}";
                    var index = t.IndexOf(toReplace);
                    // If the placeholder is absent, its argument is simply left unused.
                    if (index >= 0)
                    {
                        // Only the first occurrence of each placeholder is replaced. For example,
                        // "{0} of {1}" with arguments ("3", "9") becomes "3 of 9".
                        t = t.Substring(0, index) + arguments[i] + t.Substring(index + toReplace.Length);
                    }
                }
            }
            return t;
        }

        private static string systemLanguage;
        private static Windows.ApplicationModel.Resources.ResourceLoader resourceLoader;
    }
}
