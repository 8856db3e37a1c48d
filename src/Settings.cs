/*
 * Exposes the app's preferences as static members named by area: Application_, Libraryview_,
 * Readingview_ and User_. Most are read-write properties, and eight are get-only. Three keyed Get_
 * and Set_ method pairs, plus a lone highlight colour getter, take an index or a code. No member
 * has an initializer or a body, so each property reads its type's default and each getter method
 * returns null.
 */
using System;
using Windows.Foundation;
using Windows.Globalization.DateTimeFormatting;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class Settings
    {
        public Settings() { }

        public static string Application_deviceId { get; }

        public static string Application_disablerotation { get; set; }

        public static bool Application_initialized { get; set; }

        public static bool Application_isMeteredSynchronizationEnabled { get; set; }

        public static bool Application_isSynchronizationEnabled { get; set; }

        public static string Application_language { get; set; }

        /// <summary>
        /// TimeSpan is a struct, so with nothing assigned the interval reads TimeSpan.Zero.
        /// </summary>
        public static TimeSpan Application_syncInterval { get; set; }

        public static string Application_user { get; }

        public static string Application_userTicket { get; set; }

        /// <summary>
        /// The column and row counts are longs, as are the other numeric reading settings below.
        /// </summary>
        public static long Libraryview_columnCount { get; set; }

        public static string Libraryview_layoutType { get; set; }

        public static long Libraryview_rowCount { get; set; }

        public static bool Libraryview_showCloud { get; set; }

        public static bool Libraryview_showdeletionwarning { get; set; }

        public static bool Libraryview_showDetails { get; set; }

        public static bool Readingview_autolaunchIncomplete { get; set; }

        public static string Readingview_colorTheme { get; set; }

        /// <summary>
        /// This is an array rather than a single string; with no initializer it reads null, not an
        /// empty array.
        /// </summary>
        public static string[] Readingview_default_fontfaces { get; }

        public static long Readingview_displayTimeout { get; set; }

        public static string Readingview_fontFace { get; set; }

        /// <summary>
        /// Reads the font face for style index i, which Set_readingview_fontFace_forStyle writes;
        /// it is separate from the single Readingview_fontFace.
        /// </summary>
        public static string Get_readingview_fontFace_forStyle(int i) { return default; }

        public static string Readingview_fontSize { get; set; }

        public static string Readingview_fontStyle { get; }

        /// <summary>
        /// Gets the colour for a mark style code; unlike the style definition, it has no Set_
        /// counterpart.
        /// </summary>
        public static string Get_readingview_highlightColor(string markStyleCode) { return default; }

        /// <summary>
        /// This and the other CssText and CssStyle members are get-only strings with no setter
        /// beside them.
        /// </summary>
        public static string Readingview_highlightCssText { get; }

        public static string Readingview_highlightStyle { get; set; }

        public static string Get_readingview_highlightStyleDef(string markStyleCode) { return default; }

        public static bool Readingview_hyphenation { get; set; }

        public static string Readingview_hyphenationCssStyle { get; }

        public static bool Readingview_justify { get; set; }

        public static string Readingview_justifyCssStyle { get; }

        public static long Readingview_landscapePageCount { get; set; }

        public static string Readingview_margins { get; set; }

        public static long Readingview_maxReading { get; set; }

        public static string Readingview_noteCssText { get; }

        public static string Readingview_noteStyle { get; set; }

        public static long Readingview_noTouchMargin { get; set; }

        public static long Readingview_pageCounter { get; set; }

        /// <summary>
        /// The page-turning mode is kept per int view state code, and
        /// Set_readingview_pageTurningMode takes the same key.
        /// </summary>
        public static string Get_readingview_pageTurningMode(int viewStateCode) { return default; }

        public static string Readingview_selectionUnit { get; set; }

        public static string Readingview_spacing { get; set; }

        /// <summary>
        /// Speech rate is the only double among these settings.
        /// </summary>
        public static double Readingview_speech_rate { get; set; }

        public static bool Readingview_turnOnClickEnabled { get; set; }

        public static bool Readingview_usechekedcolorasdefault { get; set; }

        public static bool Readingview_useOriginalStyle { get; set; }

        public static string Readingview_voice { get; set; }

        public static string User_account_id { get; set; }

        public static string User_provider_id { get; set; }

        /// <summary>
        /// Takes only the addToList flag; its body is empty, so calling it changes no other
        /// setting.
        /// </summary>
        public static void EnsureCurrentFont(bool addToList) { }

        public static void Set_readingview_fontFace_forStyle(int i, string fontFace) { }

        public static void Set_readingview_highlightStyleDef(string markStyleCode, string styleDef) { }

        public static void Set_readingview_pageTurningMode(int viewStateCode, string value) { }
    }
}
