/*
 * Stores the reader app's preferences as typed static properties over the Windows ApplicationData
 * LocalSettings and RoamingSettings containers. Each property or Get_/Set_ pair builds a key
 * string and calls one of the private typed readers and writers at the bottom of the class. Those
 * helpers pass the key, and for strings the value, through HtmlBridge.InStr before touching the
 * container, and pass string results through HtmlBridge.OutStr. Writers that take a default remove
 * the key when the value equals it, so the containers hold only values that differ from their
 * defaults, and readers fall back to the default for absent keys. Some getters derive data as
 * well: the user id is reconciled between both containers, and several reading-view getters
 * assemble CSS text from the stored choices.
 */
using System;
using System.Linq;

using Windows.System.Profile;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;




using System.Runtime.InteropServices;

using Windows.UI.Xaml;

namespace Scriptorium
{
    /// <summary>
    /// Every member is static and the class keeps no cached copies of settings, so a value written
    /// through one property is seen by the next read of it.
    /// </summary>
    internal sealed class AppSettings : ISettingsClass
    {
        /// <summary>
        /// Key used in both local and roaming settings for the user id; Application_user keeps the
        /// two copies in step.
        /// </summary>
        private const string userSetting = "user";
        private const string userTicketSetting = "userDebug";
        private const string userTicketRequestedSetting = "userDebugStamp";


        public static string Application_user
        {
            get
            {
                String userIdLocal = GetStringValue(userSetting, "");
                String userIdRoaming = GetStringValueRoaming(userSetting, "");
                // Work is needed only when the two copies differ or the local copy is empty; when
                // both hold the same non-empty id, it is returned without any write.
                if (userIdLocal != userIdRoaming || userIdLocal == "")
                {
                    if (userIdLocal == "")
                    {
                        if (userIdRoaming == "")
                        {
                            // With no id in either container, a new one is built as a zero-padded
                            // local timestamp, a slash and a fresh GUID. It is written to roaming
                            // first, so the local copy set just below gets the same value.
                            String now = FormatDateString(DateTime.Now);
                            userIdRoaming = now + "/" + Guid.NewGuid().ToString();
                            SetStringValueRoaming(userSetting, userIdRoaming);
                        }

                        userIdLocal = userIdRoaming;
                        SetStringValue(userSetting, userIdLocal, "");
                    }
                    else if (userIdLocal.CompareTo(userIdRoaming) > 0)
                    {
                        // Both copies exist and differ. The one that sorts lower under string
                        // CompareTo replaces the other. Because ids begin with a fixed-width
                        // timestamp, the lower one is usually the earlier-created id.
                        userIdLocal = userIdRoaming;
                        SetStringValue(userSetting, userIdLocal, "");
                    }
                    else
                    {
                        // The local id sorts lower than the roaming one, so it overwrites the
                        // roaming copy.
                        SetStringValueRoaming(userSetting, userIdLocal);
                    }
                }
                return userIdLocal;
            }
        }

        /// <summary>
        /// Reads a string from LocalSettings. A missing key, or a value stored as another type,
        /// yields defaultValue. The default is also passed through HtmlBridge.OutStr, so callers
        /// get the same treatment on both paths.
        /// </summary>
        private static string GetStringValue(String name, String defaultValue)
        {
            HtmlBridge.InStr(ref name, ref defaultValue);
            object value;
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(name, out value))
            {
                if (value is string)
                {
                    return HtmlBridge.OutStr(value as string);
                }
            }
            return HtmlBridge.OutStr(defaultValue);
        }



        /// <summary>
        /// Writes a local string, or removes the key when the value is null or equals defaultValue.
        /// Resetting a property to its default therefore clears storage, and the getter falls back
        /// to the default again.
        /// </summary>
        private static void SetStringValue(String name, String value, String defaultValue)
        {
            HtmlBridge.InStr(ref name, ref value);
            if (value != defaultValue && value != null)
                ApplicationData.Current.LocalSettings.Values[name] = value;
            else
                ApplicationData.Current.LocalSettings.Values.Remove(name);
        }


        /// <summary>
        /// Roaming counterpart of GetStringValue, with the same type check and default fallback.
        /// </summary>
        private static string GetStringValueRoaming(String name, String defaultValue)
        {
            HtmlBridge.InStr(ref name, ref defaultValue);
            object value;
            if (ApplicationData.Current.RoamingSettings.Values.TryGetValue(name, out value))
            {
                if (value is string)
                {
                    return HtmlBridge.OutStr(value as string);
                }
            }
            return HtmlBridge.OutStr(defaultValue);
        }

        /// <summary>
        /// Unlike the local writer, this one never compares with a default: the value is always
        /// stored, an empty string included.
        /// </summary>
        private static void SetStringValueRoaming(String name, String value)
        {
            HtmlBridge.InStr(ref name, ref value);
            ApplicationData.Current.RoamingSettings.Values[name] = value;
        }

        /// <summary>
        /// Expiry for a product is kept in roaming settings as ticks under "application_" plus the
        /// product id. With nothing stored, the default of 0 ticks yields DateTime.MinValue.
        /// </summary>
        internal static DateTime Application_getLicenseExpiration(String productId)
        {
            String setting = "application_" + productId;
            DateTime dt = DateTime.MinValue;
            return new DateTime(GetIntValueRoaming(setting, dt.Ticks));
        }

        internal static void Application_setLicenseExpiration(String productId, DateTime expirationDate)
        {
            String setting = "application_" + productId;
            DateTime dt = DateTime.MinValue;
            // Storing DateTime.MinValue (0 ticks) equals the default, so the key is removed rather
            // than written.
            SetIntValueRoaming(setting, expirationDate.Ticks, dt.Ticks);
        }

        internal static bool Application_getLicenseWarning(String productId)
        {
            // Whether the expiry warning was given, kept in roaming under the expiry key plus
            // "_warning"; an absent key reads as false and writing false removes it.
            return GetBoolValueRoaming("application_" + productId + "_warning", false);
        }

        internal static void Application_setLicenseWarning(String productId, bool warningWasGivenToTheUser)
        {
            SetBoolValueRoaming("application_" + productId + "_warning", warningWasGivenToTheUser, false);
        }

        public static String Application_userTicket
        {
            get
            {
                // Kept only in roaming settings with no local copy; an unset ticket reads as an
                // empty string.
                return GetStringValueRoaming(userTicketSetting, "");
            }
            set
            {
                SetStringValueRoaming(userTicketSetting, value);
            }
        }

        public static String Application_disablerotation
        {
            get
            {
                // Local preference whose default "never" is not stored; assigning "never" removes
                // the key.
                return GetStringValue("application_disablerotation", "never");
            }
            set
            {
                SetStringValue("application_disablerotation", value, "never");
            }
        }

        public static String Application_language
        {
            get
            {
                return GetStringValue("application_language", "system");
            }
            set
            {
                // Only the listed culture codes, "system" and null are kept. Any other value
                // becomes null, which SetStringValue treats as a reset. For example "de-DE" is
                // stored, while "en-GB" removes the key so the getter returns "system". Writing
                // "system" also removes the key because it equals the default.
                switch (value)
                {
                    case "fr-FR":
                    case "it-IT":
                    case "es":
                    case "bg-BG":
                    case "pl-PL":
                    case "ru-RU":
                    case "uk-UA":
                    case "hy-AM":
                    case "zh-TW":
                    case "zh-CN":
                    case "en-US":
                    case "de-DE":
                    case "system":
                    case null:
                        break;

                    default:
                        value = null;
                        break;
                }
                SetStringValue("application_language", value, "system");
            }
        }



        public static bool Application_initialized
        {
            get
            {
                return GetBoolValue("application_initialized", false);
            }
            set
            {
                SetBoolValue("application_initialized", value, false);
            }
        }

        internal static String Application_libraryFolderName
        {
            get
            {
                return GetStringValue("ArchiveFolderName", "");
            }

            set
            {
                SetStringValue("ArchiveFolderName", value, "");
            }
        }


        internal static bool Application_cloudCrash
        {
            get
            {
                return GetBoolValue("application_cloudCrash", false);
            }
            set
            {
                SetBoolValue("application_cloudCrash", value, false);
            }
        }

        internal static DateTime Application_syncTime
        {
            get
            {
                // Sync time is kept as local ticks. An unset value reads as DateTime.MinValue, and
                // writing MinValue (0 ticks) clears the key.
                return new DateTime(GetIntValue("application_syncTime", DateTime.MinValue.Ticks));
            }
            set
            {
                SetIntValue("application_syncTime", value.Ticks, 0);
            }
        }

        public static TimeSpan Application_syncInterval
        {
            get
            {
                return new TimeSpan(GetIntValue("application_syncInterval", TimeSpan.FromDays(1).Ticks));
            }
            set
            {
                SetIntValue("application_syncInterval", value.Ticks, 0);
            }
        }

        public static bool Application_isSynchronizationEnabled
        {
            get
            {
                // Defaults to true, so only an explicit false is stored.
                return GetBoolValue("application_isSynchronizationEnabled", true);
            }
            set
            {
                SetBoolValue("application_isSynchronizationEnabled", value, true);
            }
        }

        public static bool Application_isMeteredSynchronizationEnabled
        {
            get
            {
                return GetBoolValue("application_isMeteredSynchronizationEnabled", false);
            }
            set
            {
                SetBoolValue("application_isMeteredSynchronizationEnabled", value, false);
            }
        }


        public static String Libraryview_layoutType
        {
            get
            {
                return GetStringValue("libraryview_layoutType", "GridView");
            }
            set
            {
                SetStringValue("libraryview_layoutType", value, "GridView");
            }
        }

        internal static DateTime Libraryview_purgeOpenedTime
        {
            get
            {
                // MinValue is the default on both sides, so writing DateTime.MinValue removes the
                // key and the getter returns MinValue.
                return new DateTime(GetIntValue("libraryview_purgeOpenedTime", DateTime.MinValue.Ticks));
            }
            set
            {
                SetIntValue("libraryview_purgeOpenedTime", value.Ticks, DateTime.MinValue.Ticks);
            }
        }

        public static long Libraryview_rowCount
        {
            get
            {
                // The row count is stored as a tile height name rather than a number. The getter
                // maps height500 to 1 row, through height120 to 6 rows. A missing or unrecognised
                // name falls to the default label beside height250 and gives 3.
                switch (GetStringValue("libraryview_tileHeight", "height250"))
                {
                    case "height500":
                        return 1;
                    case "height350":
                        return 2;
                    default:
                    case "height250":
                        return 3;
                    case "height200":
                        return 4;
                    case "height140":
                        return 5;
                    case "height120":
                        return 6;
                }
            }
            set
            {
                // Reverse mapping: 1, 2, 4, 5 and 6 store their height names. 3 and any other
                // number store height250, which equals the default and so removes the key. Writing
                // 7 therefore reads back as 3.
                switch (value)
                {
                    case 1:
                        SetStringValue("libraryview_tileHeight", "height500", "height250");
                        break;
                    case 2:
                        SetStringValue("libraryview_tileHeight", "height350", "height250");
                        break;
                    default:
                        SetStringValue("libraryview_tileHeight", "height250", "height250");
                        break;
                    case 4:
                        SetStringValue("libraryview_tileHeight", "height200", "height250");
                        break;
                    case 5:
                        SetStringValue("libraryview_tileHeight", "height140", "height250");
                        break;
                    case 6:
                        SetStringValue("libraryview_tileHeight", "height120", "height250");
                        break;
                }
            }
        }

        public static long Libraryview_columnCount
        {
            get
            {
                // 9999 is the stored-as-absent default; any other count is written as a local
                // long.
                return GetIntValue("libraryview_columncount", 9999);
            }
            set
            {
                SetIntValue("libraryview_columncount", value, 9999);
            }
        }

        public static bool Libraryview_showdeletionwarning
        {
            get
            {
                return GetBoolValue("libraryview_showdeletionwarning", true);
            }
            set
            {
                SetBoolValue("libraryview_showdeletionwarning", value, true);
            }
        }

        public static bool Libraryview_showCloud
        {
            get
            {
                return GetBoolValue("libraryview_showCloud", true);
            }
            set
            {
                SetBoolValue("libraryview_showCloud", value, true);
            }
        }

        public static bool Libraryview_showDetails
        {
            get
            {
                return GetBoolValue("libraryview_showDetails", false);
            }
            set
            {
                SetBoolValue("libraryview_showDetails", value, false);
            }
        }



        public static bool Readingview_autolaunchIncomplete
        {
            get
            {
                return GetBoolValue("readingview_autolaunchIncomplete", false);
            }
            set
            {
                SetBoolValue("readingview_autolaunchIncomplete", value, false);
            }
        }

        public static long Readingview_pageCounter
        {
            get
            {
                // Counters are stored as local longs; a value of 0 is never kept, so zero and
                // unset read the same.
                return GetIntValue("readingview_pageCounter", 0);
            }
            set
            {
                SetIntValue("readingview_pageCounter", value, 0);
            }
        }

        public static long Readingview_maxReading
        {
            get
            {
                return GetIntValue("readingview_maxReading", 0);
            }
            set
            {
                SetIntValue("readingview_maxReading", value, 0);
            }
        }


        /// <summary>
        /// View-state codes appended to the page-turning key. Landscape and filled default to
        /// "corner" turning; snapped, portrait and any other code default to "flipping".
        /// </summary>
        internal const int VIEWSTATE_LANDSCAPE = 0;
        internal const int VIEWSTATE_FILLED = 1;
        internal const int VIEWSTATE_SNAPPED = 2;
        internal const int VIEWSTATE_PORTRAIT = 3;

        public static String Get_readingview_pageTurningMode([In]int viewStateCode)
        {
            // Each view state has its own key. For example, code 2 reads
            // "readingview_pageTurningMode2" with default "flipping", and code 0 reads
            // "readingview_pageTurningMode0" with default "corner".
            string name = "readingview_pageTurningMode" + viewStateCode;
            string defaultStyle = "flipping";
            if (viewStateCode == VIEWSTATE_LANDSCAPE || viewStateCode == VIEWSTATE_FILLED)
            {
                defaultStyle = "corner";
            }

            return GetStringValue(name, defaultStyle);
        }

        public static void Set_readingview_pageTurningMode([In]int viewStateCode, [In]String value)
        {
            // The setter recomputes the same per-state default as the getter, so writing that
            // default back removes the key instead of storing it.
            string name = "readingview_pageTurningMode" + viewStateCode;
            string defaultStyle = "flipping";
            if (viewStateCode == VIEWSTATE_LANDSCAPE || viewStateCode == VIEWSTATE_FILLED)
            {
                defaultStyle = "corner";
            }

            SetStringValue(name, value, defaultStyle);
        }


        public static bool Readingview_useOriginalStyle
        {
            get
            {
                return GetBoolValue("readingview_useOriginalStyle", true);
            }
            set
            {
                SetBoolValue("readingview_useOriginalStyle", value, true);
            }
        }

        public static String Readingview_fontSize
        {
            get
            {
                return GetStringValue("readingview_fontSize", "medium");
            }
            set
            {
                SetStringValue("readingview_fontSize", value, "medium");
            }
        }

        /// <summary>
        /// Eight default font faces, one per slot. A slot's stored face falls back to the entry at
        /// the same index, and EnsureCurrentFont uses the last slot for a face not in the list.
        /// </summary>
        static private String[] readingview_default_fontfaces = { "Constantia", "Garamond", "Georgia", "Trebuchet", "Tahoma", "Calibri", "Consolas", "Verdana" };

        public static String[] Readingview_default_fontfaces
        {
            get
            {
                // Returns the array instance itself, not a copy, so a change made by a caller
                // alters the defaults every slot falls back to.
                return readingview_default_fontfaces;
            }
        }


        public static String Get_readingview_fontFace_forStyle([In]int i)
        {
            // For an index below the array length, returns the face stored for that slot, or the
            // slot's default. Any larger index returns the first default face without reading
            // settings.
            if (i < readingview_default_fontfaces.Length)
            {
                return GetStringValue("readingview_fontFace" + i, readingview_default_fontfaces[i]);
            }
            return readingview_default_fontfaces[0];
        }

        public static void Set_readingview_fontFace_forStyle([In]int i, [In]String fontFace)
        {
            // Indexes at or beyond the array length are ignored, so only the eight slots can hold
            // custom faces.
            if (i < readingview_default_fontfaces.Length)
            {
                SetStringValue("readingview_fontFace" + i, fontFace, readingview_default_fontfaces[i]);
            }
        }


        /// <summary>
        /// Makes sure the selected face is one of the slot faces. If no slot matches
        /// Readingview_fontFace, the current face either overwrites the last slot (index 7) when
        /// addToList is true, or is reset to slot 0's face when it is false.
        /// </summary>
        public static void EnsureCurrentFont([In]bool addToList)
        {
            bool found = false;

            for (int i = 0; i < readingview_default_fontfaces.Length; i++)
            {
                // Compares each slot's effective face, stored or default, with the selected face
                // by ordinal string equality, so differently cased names do not match.
                if (Get_readingview_fontFace_forStyle(i) == Readingview_fontFace)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                if (addToList)
                {
                    Set_readingview_fontFace_forStyle(readingview_default_fontfaces.Length - 1, Readingview_fontFace);
                }
                else
                {
                    Readingview_fontFace = Get_readingview_fontFace_forStyle(0);
                }
            }
        }

        public static String Readingview_fontFace
        {
            get
            {
                // The selected face, Constantia by default. It can differ from every slot face
                // until EnsureCurrentFont runs.
                return GetStringValue("readingview_fontFace", "Constantia");
            }
            set
            {
                SetStringValue("readingview_fontFace", value, "Constantia");
            }
        }

        public static String Readingview_fontStyle
        {
            get
            {
                // Builds an inline CSS fragment from the face and size. With both at their
                // defaults it yields "font-family: 'Constantia'; font-size:medium; ".
                return "font-family: '" + Readingview_fontFace + "'; font-size:" + Readingview_fontSize + "; ";
            }
        }

        public static String Readingview_colorTheme
        {
            get
            {
                return GetStringValue("readingview_colorTheme", "white");
            }
            set
            {
                SetStringValue("readingview_colorTheme", value, "white");
            }
        }

        public static String Readingview_selectionUnit
        {
            get
            {
                String defaultValue = "sentence";
                // One-time migration of the older bool key readingview_selectionEnabled. True
                // becomes "sentence" (the default, so nothing is stored) and false becomes "none".
                // The old key is then deleted, so later reads skip this branch.
                if (ApplicationData.Current.LocalSettings.Values.ContainsKey("readingview_selectionEnabled"))
                {
                    Readingview_selectionUnit = GetBoolValue("readingview_selectionEnabled", true) ? defaultValue : "none";
                    ApplicationData.Current.LocalSettings.Values.Remove("readingview_selectionEnabled");
                }

                // The unit is kept under the lower-case key "readingview_selectionunit", which the
                // setter also uses.
                return GetStringValue("readingview_selectionunit", defaultValue);
            }
            set
            {
                SetStringValue("readingview_selectionunit", value, "sentence");
            }
        }

        public static bool Readingview_turnOnClickEnabled
        {
            get
            {
                return GetBoolValue("readingview_turnOnClickEnabled", true);
            }
            set
            {
                SetBoolValue("readingview_turnOnClickEnabled", value, true);
            }
        }



        public static String Readingview_highlightStyle
        {
            get
            {
                // Holds a mark style code rather than CSS. The highlight default is "0" and the
                // note default is "9"; their CSS comes from Get_readingview_highlightStyleDef.
                return GetStringValue("readingview_highlightStyle", "0");
            }
            set
            {
                SetStringValue("readingview_highlightStyle", value, "0");
            }
        }

        public static String Readingview_noteStyle
        {
            get
            {
                return GetStringValue("readingview_noteStyle", "9");
            }
            set
            {
                SetStringValue("readingview_noteStyle", value, "9");
            }
        }

        public static String Readingview_highlightCssText
        {
            get
            {
                // Resolves the current highlight code to its stored or built-in CSS definition.
                // With nothing stored, code "0" yields that code's background-color declaration.
                return Get_readingview_highlightStyleDef(Readingview_highlightStyle);
            }
        }

        public static String Readingview_noteCssText
        {
            get
            {
                return Get_readingview_highlightStyleDef(Readingview_noteStyle);
            }
        }

        public static long Readingview_landscapePageCount
        {
            get
            {
                // Pages shown side by side in landscape; 2 is the default and is not stored.
                return GetIntValue("readingview_landscapePageCount", 2);
            }
            set
            {
                SetIntValue("readingview_landscapePageCount", value, 2);
            }
        }


        public static bool Readingview_hyphenation
        {
            get
            {
                return GetBoolValue("readingview_hyphenation", true);
            }
            set
            {
                SetBoolValue("readingview_hyphenation", value, true);
            }
        }

        public static String Readingview_hyphenationCssStyle
        {
            get
            {
                if (Readingview_hyphenation)
                {
                    // Emits a rule for every element that sets -ms-hyphens to auto or none, with
                    // !important so it outranks non-important declarations.
                    return "* { -ms-hyphens: auto !important; }";
                }
                else
                {
                    return "* { -ms-hyphens: none !important; }";
                }
            }
        }

        public static bool Readingview_justify
        {
            get
            {
                return GetBoolValue("readingview_justify", true);
            }
            set
            {
                SetBoolValue("readingview_justify", value, true);
            }
        }

        public static String Readingview_justifyCssStyle
        {
            get
            {
                if (Readingview_justify)
                {
                    return "div { text-align: justify !important; } p { text-align: justify !important; }";
                }
                else
                {
                    // The left-alignment rules carry no !important, so any !important alignment
                    // declared elsewhere takes precedence over them.
                    return "div { text-align: left; } p { text-align: left; }";
                }
            }
        }

        public static String Get_readingview_highlightColor([In]String markStyleCode)
        {
            // Maps a mark style code to a half-transparent rgba fill for codes "0" to "9". For
            // underline and line-through it returns the decoration keyword with a trailing
            // semicolon. Any other code falls to the default label and gets the code "0" colour.
            HtmlBridge.InStr(ref markStyleCode);
            switch (markStyleCode)
            {
                default:
                case "0":
                    return "rgba(255, 216, 0, 0.5)"; // #ffd800
                case "1":
                    return "rgba(114, 255, 7, 0.5)";
                case "2":
                    return "rgba(0, 0, 255, 0.5)";
                case "3":
                    return "rgba(255, 0, 220, 0.5)";
                case "4":
                    return "rgba(255, 137, 119, 0.5)";
                case "5":
                    return "rgba(243, 190, 152, 0.5)";
                case "6":
                    return "rgba(255, 247, 28, 0.5)";
                case "7":
                    return "rgba(250, 124, 255, 0.5)";
                case "8":
                    return "rgba(168, 169, 255, 0.5)";
                case "9":
                    return "rgba(199, 195, 195, 0.5)";
                case "underline":
                    return "underline;";
                case "line-through":
                    return "line-through;";
            }
        }

        /// <summary>
        /// Built-in CSS declaration for each code, used as the fallback when no definition is
        /// stored. Unknown codes get the code "0" declaration. This table returns full
        /// declarations, while the colour table above returns bare values.
        /// </summary>
        static private String GetDefaultValueForHighlightStyle(String markStyleCode)
        {
            switch (markStyleCode)
            {
                default:
                case "0":
                    return "background-color: #ffd800; color: black;"; // #ffd800
                case "1":
                    return "background-color: #72FF07; color: black;";
                case "2":
                    return "background-color: #0000ff; color: black;";
                case "3":
                    return "background-color: #ff00dc; color: black;";
                case "4":
                    return "background-color: #FF8977; color: black;";
                case "5":
                    return "background-color: #f3be98; color: black;";
                case "6":
                    return "background-color: #FFF71C; color: black;";
                case "7":
                    return "background-color: #FA7CFF; color: black;";
                case "8":
                    return "background-color: #A8A9FF; color: black;";
                case "9":
                    return "background-color: #c7c3c3; color: black;";
                case "underline":
                    return "text-decoration: underline;";
                case "line-through":
                    return "text-decoration: line-through;";
            }
        }

        public static String Get_readingview_highlightStyleDef([In]String markStyleCode)
        {
            HtmlBridge.InStr(ref markStyleCode);
            // Each code has its own key, for example "readingview_highlightStyleDef3". The
            // fallback is the built-in declaration for the same code.
            return GetStringValue("readingview_highlightStyleDef" + markStyleCode, GetDefaultValueForHighlightStyle(markStyleCode));
        }

        public static void Set_readingview_highlightStyleDef([In]String markStyleCode, [In]String styleDef)
        {
            // Only one-character codes are written here, so this method never stores definitions
            // for underline or line-through. Writing the built-in declaration back removes the
            // stored override.
            if (markStyleCode.Length > 1)
            {
                return;
            }

            SetStringValue("readingview_highlightStyleDef" + markStyleCode, styleDef, GetDefaultValueForHighlightStyle(markStyleCode));
        }



        public static long Readingview_displayTimeout
        {
            get
            {
                // Local long with default 15; writing 15 removes the key.
                return GetIntValue("readingview_displayTimeout", 15);
            }
            set
            {
                SetIntValue("readingview_displayTimeout", value, 15);
            }
        }

        public static long Readingview_noTouchMargin
        {
            get
            {
                return GetIntValue("readingview_noTouchMargin", 0);
            }
            set
            {
                SetIntValue("readingview_noTouchMargin", value, 0);
            }
        }

        public static bool Readingview_usechekedcolorasdefault
        {
            get
            {
                return GetBoolValue("readingview_usechekedcolorasdefault", true);
            }
            set
            {
                SetBoolValue("readingview_usechekedcolorasdefault", value, true);
            }
        }

        public static String Readingview_margins
        {
            get
            {
                return GetStringValue("readingview_margins", "medium");
            }
            set
            {
                SetStringValue("readingview_margins", value, "medium");
            }
        }

        public static String Readingview_spacing
        {
            get
            {
                return GetStringValue("readingview_spacing", "medium");
            }
            set
            {
                SetStringValue("readingview_spacing", value, "medium");
            }
        }


        public static String Readingview_voice
        {
            get
            {
                // There is no default: an unset voice reads as null, and assigning null removes
                // the key.
                return GetStringValue("readingview_voice", null);
            }
            set
            {
                SetStringValue("readingview_voice", value, null);
            }
        }

        public static double Readingview_speech_rate
        {
            get
            {
                // A double in local settings; a rate of exactly 1 is not stored.
                return GetDoubleValue("readingview_speech_rate", 1);
            }
            set
            {
                SetDoubleValue("readingview_speech_rate", value, 1);
            }
        }


        public static String User_account_id
        {
            get
            {
                // The account and provider ids both default to null, and assigning null removes
                // them.
                return GetStringValue("user_account_id", null);
            }
            set
            {
                SetStringValue("user_account_id", value, null);
            }
        }

        public static String User_provider_id
        {
            get
            {
                return GetStringValue("user_provider_id", null);
            }
            set
            {
                SetStringValue("user_provider_id", value, null);
            }
        }

        public static String Application_deviceId
        {
            get
            {
                try
                {
                    // Formats the package-specific hardware token as its bytes in decimal, joined
                    // by commas. For example, bytes 3, 0 and 255 give "3,0,255".
                    return HardwareIdentification.GetPackageSpecificToken(null).Id.ToArray().Select(
                        (b) =>
                        {
                            return b.ToString();
                        }).Aggregate((b, next) => b + "," + next);
                }
                catch (Exception)
                {
                    // Any failure is counted through AnalyticsTracker and yields an empty string.
                    // This includes Aggregate throwing on an empty byte sequence.
                    AnalyticsTracker.CountError(160);
                    return "";
                }
            }
        }

        private static bool GetBoolValue(String name, bool defaultValue)
        {
            HtmlBridge.InStr(ref name);
            object value;
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(name, out value))
            {
                // A found value is cast straight to bool with no type check, unlike the string and
                // integer readers. A missing key gives the default.
                return (bool)value;
            }
            return defaultValue;
        }



        private static void SetBoolValue(String name, bool value, bool defaultValue)
        {
            HtmlBridge.InStr(ref name);
            // Stores only values that differ from the default; writing the default removes the
            // key.
            if (value != defaultValue)
                ApplicationData.Current.LocalSettings.Values[name] = value;
            else
                ApplicationData.Current.LocalSettings.Values.Remove(name);
        }

        private static bool GetBoolValueRoaming(String name, bool defaultValue)
        {
            // Roaming counterpart of GetBoolValue, also casting without a type check.
            HtmlBridge.InStr(ref name);
            object value;
            if (ApplicationData.Current.RoamingSettings.Values.TryGetValue(name, out value))
            {
                return (bool)value;
            }
            return defaultValue;
        }



        private static void SetBoolValueRoaming(String name, bool value, bool defaultValue)
        {
            HtmlBridge.InStr(ref name);
            if (value != defaultValue)
                ApplicationData.Current.RoamingSettings.Values[name] = value;
            else
                ApplicationData.Current.RoamingSettings.Values.Remove(name);
        }


        private static long GetIntValue(String name, long defaultValue)
        {
            HtmlBridge.InStr(ref name);
            object value;
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(name, out value))
            {
                // Only Int64 values are accepted. A value stored as another numeric type, such as
                // Int32, is treated as missing and yields the default.
                if (value is Int64)
                {
                    return (long)value;
                }
            }
            return defaultValue;
        }

        private static void SetIntValue(String name, long value, long defaultValue)
        {
            HtmlBridge.InStr(ref name);
            if (value != defaultValue)
                ApplicationData.Current.LocalSettings.Values[name] = value;
            else
                ApplicationData.Current.LocalSettings.Values.Remove(name);
        }

        private static long GetIntValueRoaming(String name, long defaultValue)
        {
            HtmlBridge.InStr(ref name);
            object value;
            if (ApplicationData.Current.RoamingSettings.Values.TryGetValue(name, out value))
            {
                // Roaming counterpart of GetIntValue, with the same Int64-only check.
                if (value is Int64)
                {
                    return (long)value;
                }
            }
            return defaultValue;
        }

        private static void SetIntValueRoaming(String name, long value, long defaultValue)
        {
            HtmlBridge.InStr(ref name);
            if (value != defaultValue)
                ApplicationData.Current.RoamingSettings.Values[name] = value;
            else
                ApplicationData.Current.RoamingSettings.Values.Remove(name);
        }

        private static double GetDoubleValue(String name, double defaultValue)
        {
            HtmlBridge.InStr(ref name);
            object value;
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(name, out value))
            {
                // Only double values are accepted; other numeric types give the default.
                if (value is double)
                {
                    return (double)value;
                }
            }
            return defaultValue;
        }

        private static void SetDoubleValue(String name, double value, double defaultValue)
        {
            HtmlBridge.InStr(ref name);
            // Exact equality with the default decides removal. For speech rate, 1.0 clears the key
            // while 1.0000001 is stored.
            if (value != defaultValue)
                ApplicationData.Current.LocalSettings.Values[name] = value;
            else
                ApplicationData.Current.LocalSettings.Values.Remove(name);
        }

        private static String FormatDateString(DateTime date)
        {
            // Formats as year.month.day:hour:minute, with the year padded to four digits and the
            // rest to two. Month 3 and minute 7 therefore appear as 03 and 07, keeping every field
            // at a fixed width.
            return date.Year.ToString("D4") +
                "." + date.Month.ToString("D2") +
                "." + date.Day.ToString("D2") +
                ":" + date.Hour.ToString("D2") +
                ":" + date.Minute.ToString("D2");
        }

    }
}
