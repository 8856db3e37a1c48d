/*
 * Collects in-app usage analytics in process-wide static state and exchanges it with a remote
 * endpoint over HTTP GET. The many Count*, Amount* and Mode* entry points feed IncrementCounter,
 * RecordAmount and SwitchMode. These fill counter, amount and mode-time dictionaries under one
 * lock and append to a fixed-size action log. FlushStateAsync turns those dictionaries into a
 * query string via GetAnalyticSnapshot and sends it through ExchangeAnalyticsAsync, whose JSON
 * reply can disable codes, tune thresholds and publish an AnalyticsResponse. OnPageTurned reads
 * that response to decide, after a delay, whether to activate a view through HtmlBridge, while
 * InitializeAsync and ResumeActivityAsync also run the exchange and resuming restarts every
 * running mode timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    /// <summary>
    /// Every member is static, so one set of counters, timers and thresholds is shared by the whole
    /// process.
    /// </summary>
    public sealed class AnalyticsTracker
    {
        /// <summary>
        /// CustomBuild holds one of the two constants here; CountAppStart appends it to the
        /// "astart." code, so the start counter key varies with CustomBuild.
        /// </summary>
        const string CustomBuild_Store = "";
        const string CustomBuild_MiraRio = "1";
        static string CustomBuild = CustomBuild_Store;

        /// <summary>
        /// Shortens raw mode values before SwitchMode stores them, so a mode-time key becomes
        /// prefix plus short code, such as "ufs." with "large" giving "ufs.4". Both capitalisations
        /// of true/false are listed because bool.ToString() yields "True"/"False", which
        /// InitializeAppModes passes. Short codes repeat across groups (several map to "1") but
        /// stay distinct once joined to their mode prefix. A value missing here must be "system" or
        /// parse as a number, or SwitchMode ignores it.
        /// </summary>
        static Dictionary<string, string> _modeValues = new Dictionary<string, string>
        {
            { "false", "F" },
            { "true", "T" },
            { "False", "F" },
            { "True", "T" },

            { "gv", "gv" },
            { "tv", "tv" },
            { "bs", "bs" },

            { "corner", "3D" },
            { "flipping", "HS" },
            { "scrolling", "VS" },

            { "en-US", "en" },
            { "de-DE", "de" },
            { "ru-RU", "ru" },
            { "it-IT", "it" },
            { "pl-PL", "pl" },
            { "bg-BG", "bg" },
            { "fr-FR", "fr" },
            { "es", "es" },
            { "uk-UA", "uk" },
            { "hy-AM", "hy-AM" },
            { "zh-TW", "zh-TW" },
            { "zh-CN", "zh-CN" },

            { "white", "1" },
            { "sepia", "2" },
            { "sepia2", "3" },
            { "butter", "4" },
            { "gray", "5" },
            { "night-white", "6" },
            { "night-cold", "7" },
            { "night-warm", "8" },
            { "night-green", "9" },

            { "xsmall", "1" },
            { "small", "2" },
            { "medium", "3" },
            { "large", "4" },
            { "xlarge", "5" },

            { "Constantia", "1" },
            { "Garamond", "2" },
            { "Georgia", "3" },
            { "Tahoma", "4" },
            { "Calibri", "5" },
            { "Consolas", "6" },
            { "Trebuchet", "7" },
            { "Verdana", "8" },

            { "xx-small", "0" },
            { "x-small", "1" },
            { "x-large", "5" },
            { "xx-large", "6" },

            { "libraryview", "L" },
            { "opdsSourceView", "CI" },
            { "opdsRegistryView", "CR" },
            { "opdsView", "C" },
            { "readingview", "R" },
            { "downloadview", "D" },
            { "bookinfoview", "B" },

            { "fb2", "fb2" },
            { "epub", "epub" },
            { "pdf", "pdf" },
            { "mobi", "mobi" },
            { "txtZip", "txtZip" },
            { "txt", "txt" }
        };

        /// <summary>
        /// Loads userId once from a text file in the app's local folder. If the file is absent,
        /// userId stays null and the next call tries again; if reading throws, userId becomes
        /// "unknown" and later calls skip the lookup because the value is no longer null.
        /// </summary>
        static async Task EnsureUserIdAsync()
        {
            if (userId == null)
            {
                try
                {
                    var adDevIdFile = await ApplicationData.Current.LocalFolder.TryGetItemAsync("adDevId.txt") as StorageFile;
                    if (adDevIdFile != null)
                        userId = await FileIO.ReadTextAsync(adDevIdFile);
                }
                catch (Exception)
                {
                    userId = "unknown";
                }
            }
        }

        /// <summary>
        /// Sends one GET request carrying the app version plus the caller's query fragment and
        /// applies the JSON reply. Server keys can switch analytics off, disable single codes, and
        /// set the mode and pause thresholds directly on static fields. The remaining values go
        /// into a new AnalyticsResponse that becomes AnalyticsResponse.current only after the whole
        /// reply parses. Being offline or any exception clears the current response and returns
        /// null, so OnPageTurned stops acting until a later exchange succeeds.
        /// </summary>
        static async Task<AnalyticsResponse> ExchangeAnalyticsAsync(string info)
        {
            try
            {
                // IsConnected reflects the last UpdateStatusWithDescription call; InitializeAsync
                // and ResumeActivityAsync refresh it just before calling here, FlushStateAsync
                // does not.
                if (!NetworkConnectionStatus.IsConnected)
                {
                    AnalyticsResponse.ClearCurrent();
                    return null;
                }

                var pv = Package.Current.Id.Version;
                var version = "?v=" + pv.Major + "." + pv.Minor + "." + pv.Build + "." + pv.Revision;
                var httpClient = new HttpClient();
                // Both headers ask intermediaries and the server for a fresh reply instead of a
                // cached one; the If-Modified-Since value lies far in the past so any stored copy
                // counts as modified.
                httpClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
                httpClient.DefaultRequestHeaders.Add("If-Modified-Since", "Mon, 27 Mar 1972 00:00:00 GMT");
                // The SCRIPTORIUM_ANALYTICS_URL environment variable, when set, replaces the
                // built-in endpoint; the version and info query string is appended to it
                // unchanged.
                var httpResponse = await httpClient.GetAsync((Environment.GetEnvironmentVariable("SCRIPTORIUM_ANALYTICS_URL") ?? "http://www.analytics.example/a") + version + info);
                var responseString = await httpResponse.Content.ReadAsStringAsync();

                var parser = new JsonParser(new StringReader(responseString));
                var flushStateResult = new AnalyticsResponse();

                // The reply is read as one flat JSON object; each key is dispatched below and the
                // loop continues while a comma follows the previous value, so keys may come in any
                // order.
                if (parser.ReadObjectStart())
                {
                    do
                    {
                        var key = parser.ReadKeyName();
                        switch (key)
                        {
                            case "Version":
                                var version_arr = parser.ReadString().Split('.');
                                if (version_arr.Length != 4)
                                    break;
                                flushStateResult.pageTurnCount0 = long.Parse(version_arr[0].Trim());
                                flushStateResult.pageTurnCount1 = long.Parse(version_arr[1].Trim());
                                flushStateResult.pageTurnCount2 = long.Parse(version_arr[2].Trim());
                                flushStateResult.pageTurnCount3 = long.Parse(version_arr[3].Trim());
                                break;
                            case "nostat":
                                // nostat may be an array of strings or any other value; a
                                // non-array value is read and ignored, leaving the disabled set as
                                // it was.
                                if (parser.IsAtArrayStart)
                                {
                                    if (parser.ReadArrayStart())
                                    {
                                        var codes = new HashSet<string>();
                                        do
                                        {
                                            var code = parser.ReadString();
                                            // A "*" entry turns all recording off; nothing in this
                                            // class sets _analyticsEnabled back to true, so it
                                            // stays off for the rest of the process.
                                            if (code == "*")
                                                _analyticsEnabled = false;
                                            else
                                                codes.Add(code);
                                        }
                                        while (parser.ReadComma());

                                        // A non-empty array replaces the previous set entirely; if
                                        // it held only "*" entries the set becomes null, lifting
                                        // earlier per-code disables.
                                        _disabledCodes = (codes.Count > 0) ? codes : null;
                                    }
                                    parser.ReadArrayEnd();
                                }
                                else
                                    parser.ReadValue();
                                break;
                            case "minmode":
                                // minmode sets, in seconds, the length a mode period must exceed
                                // before GetAnalyticSnapshot reports it; pause sets the minimum
                                // pause in minutes that makes ResumeActivityAsync report. Both
                                // persist across later exchanges and stay set even if a later key
                                // fails to parse.
                                _modeRegistrationThreshold = parser.ReadLong();
                                break;
                            case "pause":
                                _pauseCheckThreshold = parser.ReadLong();
                                break;
                            // These short keys feed numbered AnalyticsResponse fields;
                            // OnPageTurned reads pageTurnCount4 (td), 5 (lc), 6 (mm), 13 (rf) and
                            // 14 (rfd).
                            case "td":
                                flushStateResult.pageTurnCount4 = parser.ReadLong();
                                break;
                            case "lc":
                                flushStateResult.pageTurnCount5 = parser.ReadLong();
                                break;
                            case "mm":
                                flushStateResult.pageTurnCount6 = parser.ReadLong();
                                break;
                            case "i":
                                flushStateResult.pageTurnCount7 = parser.ReadLong();
                                break;
                            case "rf":
                                flushStateResult.pageTurnCount13 = parser.ReadLong();
                                break;
                            case "rfd":
                                flushStateResult.pageTurnCount14 = parser.ReadLong();
                                break;

                            default:
                                // Unknown keys have their value read and discarded, so extra
                                // server keys do not stop the loop.
                                parser.ReadValue();
                                break;
                        }
                    }
                    while (parser.ReadComma());
                }
                parser.ReadObjectEnd();

                // Publishing happens only after the full parse, so a reply that throws midway
                // never replaces Current with a half-filled object; the catch clears it instead.
                AnalyticsResponse.current = flushStateResult;
                return flushStateResult;
            }
            catch (Exception)
            {
                // Something went wrong - assume that flush request has failed
                AnalyticsTracker.CountAnalyticsError();
                // Clearing Current makes OnPageTurned skip its page-turn logic until the next
                // successful exchange. The error itself is counted as err_a and goes out with the
                // next flush.
                AnalyticsResponse.ClearCurrent();
                return null;
            }
        }

        /// <summary>
        /// Refreshes the network status, then performs the first exchange with the viewport size,
        /// e.g. 1366 by 768 gives "&amp;width=1366&amp;height=768". AsyncInfo.Run wraps the Task as
        /// a WinRT IAsyncOperation, and the cancellation token it passes is ignored.
        /// </summary>
        public static IAsyncOperation<AnalyticsResponse> InitializeAsync(int viewportWidth, int viewportHeight)
        {
            NetworkConnectionStatus.UpdateStatusWithDescription();

            var startInfo =
                "&width=" + viewportWidth +
                "&height=" + viewportHeight;
            return AsyncInfo.Run(_ => ExchangeAnalyticsAsync(startInfo));
        }

        /// <summary>
        /// Called on resume: restarts every running mode timer at the current time, then contacts
        /// the server only if at least _pauseCheckThreshold minutes passed since the last suspend
        /// flush; otherwise it returns null without any request.
        /// </summary>
        internal static async Task<AnalyticsResponse> ResumeActivityAsync()
        {
            NetworkConnectionStatus.UpdateStatusWithDescription();

            var nowTime = DateTime.Now;

            // Restarting StartTime drops the suspended interval from the mode timers; the lock
            // object is _counterValues because that one object guards all four dictionaries.
            lock (_counterValues)
                foreach (var p in _modeStates)
                    p.Value.StartTime = nowTime;

            var elapsedTime = nowTime - _previousPeriodSuspendTime;
            // Ticks / 10000 is milliseconds and MINUTES is 60000 ms, so a 90-minute pause gives
            // 90, which meets the default threshold of 60 and sends "&pause=90"; 59.9 minutes
            // truncates to 59 and sends nothing.
            var pauseInMinutes = elapsedTime.Ticks / 10000 / MINUTES;
            if (pauseInMinutes >= _pauseCheckThreshold)
            {
                return await ExchangeAnalyticsAsync("&pause=" + pauseInMinutes);
            }
            return null;
        }

        /// <summary>
        /// WinRT-facing wrapper; pass onSuspend true when the app is suspending so the suspend time
        /// used by ResumeActivityAsync is recorded.
        /// </summary>
        public static IAsyncOperation<AnalyticsResponse> FlushStateAsync(bool onSuspend)
        {
            return AsyncInfo.Run(_ => FlushStateAsync_private(onSuspend));
        }

        /// <summary>
        /// Serialises amounts, counters and mode durations as "&amp;key=value" pairs in that order,
        /// e.g. "&amp;B=12&amp;t=30&amp;ufs.4=125". With clear true each dictionary is emptied
        /// right after it is written, all inside one lock, so events arriving meanwhile wait and
        /// land in the next snapshot. With clear false the values remain for the next flush.
        /// </summary>
        static string GetAnalyticSnapshot(bool clear)
        {
            var s = new StringBuilder();
            lock (_counterValues)
            {
                foreach (var p in _amountValues)
                {
                    s.Append('&');
                    s.Append(p.Key);
                    s.Append('=');
                    s.Append(p.Value);
                }
                if (clear)
                {
                    _amountValues.Clear();
                }

                foreach (var p in _counterValues)
                {
                    s.Append('&');
                    s.Append(p.Key);
                    s.Append('=');
                    s.Append(p.Value);
                }
                if (clear)
                {
                    _counterValues.Clear();
                }

                // Folds each running mode's time since its StartTime into _modeTimes and restarts
                // the interval, so even a clear-false call from GetActionLog moves time into
                // _modeTimes.
                foreach (var p in _modeStates)
                {
                    UpdateElapsedTimeForMode(p.Key);
                }

                foreach (var p in _modeTimes)
                {
                    var mode = p.Key;
                    // Durations are whole seconds: 125400 ms becomes 125. A mode must last longer
                    // than _modeRegistrationThreshold, so with the default 0 anything under one
                    // second is skipped and, with clear true, discarded as well.
                    var duration = p.Value.Ticks / 10000 / SECONDS;
                    if (duration <= _modeRegistrationThreshold)
                        continue;
                    // Counters and amounts are filtered when recorded, but mode keys are checked
                    // here against the full key such as "ufs.4", so the server can disable one
                    // value of a mode.
                    if (IsCounterDisabled(mode))
                        continue;

                    s.Append('&');
                    s.Append(mode);
                    s.Append('=');
                    s.Append(duration);
                }
                if (clear)
                {
                    _modeTimes.Clear();
                }
            }
            return s.ToString();
        }

        /// <summary>
        /// Stamps the suspend time first, even when nothing is sent, then returns null if analytics
        /// is off or no counter or mode event arrived since the last flush. Amount records alone do
        /// not raise _eventCountBeforeFlush, so they wait for the next event before being sent.
        /// </summary>
        static async Task<AnalyticsResponse> FlushStateAsync_private(bool onSuspend)
        {
            if (onSuspend)
                _previousPeriodSuspendTime = DateTime.Now;

            if (!_analyticsEnabled) return null;

            if (_eventCountBeforeFlush == 0) return null;
            _eventCountBeforeFlush = 0;

            var s = GetAnalyticSnapshot(true);

            // A snapshot that came out empty, for instance because every mode was filtered, sends
            // no request.
            return s.Length > 0
                ? await ExchangeAnalyticsAsync(s)
                : null;
        }

        /// <summary>
        /// True when the server switched analytics off with "*" or listed this exact code under
        /// nostat; a null set means no code is listed.
        /// </summary>
        static bool IsCounterDisabled(string counterCode)
        {
            return !_analyticsEnabled || _disabledCodes != null && _disabledCodes.Contains(counterCode);
        }

        /// <summary>
        /// Counts one occurrence of a plain code. The flush counter and action log are updated
        /// before the disabled check, so a disabled code still enables the next flush and still
        /// appears in GetActionLog.
        /// </summary>
        static void IncrementCounter(string counterCode)
        {
            lock (_counterValues)
            {
                _eventCountBeforeFlush++;
                LogAction(counterCode, null, -1);

                if (IsCounterDisabled(counterCode)) return;
                // The first occurrence stores 1 and later ones add 1; a clearing snapshot empties
                // the dictionary, so values are per flush period.
                _counterValues[counterCode] = _counterValues.ContainsKey(counterCode) ? _counterValues[counterCode] + 1 : 1;
            }
        }

        /// <summary>
        /// Counts a code with a qualifier appended, e.g. ("g.", "author") counts "g.author". The
        /// server can disable the whole family by listing "g." or one member by listing "g.author".
        /// </summary>
        static void IncrementCounterEx(string counterCode, string ex)
        {
            lock (_counterValues)
            {
                _eventCountBeforeFlush++;
                LogAction(counterCode, ex, -1);

                if (IsCounterDisabled(counterCode)) return;
                counterCode = counterCode + ex;

                if (IsCounterDisabled(counterCode)) return;
                _counterValues[counterCode] = _counterValues.ContainsKey(counterCode) ? _counterValues[counterCode] + 1 : 1;
            }
        }

        /// <summary>
        /// Stores the latest value for an amount code; repeated calls overwrite instead of summing,
        /// so only the last value before a flush is sent. HtmlBridge.InStr receives the code by
        /// reference before it is used.
        /// </summary>
        static void RecordAmount(string amountCode, long amountValue)
        {
            HtmlBridge.InStr(ref amountCode);

            lock (_counterValues)
            {
                LogAction(amountCode, null, amountValue);

                if (IsCounterDisabled(amountCode)) return;
                _amountValues[amountCode] = amountValue;
            }
        }

        /// <summary>
        /// Same as RecordAmount with a qualifier, e.g. ("E.", "lang", 3) stores 3 under "E.lang"
        /// unless "E." or "E.lang" is disabled.
        /// </summary>
        static void RecordAmountEx(string amountCode, string ex, long amountValue)
        {
            HtmlBridge.InStr(ref amountCode, ref ex);

            lock (_counterValues)
            {
                LogAction(amountCode, ex, amountValue);

                if (IsCounterDisabled(amountCode)) return;
                amountCode = amountCode + ex;

                if (IsCounterDisabled(amountCode)) return;
                _amountValues[amountCode] = amountValue;
            }
        }

        /// <summary>
        /// Switches a timed mode to a new value or, with null, stops timing it. Time under the
        /// previous value is first added to _modeTimes, then a new interval starts for the new
        /// value. The value is shortened through _modeValues, replaced by the system language for
        /// "system", or kept if numeric; any other value returns early, leaving the previous state
        /// in place with its timer restarted, so time keeps accruing to the old value.
        /// </summary>
        static void SwitchMode(string modeCode, string modeValue)
        {
            HtmlBridge.InStr(ref modeCode, ref modeValue);

            lock (_counterValues)
            {
                _eventCountBeforeFlush++;
                LogAction(modeCode, modeValue, -1);

                if (IsCounterDisabled(modeCode)) return;

                UpdateElapsedTimeForMode(modeCode);

                if (modeValue != null)
                {
                    string encodedValue;
                    if (_modeValues.TryGetValue(modeValue, out encodedValue))
                    {
                        modeValue = encodedValue;
                    }
                    else if (modeValue == "system")
                    {
                        // The system language string is stored as returned and is not passed
                        // through _modeValues.
                        modeValue = LocalizationService.GetSystemLanguage();
                    }
                    else
                    {
                        // Numeric values are kept verbatim, e.g. "12" for margins later forms the
                        // key "uma.12".
                        if (!Double.TryParse(modeValue, out _))
                            return;
                    }
                    // A fresh ModeState replaces the old one, so the new interval starts now.
                    _modeStates[modeCode] = new ModeState { ModeValue = modeValue, StartTime = DateTime.Now };
                }
                else
                    _modeStates.Remove(modeCode);
            }
        }

        /// <summary>
        /// Adds the time since the mode's StartTime to the total for key modeCode plus current
        /// value, then moves StartTime to now so the same span is never counted twice. A mode with
        /// no state is ignored. Example: "uth." with value "2" running 40 s adds 40 s to "uth.2".
        /// Both callers hold the _counterValues lock.
        /// </summary>
        static void UpdateElapsedTimeForMode(string modeCode)
        {
            ModeState modeState;
            if (_modeStates.TryGetValue(modeCode, out modeState))
            {
                string longModeCode = modeCode + modeState.ModeValue;
                if (!_modeTimes.TryGetValue(longModeCode, out TimeSpan oldElapsedTime))
                    oldElapsedTime = TimeSpan.Zero;
                DateTime now = DateTime.Now;
                _modeTimes[longModeCode] = oldElapsedTime + (now - modeState.StartTime);
                modeState.StartTime = now;
            }
        }

        /// <summary>
        /// Records the ad-free flag for OnPageTurned and starts the ad-free, orientation and
        /// language modes. isAdFreeExperience.ToString() gives "True" or "False", which _modeValues
        /// shortens to "T" or "F"; viewState is numeric and kept as is.
        /// </summary>
        public static void InitializeAppModes(bool isAdFreeExperience, int viewState)
        {
            AnalyticsTracker.isAdFreeExperience = isAdFreeExperience;

            ModeAdFree(isAdFreeExperience.ToString());
            ModeOrientation(viewState.ToString());
            ModeLanguage(LocalizationService.GetUserInterfaceLanguage());
        }

        /// <summary>
        /// Starts the folder book-info mode with the current setting, or stops it with null when
        /// start is false.
        /// </summary>
        public static void SetLibraryModes(bool start)
        {
            ModeFolderBookInfo(start ? AppSettings.Libraryview_showDetails.ToString() : null);
        }

        /// <summary>
        /// Starts or stops the reading-view modes and the reading-session clock used by
        /// OnPageTurned. Starting across the view boundary begins a new session: page turns and
        /// active flags reset and the clock starts now. Starting without crossing resumes the
        /// session, re-entering active modes and shifting the clock by the pause. Stopping without
        /// crossing records the pause start; stopping across the boundary leaves the clock alone.
        /// </summary>
        public static void SetReadingModes(bool start, bool crossingViewBoundary, int viewState)
        {
            if (start)
            {
                CountReadingView();
                if (crossingViewBoundary)
                {
                    isInActiveReading = false;
                    isInActiveReadingFree = false;
                    pageTurnCount = 0;
                    readingSuspendTime = DateTime.Now.Ticks / 10000;
                    readingStartTime = DateTime.Now.Ticks / 10000;
                }
                else
                {
                    if (isInActiveReading)
                        ModeActiveReading("true");
                    if (isInActiveReadingFree)
                        ModeActiveReadingFree("true");
                    // Shifting the start by the pause keeps paused time out of the duration: start
                    // 1,000,000 ms, pause at 1,060,000, resume at 1,200,000 gives start 1,140,000,
                    // so GetReadingTimeDuration then returns 60,000 ms, the time actually read.
                    readingStartTime = readingStartTime + DateTime.Now.Ticks / 10000 - readingSuspendTime;
                }
            }
            else
            {
                if (!crossingViewBoundary)
                    readingSuspendTime = DateTime.Now.Ticks / 10000;
            }

            // On stop every mode gets null and stops timing; on start the setting-based modes
            // restart with current settings so the new interval carries those values.
            ModeFontSize(start ? AppSettings.Readingview_fontSize : null);
            ModeFontFace(start ? AppSettings.Readingview_fontFace : null);
            ModeMargins(start ? AppSettings.Readingview_margins : null);
            ModeSpacing(start ? AppSettings.Readingview_spacing : null);
            ModeHyphenation(start ? AppSettings.Readingview_hyphenation.ToString() : null);
            ModeZoom(null);
            ModeActiveReading(null);
            ModeActiveReadingFree(null);
            ModePageTurning(start ? AppSettings.Get_readingview_pageTurningMode(viewState) : null);
            ModeThemeColor(start ? AppSettings.Readingview_colorTheme : null);
        }

        /// <summary>
        /// One action-log entry; AmountValue -1 means no amount, which is what counters, modes and
        /// traces pass.
        /// </summary>
        struct ActionRecord
        {
            internal string ActionCode;
            internal string ActionParameter;
            internal long AmountValue;
            internal DateTime ActionTime;
        }

        /// <summary>
        /// Fixed ring buffer of the last 100 actions. actionLogIn is the next slot to write, and
        /// actionLogIsFull becomes true after the first wrap so readers know all 100 slots hold
        /// entries.
        /// </summary>
        const int ActionLogLimit = 100;
        static ActionRecord[] actionLog = new ActionRecord[ActionLogLimit];
        static int actionLogIn;
        static bool actionLogIsFull;

        static void LogAction(string actionCode, string actionParameter, long amountValue)
        {
            // Wraps lazily: the index may sit at 100 after a write and is reset to 0 only when the
            // next write arrives, overwriting the oldest entry.
            if (actionLogIn == ActionLogLimit)
            {
                actionLogIsFull = true;
                actionLogIn = 0;
            }
            actionLog[actionLogIn].ActionCode = actionCode;
            actionLog[actionLogIn].ActionParameter = actionParameter;
            actionLog[actionLogIn].AmountValue = amountValue;
            actionLog[actionLogIn].ActionTime = DateTime.Now;
            actionLogIn++;
        }

        /// <summary>
        /// Builds diagnostic text: network state, a non-clearing analytics snapshot, then actions
        /// from newest to oldest as "age:code(param)=amount; " with ten entries per line.
        /// </summary>
        public static string GetActionLog()
        {
            var s = new StringBuilder();
            var now = DateTime.Now;
            s.AppendLine("Network: " + (NetworkConnectionStatus.IsConnected ? "connected, " : "not connected, ") + (NetworkConnectionStatus.IsMetered ? "metered" : "unmetered"));
            s.AppendLine("Analytics:");
            s.AppendLine(GetAnalyticSnapshot(false));
            s.AppendLine("Actions:");
            // Entries to print: all 100 once the buffer wrapped, otherwise only those written so
            // far; an empty log prints just the headers.
            int i = actionLogIsFull ? ActionLogLimit : actionLogIn;
            int lineItemCount = 0;
            // Walks backwards from the slot before actionLogIn, wrapping from 0 to 99; with a full
            // buffer and actionLogIn 3 it visits 2, 1, 0, 99, and so on down to 3.
            int j = actionLogIn;
            while (i-- > 0)
            {
                j--;
                if (j < 0)
                    j = ActionLogLimit - 1;
                // This is the entry's age in whole seconds, found by converting ticks to
                // milliseconds and then dividing by SECONDS.
                s.Append((now - actionLog[j].ActionTime).Ticks / 10000 / SECONDS);
                s.Append(':');
                s.Append(actionLog[j].ActionCode);

                if (actionLog[j].ActionParameter != null)
                {
                    s.Append('(');
                    s.Append(actionLog[j].ActionParameter);
                    s.Append(')');
                }
                // -1 marks no amount, so an amount actually recorded as -1 prints without "=-1".
                if (actionLog[j].AmountValue != -1)
                {
                    s.Append('=');
                    s.Append(actionLog[j].AmountValue);
                }

                s.Append("; ");

                lineItemCount++;
                if (lineItemCount == 10)
                {
                    s.AppendLine();
                    lineItemCount = 0;
                }
            }
            // Ends a partial last line before the blank separator line.
            if (lineItemCount != 0)
                s.AppendLine();
            s.AppendLine();

            return s.ToString();
        }

        /// <summary>
        /// Milliseconds since readingStartTime, which SetReadingModes sets and shifts to leave out
        /// pauses.
        /// </summary>
        static long GetReadingTimeDuration()
        {
            return DateTime.Now.Ticks / 10000 - readingStartTime;
        }


        /// <summary>
        /// Runs on each CountPageTurn before pageTurnCount is incremented, so pageTurnCount equals
        /// the turns already seen this session. It keeps the longest reading duration in settings,
        /// then, using thresholds from the last AnalyticsResponse, may schedule a delayed
        /// ActivateView when the turn count hits an exact value. Without a current response only
        /// the two counters advance.
        /// </summary>
        static void OnPageTurned()
        {
            if (AnalyticsResponse.Current != null)
            {
                long c = AnalyticsResponse.Current.pageTurnCount2;
                long ccl = AnalyticsResponse.Current.pageTurnCount13;
                // rfd gives the delay in seconds for the ad-free path; a negative value falls back
                // to 3 seconds.
                long ccl2 = AnalyticsResponse.Current.pageTurnCount14 < 0 ? 3 : AnalyticsResponse.Current.pageTurnCount14;

                long readingDuration = GetReadingTimeDuration();
                // Settings hold the longest duration seen so far; a new record is also sent as
                // amount "D" in milliseconds.
                if (AppSettings.Readingview_maxReading < readingDuration)
                {
                    AmountReadingDuration(readingDuration);
                    AppSettings.Readingview_maxReading = readingDuration;
                }

                // Average milliseconds per page turn so far, 0 before any turn. vel holds when td
                // is negative or the average exceeds td seconds, e.g. td 20 needs more than 20,000
                // ms per page.
                long a = pageTurnCount > 0 ? readingDuration / pageTurnCount : 0;
                bool vel = AnalyticsResponse.Current.pageTurnCount4 < 0 || a > AnalyticsResponse.Current.pageTurnCount4 * 1000;

                // Ad-free sessions with rf above 0 use only the speed check at exactly rf prior
                // turns; every other case takes the second branch.
                if (isAdFreeExperience && ccl > 0)
                {
                    if (pageTurnCount == ccl)
                    {
                        if (!vel)
                            AnalyticsTracker.CountFilter4Free();
                        if (vel)
                        {
                            // After rfd seconds a continuation sets the free active-reading flag,
                            // counts tlaf, starts the mode and calls HtmlBridge.ActivateView;
                            // while the flag stays set, a later resume through SetReadingModes
                            // re-enters the mode.
                            Task.Delay((int)(ccl2 * 1000)).ContinueWith(_ =>
                            {
                                isInActiveReadingFree = true;
                                AnalyticsTracker.CountPageTurnLimitActiveFree();
                                AnalyticsTracker.ModeActiveReadingFree("true");
                                HtmlBridge.ActivateView();
                            });
                        }
                    }
                }
                else
                {
                    // With Version's third part c positive, the checks fire at exactly c prior
                    // turns, e.g. c 5 fires on the sixth CountPageTurn; ad-free users qualify only
                    // when c is odd. A c of 0 or below calls HtmlBridge.DectivateView on every
                    // turn instead.
                    if (c > 0)
                    {
                        if (((c & 1) == 1 || !isAdFreeExperience) && pageTurnCount == c)
                        {
                            // dt holds when lc is negative or the lifetime page counter in
                            // settings exceeds lc.
                            bool dt = AnalyticsResponse.Current.pageTurnCount5 < 0 || AppSettings.Readingview_pageCounter > AnalyticsResponse.Current.pageTurnCount5;
                            // rt holds when mm is negative or the longest reading exceeds mm
                            // minutes; mm 10 needs over 600,000 ms.
                            bool rt = AnalyticsResponse.Current.pageTurnCount6 < 0 || AppSettings.Readingview_maxReading > AnalyticsResponse.Current.pageTurnCount6 * 60 * 1000;

                            // Each failed check is counted separately as f4, f5 or f6, so reports
                            // show which condition blocked activation.
                            if (!vel)
                                AnalyticsTracker.CountFilter4();
                            if (!dt)
                                AnalyticsTracker.CountFilter5();
                            if (!rt)
                                AnalyticsTracker.CountFilter6();

                            // Activation needs all three checks; the delay before it comes from
                            // Version's fourth part, in seconds.
                            if (vel & dt & rt)
                            {
                                Task.Delay((int)(AnalyticsResponse.Current.pageTurnCount3 * 1000)).ContinueWith(_ =>
                                {
                                    isInActiveReading = true;
                                    AnalyticsTracker.CountPageTurnLimitActive();
                                    AnalyticsTracker.ModeActiveReading("true");
                                    HtmlBridge.ActivateView();
                                });
                            }
                        }
                    }
                    else
                        HtmlBridge.DectivateView();
                }
            }

            // Incremented after the checks, so the first turn is checked with pageTurnCount 0.
            pageTurnCount++;

            // This lifetime counter in settings survives sessions and feeds the lc check above.
            AppSettings.Readingview_pageCounter++;
        }
        
        #region record events

        /// <summary>
        /// Error counters are "e" plus the number, e.g. 12 counts "e12".
        /// </summary>
        public static void CountError(int errorCode)
        {
            IncrementCounter("e" + errorCode);
        }

        /// <summary>
        /// Counts an arbitrary caller-supplied code with no qualifier.
        /// </summary>
        internal static void Count(string counterCode)
        {
            IncrementCounter(counterCode);
        }

        /// <summary>
        /// Writes a free-text message to the action log only; it touches no counter and does not
        /// enable a flush.
        /// </summary>
        internal static void Trace(string message)
        {
            LogAction("trace", message, -1);
        }

        /// <summary>
        /// The qualifier is appended to "s."; IncrementCounterEx lets either the prefix or the full
        /// key be disabled.
        /// </summary>
        public static void CountSetSort(string qualifier)
        {
            IncrementCounterEx("s.", qualifier);
        }

        public static void CountSelectProperty(string qualifier)
        {
            IncrementCounterEx("p.", qualifier);
        }

        public static void CountSetGrouping(string qualifier)
        {
            IncrementCounterEx("g.", qualifier);
        }

        public static void CountAddBookFromOpds(string qualifier)
        {
            IncrementCounterEx("ac.", qualifier);
        }

        public static void CountAddBookFromFileExplorer(string qualifier)
        {
            IncrementCounterEx("afe.", qualifier);
        }

        public static void CountAddBookFromFilePicker(string qualifier)
        {
            IncrementCounterEx("afp.", qualifier);
        }

        public static void CountAddBookFromDownloadView(string qualifier)
        {
            IncrementCounterEx("au.", qualifier);
        }

        public static void CountBookInfoChange(string qualifier)
        {
            IncrementCounterEx("bi.", qualifier);
        }

        public static void CountAnalyticsError()
        {
            IncrementCounter("err_a");
        }

        public static void CountOrientation()
        {
            IncrementCounter("or");
        }

        public static void CountLanguage()
        {
            IncrementCounter("la");
        }

        public static void CountCloudSettings()
        {
            IncrementCounter("css");
        }

        public static void CountFolderSettings()
        {
            IncrementCounter("fvs");
        }

        public static void CountFolderRowSettings()
        {
            IncrementCounter("fvrs");
        }

        public static void CountFolderColumnSettings()
        {
            IncrementCounter("fvcs");
        }

        public static void CountFolderBookInfoSwitch()
        {
            IncrementCounter("fvbi");
        }

        public static void CountFolderPathValueMenu()
        {
            IncrementCounter("pvm");
        }

        public static void CountFolderPathValueMenuGoHere()
        {
            IncrementCounter("pvmgh");
        }

        public static void CountFolderPathValueMenuGoThere()
        {
            IncrementCounter("pvmgt");
        }

        public static void CountFolderPathPropertyMenu()
        {
            IncrementCounter("prm");
        }

        public static void CountFolderRenameFlyout()
        {
            IncrementCounter("fr");
        }

        public static void CountFolderRename()
        {
            IncrementCounter("frc");
        }

        public static void CountPermanentlyDeleteBook()
        {
            IncrementCounter("d");
        }

        public static void CountSelectBook()
        {
            IncrementCounter("sb");
        }

        public static void CountUnselectBook()
        {
            IncrementCounter("usb");
        }

        public static void CountGotoFolder()
        {
            IncrementCounter("g");
        }

        public static void CountFolderToggleOpen()
        {
            IncrementCounter("fo");
        }

        public static void CountMoveTargetPrompt()
        {
            IncrementCounter("mt");
        }

        public static void CountFolderEnter()
        {
            IncrementCounter("fe");
        }

        public static void CountGotoParentFolder()
        {
            IncrementCounter("gp");
        }

        public static void CountRedo()
        {
            IncrementCounter("re");
        }

        public static void CountUndo()
        {
            IncrementCounter("un");
        }

        public static void CountFolderTapAndHold()
        {
            IncrementCounter("fth");
        }

        public static void CountSelectFolder()
        {
            IncrementCounter("sf");
        }

        public static void CountUnselectFolder()
        {
            IncrementCounter("usf");
        }

        public static void CountDragToRemoveFromFolder()
        {
            IncrementCounter("drr");
        }

        public static void CountDragToRemoveFromDevice()
        {
            IncrementCounter("drrd");
        }

        public static void CountDragToDelete()
        {
            IncrementCounter("drd");
        }

        public static void CountDragToUnload()
        {
            IncrementCounter("dru");
        }

        public static void CountDragToMoveBetweenFolders()
        {
            IncrementCounter("drm");
        }

        public static void CountDragToCopyBetweenFolders()
        {
            IncrementCounter("drc");
        }

        public static void CountBookInfoView()
        {
            IncrementCounter("bi");
        }

        public static void CountCategoriesFlyout()
        {
            IncrementCounter("ctg");
        }

        public static void CountCategoriesFlyoutChange()
        {
            IncrementCounter("ctgc");
        }

        public static void CountCategoriesFlyoutError()
        {
            IncrementCounter("err_ctg");
        }

        public static void CountAddBookNotifiedInside()
        {
            IncrementCounter("ai");
        }

        public static void CountAddBookNotifiedOutside()
        {
            IncrementCounter("ao");
        }

        public static void CountAddBookForBeginners()
        {
            IncrementCounter("abb");
        }

        public static void CountAddBookDuplicate()
        {
            IncrementCounter("abd");
        }

        public static void CountShareStarted()
        {
            IncrementCounter("sss");
        }

        public static void CountShareCompleted()
        {
            IncrementCounter("ssc");
        }

        public static void CountShareCancelled()
        {
            IncrementCounter("ssf");
        }

        public static void CountShareAsTargetStarted()
        {
            IncrementCounter("sts");
        }

        public static void CountShareAsTargetCompleted()
        {
            IncrementCounter("stc");
        }

        public static void CountShareAsTargetCancelled()
        {
            IncrementCounter("stf");
        }

        public static void CountPurchaseOfferShown()
        {
            IncrementCounter("puo");
        }

        public static void CountPurchaseStarted()
        {
            IncrementCounter("pus");
        }

        public static void CountPurchaseCompleted()
        {
            IncrementCounter("puc");
        }

        public static void CountPurchaseCancelled()
        {
            IncrementCounter("puf");
        }

        public static void CountPurchaseFailed()
        {
            IncrementCounter("pue");
        }

        public static void CountPurchaseErrorMsProlongsPurchase()
        {
            IncrementCounter("perr1");
        }

        public static void CountPurchaseErrorMsLostPurchase()
        {
            IncrementCounter("perr2");
        }

        public static void CountPurchaseErrorMsExpirationDifferent()
        {
            IncrementCounter("perr3");
        }

        public static void CountPurchaseErrorMsShortensExpiration()
        {
            IncrementCounter("perr4");
        }

        /// <summary>
        /// The user string becomes part of the counter key after "ticket.".
        /// </summary>
        public static void CountTicketApplied(string user)
        {
            IncrementCounterEx("ticket.", user);
        }

        public static void CountOpdsSourceView()
        {
            IncrementCounter("ci");
        }

        public static void CountOpdsAdded()
        {
            IncrementCounter("ca");
        }

        public static void CountOpdsRegistryView()
        {
            IncrementCounter("cr");
        }

        public static void CountOpdsSourceDeleted()
        {
            IncrementCounter("cd");
        }

        public static void CountOpdsSourceMoved()
        {
            IncrementCounter("cm");
        }

        public static void CountOpdsSourcePromoted()
        {
            IncrementCounter("cp");
        }

        public static void CountOpdsView()
        {
            IncrementCounter("c");
        }

        public static void CountLibraryView()
        {
            IncrementCounter("l");
        }

        public static void CountCloseBook()
        {
            IncrementCounter("clb");
        }

        public static void CountStartFromActive()
        {
            IncrementCounter("rs");
        }

        public static void CountReadingView()
        {
            IncrementCounter("r");
        }

        public static void CountSpeechCommand()
        {
            IncrementCounter("spc");
        }

        public static void CountZoomMouseWheel()
        {
            IncrementCounter("zmw");
        }

        public static void CountZoomPinchZoom()
        {
            IncrementCounter("zpz");
        }

        public static void CountZoomInOut()
        {
            IncrementCounter("zio");
        }

        public static void CountZoomNormal()
        {
            IncrementCounter("zn");
        }

        public static void CountZoomDoubleClick()
        {
            IncrementCounter("zdc");
        }

        public static void CountZoomMenu()
        {
            IncrementCounter("zm");
        }

        public static void CountZoomPan()
        {
            IncrementCounter("zp");
        }

        /// <summary>
        /// Counts "t" first, then runs the page-turn logic; the other CountPageTurn* methods only
        /// count the input kind and do not call OnPageTurned.
        /// </summary>
        public static void CountPageTurn()
        {
            IncrementCounter("t");
            OnPageTurned();
        }

        public static void CountPageTurnKeyboard()
        {
            IncrementCounter("tk");
        }

        public static void CountPageTurnClick()
        {
            IncrementCounter("tc");
        }

        /// <summary>
        /// This counter code "td" lives in the counter dictionary and is unrelated to the "td" key
        /// read from server replies.
        /// </summary>
        public static void CountPageTurnDrag()
        {
            IncrementCounter("td");
        }

        public static void CountPageTurnScroll()
        {
            IncrementCounter("ts");
        }

        public static void CountPageTurnZoom()
        {
            IncrementCounter("tz");
        }

        public static void CountPageTurnLimitActive()
        {
            IncrementCounter("tla");
        }

        public static void CountPageTurnLimitActiveFree()
        {
            IncrementCounter("tlaf");
        }

        public static void CountFilter4()
        {
            IncrementCounter("f4");
        }

        public static void CountFilter4Free()
        {
            IncrementCounter("f4f");
        }

        public static void CountFilter5()
        {
            IncrementCounter("f5");
        }

        public static void CountFilter6()
        {
            IncrementCounter("f6");
        }

        public static void CountReadingProgress()
        {
            IncrementCounter("rp");
        }

        public static void CountHyperlinkOutside()
        {
            IncrementCounter("ho");
        }

        public static void CountHyperlinkInside()
        {
            IncrementCounter("hi");
        }

        public static void CountLoadMarks()
        {
            IncrementCounter("lm");
        }

        public static void CountSetFontSize()
        {
            IncrementCounter("fs");
        }

        public static void CountSetFontFace()
        {
            IncrementCounter("ff");
        }

        public static void CountSetMargins()
        {
            IncrementCounter("ma");
        }

        public static void CountSetSpacing()
        {
            IncrementCounter("sp");
        }

        public static void CountSetHyphenation()
        {
            IncrementCounter("hy");
        }

        public static void CountSetPageTurning()
        {
            IncrementCounter("tm");
        }

        public static void CountGoPageBack()
        {
            IncrementCounter("pgb");
        }

        public static void CountGoPageForward()
        {
            IncrementCounter("pgf");
        }

        public static void CountTextSettings()
        {
            IncrementCounter("txs");
        }

        public static void CountPageSettings()
        {
            IncrementCounter("pgs");
        }

        public static void CountTableOfContents()
        {
            IncrementCounter("toc");
        }

        public static void CountTableOfContentsGo()
        {
            IncrementCounter("tocg");
        }

        public static void CountMarkList()
        {
            IncrementCounter("ml");
        }

        public static void CountBookmarkAdd()
        {
            IncrementCounter("bma");
        }

        public static void CountBookmarkDelete()
        {
            IncrementCounter("bmd");
        }

        public static void CountBookmarkGo()
        {
            IncrementCounter("bmg");
        }

        public static void CountHighlightAdd()
        {
            IncrementCounter("hia");
        }

        public static void CountHighlightDelete()
        {
            IncrementCounter("hid");
        }

        public static void CountHighlightColor()
        {
            IncrementCounter("hic");
        }

        public static void CountHighlightGo()
        {
            IncrementCounter("hig");
        }

        public static void CountNoteAdd()
        {
            IncrementCounter("noa");
        }

        public static void CountNoteDelete()
        {
            IncrementCounter("nod");
        }

        public static void CountNoteRead()
        {
            IncrementCounter("nor");
        }

        public static void CountNoteEdit()
        {
            IncrementCounter("noe");
        }

        public static void CountNoteGo()
        {
            IncrementCounter("nog");
        }

        public static void CountSearchBox()
        {
            IncrementCounter("sbf");
        }

        public static void CountSearchBoxFind()
        {
            IncrementCounter("sbfn");
        }

        public static void CountSearchBoxAddHighlight()
        {
            IncrementCounter("sbah");
        }

        public static void CountSearchBoxRemoveHighlight()
        {
            IncrementCounter("sbrh");
        }

        public static void CountMd5Books()
        {
            IncrementCounter("md5b");
        }

        public static void CountMd5Duplicate()
        {
            IncrementCounter("md5d");
        }

        public static void CountConfirmDeletionFromDevice()
        {
            IncrementCounter("cdfd");
        }

        public static void CountRefuseDeletionFromDevice()
        {
            IncrementCounter("rdfd");
        }

        public static void CountRequestDownloadFromLibrary()
        {
            IncrementCounter("rdfa");
        }

        public static void CountRequestRemoveFromDevice()
        {
            IncrementCounter("rufd");
        }

        public static void CountRequestUploadToLibrary()
        {
            IncrementCounter("ruta");
        }

        public static void CountRequestDeleteBook()
        {
            IncrementCounter("rdb");
        }

        public static void CountRequestSynchronizeMarksToLibrary()
        {
            IncrementCounter("rsma");
        }

        public static void CountRequestSynchronizeMarksToDevice()
        {
            IncrementCounter("rsmd");
        }

        public static void CountRequestFlushAll()
        {
            IncrementCounter("rfa");
        }

        public static void CountRequestCancelAll()
        {
            IncrementCounter("rca");
        }

        public static void CountRequestCancelSync()
        {
            IncrementCounter("rcs");
        }

        public static void CountSynchronizeWithLibrary()
        {
            IncrementCounter("swa");
        }

        public static void CountCreateLibrary()
        {
            IncrementCounter("crar");
        }

        public static void CountDetachFromLibrary()
        {
            IncrementCounter("dfar");
        }

        public static void CountSetJustify()
        {
            IncrementCounter("sj");
        }

        public static void CountSignalDataChanged()
        {
            IncrementCounter("sdc");
        }

        /// <summary>
        /// The start counter's key is "astart." followed by CustomBuild.
        /// </summary>
        public static void CountAppStart()
        {
            IncrementCounterEx("astart.", CustomBuild);
        }

        public static void CountAppSuspending()
        {
            IncrementCounter("asus");
        }

        public static void CountAppResuming()
        {
            IncrementCounter("ares");
        }

        public static void CountAppCheckpoint()
        {
            IncrementCounter("achk");
        }

        public static void CountAppCheckpointComplete()
        {
            IncrementCounter("achkcmp");
        }

        public static void CountAppLoaded()
        {
            IncrementCounter("alod");
        }

        public static void CountAppUnload()
        {
            IncrementCounter("aunl");
        }

        public static void CountAppReady()
        {
            IncrementCounter("ardy");
        }

        public static void CountAppActivated()
        {
            IncrementCounter("aact");
        }

        public static void CountAppActivatedSuccess()
        {
            IncrementCounter("aacts");
        }

        public static void CountAppActivatedFailure()
        {
            IncrementCounter("aactf");
        }

        public static void CountAppPrelaunch()
        {
            IncrementCounter("apre");
        }

        internal static void CountVoiceNoteCreation()
        {
            IncrementCounter("vnc");
        }

        public static void CountVoiceNotePlay()
        {
            IncrementCounter("vnp");
        }

        internal static void CountVoiceNoteDeletion()
        {
            IncrementCounter("vnd");
        }

        internal static void CountVoiceNoteAutorecovery()
        {
            IncrementCounter("vnr");
        }

        /// <summary>
        /// Amount keys are "E." plus the property name.
        /// </summary>
        public static void AmountEnumerableValue(string property, long amountValue)
        {
            RecordAmountEx("E.", property, amountValue);
        }

        public static void AmountBooks(long bookCount)
        {
            RecordAmount("B", bookCount);
        }

        /// <summary>
        /// OnPageTurned calls this with milliseconds when a session beats the stored longest
        /// reading.
        /// </summary>
        public static void AmountReadingDuration(long readingDuration)
        {
            RecordAmount("D", readingDuration);
        }

        public static void AmountBooksInLibrary(long cloudBooksCount)
        {
            RecordAmount("A", cloudBooksCount);
        }

        public static void AmountBooksRatio(long booksRatio)
        {
            RecordAmount("R", booksRatio);
        }

        /// <summary>
        /// Each Mode* method is a timed mode with its own prefix; null stops the mode, and the
        /// value ends up in keys such as "ua.T".
        /// </summary>
        public static void ModeAdFree(string modeValue)
        {
            SwitchMode("ua.", modeValue);
        }

        public static void ModeOrientation(string modeValue)
        {
            SwitchMode("uo.", modeValue);
        }

        public static void ModeView(string modeValue)
        {
            SwitchMode("uv.", modeValue);
        }

        public static void ModeLanguage(string modeValue)
        {
            SwitchMode("ula.", modeValue);
        }

        public static void ModeFolderBookInfo(string modeValue)
        {
            SwitchMode("ufvbi.", modeValue);
        }

        public static void ModeLibraryViewLayout(string modeValue)
        {
            SwitchMode("ufvl.", modeValue);
        }

        public static void ModeFontSize(string modeValue)
        {
            SwitchMode("ufs.", modeValue);
        }
        public static void ModeFontFace(string modeValue)
        {
            SwitchMode("uff.", modeValue);
        }

        public static void ModeMargins(string modeValue)
        {
            SwitchMode("uma.", modeValue);
        }

        public static void ModeSpacing(string modeValue)
        {
            SwitchMode("usp.", modeValue);
        }

        public static void ModeHyphenation(string modeValue)
        {
            SwitchMode("uhy.", modeValue);
        }

        public static void ModePageTurning(string modeValue)
        {
            SwitchMode("utm.", modeValue);
        }

        public static void ModeZoom(string modeValue)
        {
            SwitchMode("uz.", modeValue);
        }

        public static void ModeActiveReading(string modeValue)
        {
            SwitchMode("uar.", modeValue);
        }

        public static void ModeActiveReadingFree(string modeValue)
        {
            SwitchMode("uarf.", modeValue);
        }

        public static void ModeThemeColor(string modeValue)
        {
            SwitchMode("uth.", modeValue);
        }

        public static void ModeJustify(string modeValue)
        {
            SwitchMode("uj.", modeValue);
        }

        #endregion

        /// <summary>
        /// Filled by EnsureUserIdAsync; null means not yet loaded.
        /// </summary>
        static string userId;
        const bool LogEnabled = true;
        const bool LogWithVersion = true;
        static bool isAdFreeExperience;
        /// <summary>
        /// Amounts keep the last value per key, counters add up per flush period, and a clearing
        /// snapshot empties both.
        /// </summary>
        static Dictionary<string, long> _amountValues = new Dictionary<string, long>();
        static Dictionary<string, long> _counterValues = new Dictionary<string, long>();
        /// <summary>
        /// _modeTimes sums time per prefix-plus-value key, and _modeStates holds the value and
        /// interval start of each running mode; SwitchMode and UpdateElapsedTimeForMode keep them
        /// in step.
        /// </summary>
        static Dictionary<string, TimeSpan> _modeTimes = new Dictionary<string, TimeSpan>();
        static Dictionary<string, ModeState> _modeStates = new Dictionary<string, ModeState>();
        /// <summary>
        /// Turned off by a "*" in a server nostat list; when false no counter, amount or mode is
        /// recorded and no flush is sent, though the action log still grows.
        /// </summary>
        static bool _analyticsEnabled = true;
        /// <summary>
        /// Server-supplied set of disabled codes; null when none is listed.
        /// </summary>
        static HashSet<string> _disabledCodes = null;
        /// <summary>
        /// Set at type initialisation, so a resume with no earlier suspend flush measures its pause
        /// from then.
        /// </summary>
        static DateTime _previousPeriodSuspendTime = DateTime.Now;
        /// <summary>
        /// Durations are kept in milliseconds (Ticks / 10000), so these constants convert to larger
        /// units, e.g. MINUTES is 60,000.
        /// </summary>
        const long SECONDS = 1000;
        const long MINUTES = SECONDS * 60;
        const long HOURS = MINUTES * 60;
        const long DAYS = HOURS * 24;
        const long WEEKS = DAYS * 7;
        const long MONTHS = DAYS * 30;
        /// <summary>
        /// Raised by counter and mode events and reset by each flush; zero makes FlushStateAsync
        /// skip the request.
        /// </summary>
        static long _eventCountBeforeFlush = 0;
        /// <summary>
        /// Both are replaced from server replies (minmode, pause); the first is in seconds, the
        /// second in minutes.
        /// </summary>
        static long _modeRegistrationThreshold = 0;
        static long _pauseCheckThreshold = 60;

        /// <summary>
        /// Reading-session state for OnPageTurned: active flags set by the delayed callbacks, turns
        /// this session, and millisecond times from SetReadingModes.
        /// </summary>
        static bool isInActiveReading;
        static bool isInActiveReadingFree;
        static int pageTurnCount;
        static long readingSuspendTime;
        static long readingStartTime;

        [System.Diagnostics.Conditional("DEBUG")]
        static void Log(string appVersion, string analyticsRecord)
        {
        }

        /// <summary>
        /// Debug-only helper whose calls are kept only when DEBUG is defined; adding a code already
        /// present leaves the set unchanged.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        static void CheckCode(string code, HashSet<string> codes)
        {
            codes.Add(code);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        static void VerifyCodes()
        {
            var codes = new HashSet<string>();
        }
    }
}
