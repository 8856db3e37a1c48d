/*
 * Edits a working copy of one catalog entry held in fields: blank for a new entry, or copied from
 * the registry entry at the given index. Page change handlers update the copy and two flags. Any
 * change sets saveIsNeeded; any href edit clears hrefIsVerified, which only a successful check
 * sets again. The save command is enabled only when both flags are true. The check validates the
 * URL, prefers a matching built-in entry, requests the feed, fills the fields from the result and
 * offers to save through dialog callbacks. Saving writes a new entry into the registry list and
 * navigates away once the save completes.
 */
namespace Scriptorium;

using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

/// <summary>
/// Controller of the view that adds a new OPDS source to the catalog registry
/// or edits an existing one
/// </summary>
public sealed class OpdsSourceViewController : IOpdsSourceViewClass
{
    /// <summary>
    /// These keys match the JSON that the registry view builds when it navigates here.
    /// </summary>
    internal const string jsonCreateNewSource = @"createNewSource";
    internal const string jsonCurrentIndex = @"currentIndex";

    const string idPageTitle = "pagetitle";
    const string idSourceUrl = "sourceurl";
    const string idSourceTitle = "sourcetitle";
    const string idSourceDescription = "sourcedescription";
    const string idSourceLogo = "sourcelogo";

    /// <summary>
    /// For a new source this is the insertion position; otherwise it is the index of the entry to
    /// replace.
    /// </summary>
    private int selectedItemIndex;
    private bool createNewSource;

    private string logoHref;
    private string title;
    private string description;
    private string opdsHref;

    private bool saveIsNeeded;
    /// <summary>
    /// Starts true, so an unchanged existing href counts as verified; a new source still cannot be
    /// saved until some field changes.
    /// </summary>
    private bool hrefIsVerified;

    public OpdsSourceViewController([In] int currentIndex, [In] bool createNewSource)
    {
        AnalyticsTracker.CountOpdsSourceView();

        AppBar2.Current.SetupCommandsForView(AppBar2.strCataloginfoView);
        AppBar2.Current.Sticky = true;
        AppBar2.Current.Show();

        this.selectedItemIndex = currentIndex;
        this.createNewSource = createNewSource;

        if (createNewSource)
        {
            logoHref = OpdsRegistry.GenericOpdsLogoImage;
            title = "";
            description = "";
            opdsHref = "";
        }
        else
        {
            // The index must be valid; the registry view only navigates here for editing with a
            // selection of 0 or more.
            OpdsSource source = OpdsRegistry.CurrentRegistry.OpdsSources[currentIndex];
            logoHref = source.Logo;
            title = source.Title;
            description = source.Description;
            opdsHref = source.Href;
        }

        hrefIsVerified = true;
        saveIsNeeded = false;
        UpdateControls();
    }

    private void UpdateControls()
    {
        HtmlBridge.InsertAdjacentHtml(idPageTitle, "innerHtml",
            createNewSource ? LocalizationService.GetString("cataloginfoview_addcatalog")
                            : LocalizationService.GetString("cataloginfoview_editcatalog"));
        HtmlBridge.SetValue(idSourceUrl, opdsHref);
        HtmlBridge.SetValue(idSourceTitle, title);
        HtmlBridge.SetValue(idSourceDescription, description);
        HtmlBridge.SetAttribute(idSourceLogo, "src", logoHref);

        UpdateAppBar();
    }

    private void UpdateAppBar()
    {
        AppBar2.Current.GetCommandById("cmdSaveOpdsSource").Disabled = !saveIsNeeded || !hrefIsVerified;
    }

    public void OnTitleChange(string title)
    {
        // The app bar is refreshed only when saveIsNeeded first turns true, not on every
        // keystroke.
        if (this.title != title)
        {
            if (!saveIsNeeded)
            {
                saveIsNeeded = true;
                UpdateAppBar();
            }
            this.title = title;
        }
    }

    public void OnDescriptionChange(string description)
    {
        if (this.description != description)
        {
            if (!saveIsNeeded)
            {
                saveIsNeeded = true;
                UpdateAppBar();
            }
            this.description = description;
        }
    }

    /// <summary>
    /// Any call clears verification, even with an unchanged value, and the app bar is refreshed
    /// only if either flag actually changed.
    /// </summary>
    public void OnHrefChange(string opdsHref)
    {
        bool appBarNeedsUpdate = false;

        if (this.opdsHref != opdsHref)
        {
            if (!saveIsNeeded)
            {
                saveIsNeeded = true;
                appBarNeedsUpdate = true;
            }
            this.opdsHref = opdsHref;
        }

        if (hrefIsVerified)
            appBarNeedsUpdate = true;
        hrefIsVerified = false;

        if (appBarNeedsUpdate)
            UpdateAppBar();
    }

    public void OnCheckOpdsUrlClick()
    {
        // A null result means the text is not a usable href; verification is cleared so save stays
        // disabled.
        string opdsUrl = OpdsRegistry.ValidateOpdsHref(opdsHref);
        if (opdsUrl == null)
        {
            hrefIsVerified = false;
            UpdateAppBar();
            HtmlBridge.ShowOkMessage("cataloginfoview_invalidopdshref");
            return;
        }

        // A built-in entry with this URL replaces the request URL with its href; the logo falls
        // back to the generic image unless that entry supplies one.
        OpdsSource predefinedOpdsSource = OpdsRegistry.GetOpdsSourceFromBuiltinRegistry(opdsUrl);
        logoHref = OpdsRegistry.GenericOpdsLogoImage;
        if (predefinedOpdsSource != null)
            opdsUrl = predefinedOpdsSource.Href;

        // The href as typed is captured so the continuation can detect edits made while the
        // request was pending.
        string checkedHref = opdsHref;
        // The continuation runs on the current synchronization context, so fields and page
        // elements are updated on the UI thread.
        OpdsFeed2.RequestOpdsUrlAsync(opdsUrl).ContinueWith((Task<OpdsFeed2> opdsFeedTask) =>
        {
            // An href edited while the request was pending needs its own check.
            if (opdsHref != checkedHref)
                return;
            OpdsFeed2 opdsFeed = opdsFeedTask.Result;
            if (opdsFeed == null)
            {
                hrefIsVerified = false;
                UpdateAppBar();
                HtmlBridge.ShowOkMessage("cataloginfoview_invalidopdshref");
                return;
            }

            // The stored href becomes the URL that was actually requested, which may be the
            // built-in entry's href rather than the typed text.
            opdsHref = opdsUrl;
            if (predefinedOpdsSource != null)
            {
                logoHref = predefinedOpdsSource.Logo;
                title = predefinedOpdsSource.Title;
                description = predefinedOpdsSource.Description;
            }
            else
            {
                // A feed without a title uses its URL, which is also used as the description.
                title = !String.IsNullOrEmpty(opdsFeed.Title) ? opdsFeed.Title : opdsFeed.Url;
                description = opdsFeed.Url;
            }

            hrefIsVerified = true;
            UpdateControls();

            // The buttons call back into CheckOpdsUrl_SaveSource or CheckOpdsUrl_ContinueEditing
            // on this view.
            HtmlBridge.ShowDialog("cataloginfoview_validopdshref", "", false,
                       "cataloginfoview_saveandreturn_btn", "opdsSourceView", "checkOpdsUrl_SaveSource", "",
                       "cataloginfoview_continueediting_btn", "opdsSourceView", "checkOpdsUrl_ContinueEditing", "");
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    public void CheckOpdsUrl_SaveSource()
    {
        AnalyticsTracker.CountOpdsAdded();

        // Saving from the dialog goes on to the feed view instead of returning to the registry.
        SaveOpdsSource(true);
    }

    public void CheckOpdsUrl_ContinueEditing()
    {
        AnalyticsTracker.CountOpdsAdded();
    }

    public void OnSearchOpdsClick()
    {
        TaskExtensions.Forget(Windows.System.Launcher.LaunchUriAsync(new Uri("http://wiki.mobileread.com/wiki/OPDS")));
    }

    public bool SaveOpdsSource(bool goToOpdsView)
    {
        // All three fields must be non-empty; on failure nothing is written and the caller gets
        // false.
        if (opdsHref == "" || title == "" || description == "")
        {
            HtmlBridge.ShowOkMessage("cataloginfoview_incompletedefinition");
            return false;
        }

        // Saved entries are always marked recommended and given promotion version 1, replacing
        // whatever values the old entry had.
        OpdsSource opdsSource = new OpdsSource(title, opdsHref, logoHref, description, false, 1);

        // Insertion pushes the entry at that index down one; an edit replaces the entry in place.
        if (createNewSource)
            OpdsRegistry.CurrentRegistry.OpdsSources.Insert(selectedItemIndex, opdsSource);
        else
            OpdsRegistry.CurrentRegistry.OpdsSources[selectedItemIndex] = opdsSource;

        // Navigation waits for the save task to finish; no scheduler is given for this
        // continuation.
        OpdsRegistry.SaveCurrentRegistryAsync().ContinueWith((Task saveTask) =>
        {
            if (goToOpdsView)
                HtmlBridge.Navigate(OpdsFeed2.OpdsViewPage, null, true);
            else
                HtmlBridge.Navigate(OpdsFeed2.OpdsRegistryViewPage, null, true);
        });

        return true;
    }

    /// <summary>
    /// Nothing is written to the registry; the working copy is simply dropped.
    /// </summary>
    public void DiscardOpdsSourceChange()
    {
        HtmlBridge.Navigate(OpdsFeed2.OpdsRegistryViewPage, null, true);
    }
}
