/*
 * Builds and drives an HTML command bar whose buttons are defined per view in a static table,
 * pushing every visual change through HtmlBridge calls on element ids. SetupCommandsForView must
 * run first: it picks the view's definitions, creates one AppBarCommand state object per
 * definition in a parallel array, and writes the whole bar's markup into the "AppBar" element.
 * After that, Show and Hide move the bar on and off screen and fire before/after events. The
 * command methods look up state objects by id and toggle visibility or the disabled attribute. The
 * first instance constructed becomes Current and opens the bar on an edge gesture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Foundation;
using Windows.UI.Input;

namespace Scriptorium
{
    public sealed class AppBar2
    {
        /// <summary>
        /// Immutable definition of one command. Label is a localization key, Icon is the glyph text
        /// put in the button's image span, and OnClick is script text copied into the onclick
        /// attribute. A Label of "separator" makes the command render as a rule instead of a
        /// button.
        /// </summary>
        private struct SAppBarCommandParameters
        {
            internal readonly string Label;
            internal readonly string Id;
            internal readonly string Icon;
            internal readonly bool Primary;
            internal readonly string OnClick;
            internal readonly bool Hidden;
            internal readonly bool Disabled;

            /// <summary>
            /// Hidden and disabled default to false, so most definitions only spell them out when a
            /// command starts hidden or greyed out.
            /// </summary>
            internal SAppBarCommandParameters(string label, string id, string icon, bool primary, string onclick, bool hidden = false, bool disabled = false)
            {
                this.Label = label;
                this.Id = id;
                this.Icon = icon;
                this.Primary = primary;
                this.OnClick = onclick;
                this.Hidden = hidden;
                this.Disabled = disabled;
            }
        }

        /// <summary>
        /// Holds the listeners for the four show/hide events registered in the constructor; Show
        /// and Hide fire through it.
        /// </summary>
        private EventSource eventSource;

        /// <summary>
        /// Each icon constant is a single character that is inserted as text into the command's
        /// icon span, so the glyph shown depends on the font the markup uses.
        /// </summary>
        private const string iconTrianglRight = "\uE102";
        private const string iconPencil = "\uE104";
        private const string iconFloppyDisk = "\uE105";
        private const string iconSkewedCross = "\uE106";
        private const string iconRecycleBin = "\uE107";
        private const string iconMinus = "\uE108";
        private const string iconPlus = "\uE109";
        private const string iconUndo = "\uE10E";
        private const string iconRedo = "\uE10D";
        private const string iconArrowUp = "\uE110";
        private const string iconArrowRight = "\uE111";
        private const string iconArrowLeft = "\uE112";
        private const string iconArrowDownUnderlined = "\uE118";
        private const string iconMagnifyingGlass = "\uE11A";
        private const string iconMagnifyingGlassWithPlus = "\uE12E";
        private const string iconMultilevelList = "\uE12F";
        private const string iconPageWithRightAngleFlipped = "\uE132";
        private const string iconCheckList = "\uE133";
        private const string iconInputBoxWithCaret = "\uE13E";
        private const string iconFourSquaresGrid = "\uE14E";
        private const string iconSpeaker = "\uE15D";
        private const string iconBulletedList = "\uE179";
        private const string iconAA = "\uE185";
        private const string iconPencilUnderlined = "\uE193";
        private const string iconUndoOverRectangle = "\uE1C5";
        private const string iconLibrary = "\uE1D3";
        private const string iconDoubleTriangleUp = "\u23EB";
        private const string iconDoubleTriangleDown = "\u23EC";
        private const string iconTriangleUp = "\u23F6";
        private const string iconTriangleDown = "\u23F7";
        private const string iconCloudWithSun = "\uE286";
        private const string iconCloudWithRain = "\uE288";
        private const string iconCloudWithUnderline = "\uE28D";
        private const string iconCloud = "\uE753";
        private const string iconSettings = "\uE115";
        private const string iconMoveTargetPrompt = "\uE19C";
        private const string iconTag = "\uE1CB";
        private const string iconEnterGroup = "\uE182";

        /// <summary>
        /// Maps a view id to its ordered command definitions. Array order sets the order in the
        /// markup and the index used by the parallel state array.
        /// </summary>
        static Dictionary<string, SAppBarCommandParameters[]> appBarDefinitions;
        /// <summary>
        /// Set by the first constructor call only and exposed as Current.
        /// </summary>
        static AppBar2 singletonAppBar;

        /// <summary>
        /// Fills the definition table once per process. Dictionary.Add throws on a repeated key, so
        /// each view id may appear only once here.
        /// </summary>
        static AppBar2()
        {
            appBarDefinitions = new Dictionary<string, SAppBarCommandParameters[]>();
            // Library view has twelve primary and four secondary commands. Twelve of the sixteen
            // start hidden and must be revealed later through ShowCommands, ShowOnlyCommands or
            // EnableCommands.
            appBarDefinitions.Add(
                strLibraryView,
                new SAppBarCommandParameters[] {
                    new SAppBarCommandParameters("lib_btn_addbook",         "cmdAddBook",             iconArrowDownUnderlined,
                        primary: true, onclick: "Library.libraryView.showAddBookMenu(this)"),
                    new SAppBarCommandParameters("lib_cloud_title",         "cmdCloudSettings",       iconCloudWithSun,
                        primary: true, onclick: "Library.libraryView.showCloudSettingsFlyoutCommand()"),
                    new SAppBarCommandParameters("lib_btn_unselectall",     "cmdUnselectAll",         iconUndoOverRectangle,
                        primary: true, onclick: "Library.libraryView.unselectAllBooksCommand();",           hidden: true),
                    new SAppBarCommandParameters("lib_btn_select",          "cmdEnterSelectionMode",  iconCheckList,
                        primary: true, onclick: "Library.libraryView.enterSelectionModeCommand();",        hidden: true),
                    new SAppBarCommandParameters("lib_btn_move",            "cmdMoveBooks",           iconMoveTargetPrompt,
                        primary: true, onclick: "Library.libraryView.moveBooksCommand()",                  hidden: true),
                    new SAppBarCommandParameters("lib_btn_editbook",        "cmdEditBook",            iconPencil,
                        primary: true, onclick: "Library.editBookCommand();",                             hidden: true),
                    new SAppBarCommandParameters("lib_btn_categories",      "cmdCategories",          iconTag,
                        primary: true, onclick: "Library.libraryView.showCategoriesFlyoutCommand(appbarEvent)", hidden: true),
                    new SAppBarCommandParameters("lib_btn_entergroup",      "cmdEnterGroup",          iconEnterGroup,
                        primary: true, onclick: "Library.libraryView.enterGroupCommand()",                  hidden: true),
                    new SAppBarCommandParameters("lib_btn_renamegroup",      "cmdRenameGroup",          iconInputBoxWithCaret,
                        primary: true, onclick: "Library.libraryView.renameGroupCommand(appbarEvent)",                  hidden: true),
                    new SAppBarCommandParameters("bi_btn_downloadFromLibrary","cmdDownloadSelected",    iconCloudWithRain,
                        primary: true, onclick: "Library.libraryView.downloadBooksFromLibraryCommand();", hidden: true),
                    new SAppBarCommandParameters("bi_btn_removebooks",      "cmdUnloadSelected",      iconCloudWithUnderline,
                        primary: true, onclick: "Library.libraryView.removeBooksFromDeviceCommand();",      hidden: true),
                    new SAppBarCommandParameters("bi_btn_deleteSelected",   "cmdDeleteSelected",      iconSkewedCross,
                        primary: true, onclick: "Library.libraryView.deleteItemsCommand();",     hidden: true),
                    new SAppBarCommandParameters("lib_btn_view",            "cmdBooksView",           iconFourSquaresGrid,
                        primary: false, onclick: "Library.libraryView.showViewSettingsFlyoutCommand(appbarEvent)", hidden: false),
                    new SAppBarCommandParameters("lib_btn_undo",            "cmdUndo",  iconUndo,
                        primary: false, onclick: "Library.libraryView.undoCommand()",                       hidden: true),
                    new SAppBarCommandParameters("lib_btn_redo",            "cmdRedo",  iconRedo,
                        primary: false, onclick: "Library.libraryView.redoCommand()",                       hidden: true),
                    new SAppBarCommandParameters("settings_menu",           "cmdAppSettings",         iconSettings,
                        primary: false, onclick: "Library.libraryView.showAppSettingsMenu(this)",       hidden: false)
                }
            );
            // Download view has a single primary command that navigates back to the library.
            appBarDefinitions.Add(
                strDownloadView,
                new SAppBarCommandParameters[] {
                new SAppBarCommandParameters(
                        "lib_btn_gotolibraryview", "cmdGotoLibraryView", iconLibrary, primary: true, onclick: "Application.navigator.gotoLibraryView()")
                }
            );
            // Reading view keeps two primary commands, with edit starting hidden. The rest are
            // secondary and include a separator entry, which has an empty icon and a null onclick
            // because it renders as a rule.
            appBarDefinitions.Add(
                strReadingView,
                new SAppBarCommandParameters[] {
                    new SAppBarCommandParameters(
                        "lib_btn_gotolibraryview", "cmdGotoLibraryView", iconLibrary,        primary: true, onclick: "Application.navigator.gotoLibraryView()"),
                    new SAppBarCommandParameters(
                        "lib_btn_editbook",        "cmdEditBook",        iconPencil,         primary: true, onclick: "Library.editBookCommand();",                          hidden: true),
                    new SAppBarCommandParameters(
                        "readingview_btn_textsettings", "cmdTextSettings", iconAA,             primary: false, onclick: "Library.readingView.showTextSettings()"),
                    new SAppBarCommandParameters(
                        "readingview_btn_pagesettings", "cmdPageSettings", iconPageWithRightAngleFlipped, primary: false, onclick: "Library.readingView.showPageSettings()"),
                    new SAppBarCommandParameters(
                        "readingview_btn_zoom",    "cmdZoom",            iconMagnifyingGlassWithPlus, primary: false, onclick: "Library.readingView.showZoomMenu(this)"),
                    new SAppBarCommandParameters(
                        "readingview_btn_speech_start",    "cmdSpeech",          iconSpeaker, primary: false, onclick: "Library.readingView.toggleSpeechMode(/*event*/null)"),
                    new SAppBarCommandParameters(
                        "separator",                       "cmdPageNavSeparator", "",                          primary: false, onclick: null),
                    new SAppBarCommandParameters(
                        "readingview_btn_search",          "cmdSearch",          iconMagnifyingGlass,  primary: false, onclick: "Library.showSearchFlyout(appbarEvent)"),
                    new SAppBarCommandParameters(
                        "readingview_btn_goback",          "cmdGoBack",          iconArrowLeft,        primary: false, onclick: "Library.readingView.goBack()"),
                    new SAppBarCommandParameters(
                        "readingview_btn_goforward",       "cmdGoForward",       iconArrowRight,       primary: false, onclick: "Library.readingView.goForward()"),
                    new SAppBarCommandParameters(
                        "readingview_btn_marks",           "cmdMarks",           iconPencilUnderlined, primary: false, onclick: "Library.readingView.showMarkListFlyout()"),
                    new SAppBarCommandParameters(
                        "readingview_btn_tableofcontents", "cmdTableOfContents", iconMultilevelList,   primary: false, onclick: "Library.readingView.showTocFlyout()")
                }
            );
            // Book info view has four primary commands. The delete and unload commands start
            // hidden.
            appBarDefinitions.Add(
                strBookinfoView,
                new SAppBarCommandParameters[] {
                    new SAppBarCommandParameters(
                        "bi_btn_read",           "cmdBookStartReading",    iconTrianglRight,
                        primary: true, onclick: "Library.bookInfoView.startReadingCommand(appbarEvent)"),

                    new SAppBarCommandParameters(
                        "bi_btn_downloadFromLibrary", "cmdBookDownload", iconCloudWithRain,
                        primary: true, onclick: "Library.bookInfoView.downloadCommand();"),

                    new SAppBarCommandParameters(
                        "bi_btn_deleteSelected", "cmdBookDelete",                iconRecycleBin,
                        primary: true, onclick: "Library.bookInfoView.deleteCommand(appbarEvent)",

                        hidden: true),
                    new SAppBarCommandParameters(
                        "bi_btn_removebooks",    "cmdBookUnload",                iconCloudWithUnderline,
                        primary: true, onclick: "Library.bookInfoView.removeBookCommand();",

                        hidden: true)
                }
            );
            // Both secondary catalog commands start hidden and disabled. EnableCommands(true, ...)
            // would unhide and enable them in one call.
            appBarDefinitions.Add(
                strOpdsView,
                new SAppBarCommandParameters[] {
                    new SAppBarCommandParameters(
                        "lib_btn_gotolibraryview", "cmdGotoLibraryView", iconLibrary,
                        primary: true, onclick: "Application.navigator.gotoLibraryView()"),
                    new SAppBarCommandParameters(
                        "catalogview_btn_addcatalog", "cmdAddNewOpdsSource",        iconPlus,
                        primary: false, onclick: "Application.navigator.gotoOpdsSourceView({}, true)",     hidden: true, disabled: true),
                    new SAppBarCommandParameters(
                        "catalogview_btn_editcataloglist", "cmdEditOpdsSourceList", iconPencil,
                        primary: false, onclick: "Application.navigator.gotoOpdsRegistryView({}, true)",   hidden: true, disabled: true)
                }
            );
            // Save starts disabled, while discard is available at once.
            appBarDefinitions.Add(
                strCataloginfoView,
                new SAppBarCommandParameters[] {
                    new SAppBarCommandParameters(
                        "cataloginfoview_save_btn", "cmdSaveOpdsSource",     iconFloppyDisk,
                        primary: false, onclick: "window.opdsSourceView.saveOpdsSource(true)",      disabled: true),
                    new SAppBarCommandParameters(
                        "cataloginfoview_cancel_btn", "cmdDiscardOpdsSourceChange", iconSkewedCross,
                        primary: false, onclick: "window.opdsSourceView.discardOpdsSourceChange()")
                }
            );
            // All registry commands are primary, so they float left in definition order. Edit,
            // delete and the four move commands start disabled until a caller enables them.
            appBarDefinitions.Add(
                strCatalogregistryView,
                new SAppBarCommandParameters[] {
                    new SAppBarCommandParameters(
                        "catalogregistryview_insertNew_btn", "cmdAddNewOpdsSource",  iconPlus,    primary: true, onclick: "Scriptorium.OpdsRegistryView.insertNewOpdsSource()"),
                    new SAppBarCommandParameters(
                        "catalogregistryview_edit_btn",   "cmdEditOpdsSource",        iconPencil,    primary: true, onclick: "Scriptorium.OpdsRegistryView.editOpdsSource()",     disabled: true),
                    new SAppBarCommandParameters(
                        "catalogregistryview_delete_btn", "cmdDeleteOpdsSource",      iconRecycleBin,    primary: true, onclick: "Scriptorium.OpdsRegistryView.deleteOpdsSource()",       disabled: true),
                    new SAppBarCommandParameters(
                        "separator", "cmdCatalogMoveSeparator", "", primary: true,    onclick: null),
                    new SAppBarCommandParameters(
                        "catalogregistryview_moveUp_btn", "cmdMoveUp",       iconTriangleUp,         primary: true, onclick: "Scriptorium.OpdsRegistryView.moveOpdsSourceUp()",        disabled: true),
                    new SAppBarCommandParameters(
                        "catalogregistryview_moveDown_btn", "cmdMoveDown",   iconTriangleDown,         primary: true, onclick: "Scriptorium.OpdsRegistryView.moveOpdsSourceDown()",      disabled: true),
                    new SAppBarCommandParameters(
                        "catalogregistryview_bringToBegin_btn", "cmdBringToBegin", iconDoubleTriangleUp, primary: true, onclick: "Scriptorium.OpdsRegistryView.bringOpdsSourceToBegin()",    disabled: true),
                    new SAppBarCommandParameters(
                        "catalogregistryview_bringToEnd_btn", "cmdBringToEnd",  iconDoubleTriangleDown,          primary: true, onclick: "Scriptorium.OpdsRegistryView.bringOpdsSourceToEnd()",     disabled: true)
                }
            );
        }

        /// <summary>
        /// Current view id and its definitions, set by SetupCommandsForView. They stay null until
        /// then, so the command methods and OnLanguageChange throw NullReferenceException if called
        /// earlier.
        /// </summary>
        private string appBarId;
        private SAppBarCommandParameters[] appBarCommandParameters;
        /// <summary>
        /// Parallel to appBarCommandParameters: index i in both arrays describes the same command.
        /// </summary>
        private AppBarCommand[] appBarCommandStates;
        /// <summary>
        /// A new instance starts with shown false, so Hidden reports true until Show runs.
        /// </summary>
        private bool shown;
        /// <summary>
        /// When true, Show and Sticky leave the ClickEater element undisplayed.
        /// </summary>
        private bool sticky;

        #region appBarIds

        /// <summary>
        /// These values serve as dictionary keys, as the allowed arguments of SetupCommandsForView,
        /// and as the first CSS class on the opener element.
        /// </summary>
        public static string strLibraryView { get { return "libraryView"; } }
        public static string strReadingView { get { return "readingView"; } }
        public static string strBookinfoView { get { return "bookinfoView"; } }
        public static string strOpdsView { get { return "catalogView"; } }
        public static string strCataloginfoView { get { return "cataloginfoView"; } }
        public static string strCatalogregistryView { get { return "catalogregistryView"; } }
        public static string strDownloadView { get { return "downloadView"; } }
        #endregion

        #region reading view appbar controls
        /// <summary>
        /// Element id of the extra button that SetupCommandsForView adds only in the reading view.
        /// It has no definition entry, so GetCommandById never returns it.
        /// </summary>
        public static string strMainReadingProgress { get { return "MainReadingProgress"; } }
        #endregion

        /// <summary>
        /// Only the first instance is recorded as Current and hooked to the edge gesture. Later
        /// instances get their own event source but neither of those two effects.
        /// </summary>
        public AppBar2()
        {
            // Only these four event names are registered with the event source.
            this.eventSource = new EventSource(new string[] { AppBarEvents.BeforeShow, AppBarEvents.BeforeHide, AppBarEvents.AfterShow, AppBarEvents.AfterHide });

            if (singletonAppBar == null)
            {
                singletonAppBar = this;

                EdgeGesture edgeGesture = EdgeGesture.GetForCurrentView();
                // A completed edge gesture calls Show. Show does nothing while the bar is already
                // shown, so repeated gestures are harmless.
                edgeGesture.Completed += (EdgeGesture sender, EdgeGestureEventArgs e) => { this.Show(); };
            }
        }

        /// <summary>
        /// The listener is registered under the fixed name "handler" together with the event type.
        /// </summary>
        public void AddEventListener(string eventType, EventHandler<object> handler)
        {
            this.eventSource.AddEventListener(eventType, "handler", handler);
        }

        /// <summary>
        /// Removal goes by the event type and the same fixed name "handler", not by the handler
        /// argument.
        /// </summary>
        public void RemoveEventListener(string eventType, EventHandler<int> handler)
        {
            this.eventSource.RemoveEventListener(eventType, "handler");
        }

        /// <summary>
        /// Null until the first AppBar2 is constructed.
        /// </summary>
        public static AppBar2 Current { get { return AppBar2.singletonAppBar; } }

        /// <summary>
        /// Rebuilds the bar's markup and command states for one view. Unknown names throw
        /// InvalidOperationException before any state or markup is touched.
        /// </summary>
        public void SetupCommandsForView(string viewName)
        {
            if (viewName != strLibraryView
                && viewName != strReadingView
                && viewName != strOpdsView
                && viewName != strCatalogregistryView
                && viewName != strCataloginfoView
                && viewName != strBookinfoView
                && viewName != strDownloadView)
            {
                throw new InvalidOperationException("Unknown viewName in AppBar initialization");
            }
            // The bar is hidden first, so it fires its hide events and is moved off screen before
            // its content is replaced.
            this.Hide();
            this.appBarId = viewName;
            this.appBarCommandParameters = appBarDefinitions[this.appBarId];
            // New state objects replace any from a previous view. Their initial flags come from
            // the same definitions that write the markup, so each cached flag matches its element.
            this.appBarCommandStates = new AppBarCommand[this.appBarCommandParameters.Length];

            StringBuilder primaryCommands   = new StringBuilder();
            StringBuilder secondaryCommands = new StringBuilder();

            // For example, "readingView" without the license gives the class "readingView
            // isNotAdFree", which lets CSS style the opener per view and license.
            String class_name = viewName + (AdFreeLicense.IsAdFree ? " isAdFree" : " isNotAdFree");

            // The opener always starts the primary markup, so it is the first element written into
            // the bar.
            primaryCommands.Append(
                "<DIV id=\"AppBarOpener\" class=\"{1}\"><SPAN>\uE10C</SPAN></DIV>"
                .Replace("{1}", class_name));

            // The progress button is written right after the opener and before any defined
            // command.
            if (viewName == strReadingView)
            {
                HtmlBridge.AppendHtml(primaryCommands,
                    "<button id=\"{id}\" class=\"win-command\"></button>",
                    "id", strMainReadingProgress);
            }

            // Each pass creates the state object for index i and appends that command's markup to
            // the primary or secondary builder.
            for (int i = 0; i < this.appBarCommandParameters.Length; i++)
            {
                this.appBarCommandStates[i] = new AppBarCommand(
                    this.appBarCommandParameters[i].Id, this.appBarCommandParameters[i].Hidden, this.appBarCommandParameters[i].Disabled);
                // The rule template has no label, icon or onclick placeholders, so those
                // substitutions have no effect for separators. Buttons get a label element with id
                // "<Id>Label", which OnLanguageChange rewrites later.
                string itemFormat =
                    this.appBarCommandParameters[i].Label == "separator"
                    ?
                    @"<HR class=""bbz-command"" style=""float:{side}; {hidden}"" id=""{id}"" />"
                    :
                    @"<BUTTON class=""bbz-command"" style=""float:{side}; {hidden}"" id=""{id}"" {disabled} onclick=""{onclick}""><DIV class=""bbz-commandicon bbz-commandring"" style=""margin:0px 14px;""><SPAN class=""bbz-commandimage"">{icon}</SPAN></DIV><DIV id=""{id}Label"" class=""bbz-label"" style=""height:2.8em;"">{label}</DIV></BUTTON>";

                // Primary items float left and are appended, so definition order reads left to
                // right.
                if (this.appBarCommandParameters[i].Primary)
                {
                    // The hidden flag becomes " display:none;" inside the style attribute. The
                    // disabled flag becomes a disabled attribute, matching how AppBarCommand
                    // toggles them later.
                    HtmlBridge.AppendHtml(
                        primaryCommands, itemFormat,
                        "side", "left",
                        "id", this.appBarCommandParameters[i].Id,
                        "onclick", this.appBarCommandParameters[i].OnClick,
                        "icon", this.appBarCommandParameters[i].Icon,
                        "label", LocalizationService.GetString(this.appBarCommandParameters[i].Label),
                        "hidden", this.appBarCommandParameters[i].Hidden ? " display:none;" : "",
                        "disabled", this.appBarCommandParameters[i].Disabled ? " disabled=\"disabled\"" : "");
                }
                else
                {
                    // Secondary items float right. With right floats the earliest element in the
                    // markup sits farthest right. If PrependHtml puts each item ahead of those
                    // already built, definitions A, B, C end up as markup C, B, A and display left
                    // to right as A, B, C.
                    HtmlBridge.PrependHtml(
                        secondaryCommands, itemFormat,
                        "side", "right",
                        "id", this.appBarCommandParameters[i].Id,
                        "onclick", this.appBarCommandParameters[i].OnClick,
                        "icon", this.appBarCommandParameters[i].Icon,
                        "label", LocalizationService.GetString(this.appBarCommandParameters[i].Label),
                        "hidden", this.appBarCommandParameters[i].Hidden ? " display:none;" : "",
                        "disabled", this.appBarCommandParameters[i].Disabled ? " disabled=\"disabled\"" : "");
                }
            }
            // Primary markup precedes secondary markup, and together they replace the bar's whole
            // inner HTML.
            HtmlBridge.InsertAdjacentHtml("AppBar", "innerHtml", primaryCommands.ToString() + secondaryCommands.ToString());
            HtmlBridge.ActivateAppBar();
        }

        /// <summary>
        /// Rewrites the text of each "&lt;Id&gt;Label" element with the string for the current
        /// language, leaving ids, icons and states untouched.
        /// </summary>
        public void OnLanguageChange()
        {
            for (int i = 0; i < this.appBarCommandParameters.Length; i++)
            {
                HtmlBridge.InsertAdjacentHtml(
                    this.appBarCommandParameters[i].Id + "Label", "innerHtml",
                    LocalizationService.GetString(this.appBarCommandParameters[i].Label));
            }
        }

        /// <summary>
        /// Changing the flag while the bar is shown updates ClickEater at once. While the bar is
        /// hidden only the flag changes, and Show reads it later.
        /// </summary>
        public bool Sticky
        {
            set
            {
                if (value != this.sticky)
                {
                    this.sticky = value;
                    if (this.shown)
                    {
                        HtmlBridge.SetStyleProperty("ClickEater", "display", this.sticky ? "none" : "block");
                    }
                }
            }
            get { return this.sticky; }
        }

        public bool Hidden
        {
            get { return !this.shown; }
        }

        /// <summary>
        /// Does nothing if the bar is already shown. Otherwise it closes open flyouts and bars
        /// first, then fires BeforeShow, and sets shown before AfterShow, so AfterShow handlers see
        /// Hidden as false.
        /// </summary>
        public void Show()
        {
            if (!this.shown)
            {
                AppBarEvents.HideFlyoutAndAppBar();
                this.eventSource.FireEvent(AppBarEvents.BeforeShow, this, null);
                if (!this.sticky)
                {
                    // ClickEater is shown only for a non-sticky bar.
                    HtmlBridge.SetStyleProperty("ClickEater", "display", "block");
                }
                HtmlBridge.SetStyleProperty("AppBar", "top", "auto");
                HtmlBridge.SetStyleProperty("AppBar", "bottom", "0px");
                HtmlBridge.SetStyleProperty("AppBarOpener", "top", "0px");
                this.shown = true;
                this.eventSource.FireEvent(AppBarEvents.AfterShow, this, null);
            }
        }

        /// <summary>
        /// Does nothing if the bar is already hidden. Otherwise it undisplays ClickEater whatever
        /// the sticky flag, moves the bar to top 100% and the opener back up, then clears shown
        /// before AfterHide.
        /// </summary>
        public void Hide()
        {
            if (this.shown)
            {
                this.eventSource.FireEvent(AppBarEvents.BeforeHide, this, null);
                    HtmlBridge.SetStyleProperty("ClickEater", "display", "none");
                HtmlBridge.SetStyleProperty("AppBar", "top", "100%");
                HtmlBridge.SetStyleProperty("AppBar", "bottom", "auto");
                HtmlBridge.SetStyleProperty("AppBarOpener", "top", "-21px");
                this.shown = false;
                this.eventSource.FireEvent(AppBarEvents.AfterHide, this, null);
            }
        }

        /// <summary>
        /// Makes exactly the listed commands visible, for example ["cmdUndo"] shows undo and hides
        /// every other command of the view. An empty array hides all, ids not defined for the view
        /// are ignored, and a null array throws from Array.IndexOf.
        /// </summary>
        public void ShowOnlyCommands([ReadOnlyArray] String[] commandIds)
        {
            // Hide not listed commands.
            for (int i = 0; i < this.appBarCommandParameters.Length; i++)
            {
                var command = this.appBarCommandStates[i];
                String id = this.appBarCommandParameters[i].Id;
                command.Hidden = Array.IndexOf(commandIds, id) < 0;
            }
        }

        /// <summary>
        /// Besides setting the disabled state, this always unhides each listed command.
        /// EnableCommands(false, "cmdEditBook") therefore leaves edit visible but greyed. Ids
        /// without a state object are skipped.
        /// </summary>
        public void EnableCommands(bool enable, [ReadOnlyArray] params String[] commandIds)
        {
            for (int i = 0; i < commandIds.Length; i++)
            {
                AppBarCommand command = GetCommandById(commandIds[i]);
                if (command != null)
                {
                    command.Hidden = false;
                    command.Disabled = !enable;
                }
            }
        }

        /// <summary>
        /// Sets visibility for the listed commands in either direction; HideCommands(false, ids)
        /// behaves like ShowCommands(ids). Unknown ids are skipped.
        /// </summary>
        public void HideCommands(bool hide, [ReadOnlyArray] params String[] commandIds)
        {
            for (int i = 0; i < commandIds.Length; i++)
            {
                AppBarCommand command = GetCommandById(commandIds[i]);
                if (command != null)
                {
                    command.Hidden = hide;
                }
            }
        }

        /// <summary>
        /// Only visibility changes here; the disabled state of each command is left as it was.
        /// </summary>
        public void ShowCommands([ReadOnlyArray] params String[] commandIds)
        {
            for (int i = 0; i < commandIds.Length; i++)
            {
                AppBarCommand command = GetCommandById(commandIds[i]);
                if (command != null)
                {
                    command.Hidden = false;
                }
            }
        }

        /// <summary>
        /// Linear search over the current view's definitions that returns the state at the same
        /// index. The first match wins, and null means the id is not defined for this view.
        /// </summary>
        public AppBarCommand GetCommandById(String id)
        {
            for (int i = 0; i < this.appBarCommandParameters.Length; i++)
            {
                if (this.appBarCommandParameters[i].Id == id)
                {
                    return this.appBarCommandStates[i];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Cached visibility and disabled state of one rendered command, mirrored onto the element
    /// whose id is commandId.
    /// </summary>
    public sealed class AppBarCommand
    {
        /// <summary>
        /// Callers must pass the same flags used to render the markup, because the setters only
        /// touch the element when the value changes.
        /// </summary>
        internal AppBarCommand(string commandId, bool hidden, bool disabled)
        {
            this.commandId = commandId;
            this.hidden = hidden;
            this.disabled = disabled;
        }

        /// <summary>
        /// Hiding sets display to none and showing sets it to block, and nothing is written when
        /// the value is unchanged.
        /// </summary>
        public bool Hidden
        {
            set
            {
                if (value != this.hidden)
                {
                    this.hidden = value;
                    HtmlBridge.SetStyleProperty(this.commandId, "display", this.hidden ? "none" : "block");
                }
            }
            get { return this.hidden; }
        }

        /// <summary>
        /// The disabled attribute is added when disabling and removed when enabling, only when the
        /// value changes.
        /// </summary>
        public bool Disabled
        {
            set
            {
                if (value != this.disabled)
                {
                    this.disabled = value;
                    if (this.disabled)
                    {
                        HtmlBridge.SetAttribute(this.commandId, "disabled", "disabled");
                    }
                    else
                    {
                        HtmlBridge.RemoveAttribute(this.commandId, "disabled");
                    }
                }
            }
            get { return this.disabled; }
        }

        /// <summary>
        /// commandId is the element id used for all HtmlBridge calls, and the two flags are the
        /// cache that the setters compare against.
        /// </summary>
        string commandId;
        bool hidden;
        bool disabled;
    }
}
