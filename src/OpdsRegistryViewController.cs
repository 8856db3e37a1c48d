/*
 * Renders the registered catalog sources as entries in the page's list element and keeps one
 * static selection index that every command reads. InitializeView sets up the app bar, drops a
 * stale selection and rebuilds the list. Clicks toggle the selection by changing CSS classes
 * without rebuilding. Add and edit pass an index to the source view through a small JSON
 * navigation argument. Delete goes through a confirmation dialog whose callback carries the index
 * as a string. Reordering changes the registry's list, starts a save that is not awaited and
 * rebuilds the view.
 */
namespace Scriptorium;

using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;

/// <summary>
/// Controller of the catalog registry view: lists the registered OPDS sources
/// and lets the user select, add, edit, delete and reorder them
/// </summary>
public sealed class OpdsRegistryViewController : IOpdsRegistryViewClass
{
    /// <summary>
    /// Static, so the selection survives leaving and re-entering the view; -1 means nothing is
    /// selected, otherwise it is a position in OpdsSources.
    /// </summary>
    private static int selectedCatalog = -1;

    const string idCataloglistsection = "cataloglistsection";
    const string idOpdsCatalogList = "cataloglist";
    const string cssSelected = "selected";
    const string idCatalogPrefix = "catalog";

    public static void InitializeView()
    {
        AnalyticsTracker.CountOpdsRegistryView();

        AppBar2.Current.SetupCommandsForView(AppBar2.strCatalogregistryView);
        AppBar2.Current.Show();
        AppBar2.Current.Sticky = true;

        // The registry may have shrunk since the last visit; with selection 5 and three sources,
        // the index resets to -1 instead of pointing past the end.
        if (selectedCatalog >= OpdsRegistry.CurrentRegistry.OpdsSources.Count)
            selectedCatalog = -1;

        UpdateView();

        // Make the catalogs the active part of the DOM:
        HtmlBridge.Focus(idOpdsCatalogList);
    }

    /// <summary>
    /// Gives each source a div with id "catalog" plus its list position, so element ids always
    /// equal indexes; every change to the list order must rebuild through here to keep them in
    /// step.
    /// </summary>
    static void UpdateView()
    {
        OpdsRegistry reg = OpdsRegistry.CurrentRegistry;

        StringBuilder catalogs = new StringBuilder();
        for (int i = 0; i < reg.OpdsSources.Count; i++)
        {
            OpdsSource source = reg.OpdsSources[i];

            // The {selected} placeholder is filled under the key cssSelected, with the class name
            // for the selected index and an empty string otherwise; only the title is
            // HTML-encoded.
            HtmlBridge.AppendHtml(catalogs, @"<div id=""{id}"" class=""cataloginfo {selected}"">" +
                @"    <img class=""logo"" src=""{logo}"" />" +
                @"    <div class=""href win-type-ellipsis"">{href}</div>" +
                @"    <div class=""title win-type-ellipsis"">{title}</div></div>",
                   "id", idCatalogPrefix + i.ToString(),
                   "logo", source.Logo,
                   "href", source.Href,
                   "title", System.Net.WebUtility.HtmlEncode(source.Title),
                   "description", source.Description,
                   cssSelected, selectedCatalog == i ? cssSelected : "");
        }

        // Replaces the whole list content, so highlights added earlier by ClickOnSource are
        // rebuilt from selectedCatalog.
        HtmlBridge.InsertAdjacentHtml(idOpdsCatalogList, "innerHtml", catalogs.ToString());

        // Runs after insertion because the selected element must exist before it can be scrolled
        // to.
        ScrollSelectionIntoView();
        UpdateAppBarButtons();

    }


    /// <summary>
    /// Ids without the "catalog" prefix are ignored; "catalog3" parses to 3, and clicking the
    /// already selected entry clears the selection instead of reselecting it.
    /// </summary>
    public static void ClickOnSource([In] string sourceItemId)
    {
        HtmlBridge.InStr(ref sourceItemId);

        if (sourceItemId.StartsWith(idCatalogPrefix))
        {
            int item = int.Parse(sourceItemId.Substring(idCatalogPrefix.Length));
            // The old highlight is removed first so that at most one entry carries the selected
            // class.
            if (selectedCatalog >= 0)
                HtmlBridge.RemoveClass(idCatalogPrefix + selectedCatalog, cssSelected);

            if (selectedCatalog != item)
            {
                selectedCatalog = item;
                HtmlBridge.AddClass(idCatalogPrefix + selectedCatalog, cssSelected);
            }
            else
                selectedCatalog = -1;

            // Only a new selection shows the app bar; deselecting leaves its visibility as it was.
            if (selectedCatalog >= 0)
                AppBar2.Current.Show();

            UpdateAppBarButtons();
        }
    }

    static void ScrollSelectionIntoView()
    {
        if (selectedCatalog >= 0)
        {
            HtmlBridge.ScrollIntoView(idCatalogPrefix + selectedCatalog, "auto");
        }
    }

    public static void InsertNewOpdsSource()
    {
        // With no selection the new source goes to position 0; otherwise it is inserted at the
        // selected position, pushing the selected entry down one.
        int currentIndex = selectedCatalog >= 0 ? selectedCatalog : 0;

        HtmlBridge.Navigate(OpdsFeed2.OpdsSourceViewPage, @"{""createNewSource"": true, ""currentIndex"": " + currentIndex + "}", true);
    }

    public static void EditOpdsSource()
    {
        if (selectedCatalog >= 0)
            HtmlBridge.Navigate(OpdsFeed2.OpdsSourceViewPage, @"{""createNewSource"": false, ""currentIndex"": " + selectedCatalog + "}", true);
    }

    public static void DeleteOpdsSource()
    {
        if (selectedCatalog >= 0)
        {
            // The index travels as the dialog's callback argument and comes back to
            // DeleteOpdsSource_OK as a string.
            HtmlBridge.ShowDialog("catalogregistryview_catalogDeletionWarning", OpdsRegistry.CurrentRegistry.OpdsSources[selectedCatalog].Title,
                       true,
                       "lib_btn_confirmDeletion", "OpdsRegistryView", "deleteOpdsSource_OK", selectedCatalog.ToString());
        }
    }

    /// <summary>
    /// Uses the index returned by the dialog rather than the current selection; text that fails to
    /// parse does nothing.
    /// </summary>
    static public void DeleteOpdsSource_OK([In] string indexString)
    {
        HtmlBridge.InStr(ref indexString);
        int index;
        if (Int32.TryParse(indexString, out index))
        {
            AnalyticsTracker.CountOpdsSourceDeleted();

            OpdsRegistry.CurrentRegistry.OpdsSources.RemoveAt(index);
            TaskExtensions.Forget(OpdsRegistry.SaveCurrentRegistryAsync());

            // Later entries shift down after removal, so the selection is cleared rather than left
            // on a different source.
            selectedCatalog = -1;
            UpdateView();
        }
    }

    public static void MoveOpdsSourceUp()
    {
        OpdsRegistry reg = OpdsRegistry.CurrentRegistry;

        // Index 0 has no predecessor and -1 is no selection, so both skip; the swap keeps the same
        // source selected.
        if (selectedCatalog > 0)
        {
            AnalyticsTracker.CountOpdsSourceMoved();

            OpdsSource opds = reg.OpdsSources[selectedCatalog - 1];
            reg.OpdsSources[selectedCatalog - 1] = reg.OpdsSources[selectedCatalog];
            reg.OpdsSources[selectedCatalog] = opds;

            selectedCatalog--;
            TaskExtensions.Forget(OpdsRegistry.SaveCurrentRegistryAsync());
            UpdateView();
        }
    }

    public static void MoveOpdsSourceDown()
    {
        OpdsRegistry reg = OpdsRegistry.CurrentRegistry;

        // Requires a successor; with four sources only indexes 0 to 2 can move down.
        if (0 <= selectedCatalog && selectedCatalog < reg.OpdsSources.Count - 1)
        {
            AnalyticsTracker.CountOpdsSourceMoved();

            OpdsSource opds = reg.OpdsSources[selectedCatalog + 1];
            reg.OpdsSources[selectedCatalog + 1] = reg.OpdsSources[selectedCatalog];
            reg.OpdsSources[selectedCatalog] = opds;

            selectedCatalog++;
            TaskExtensions.Forget(OpdsRegistry.SaveCurrentRegistryAsync());
            UpdateView();
        }
    }

    public static void BringOpdsSourceToBegin()
    {
        OpdsRegistry reg = OpdsRegistry.CurrentRegistry;

        if (selectedCatalog > 0)
        {
            AnalyticsTracker.CountOpdsSourceMoved();

            OpdsSource opds = reg.OpdsSources[selectedCatalog];
            // Removing then inserting at 0 shifts the earlier entries down; selecting index 3 in
            // A,B,C,D gives D,A,B,C.
            reg.OpdsSources.RemoveAt(selectedCatalog);
            reg.OpdsSources.Insert(0, opds);

            selectedCatalog = 0;
            TaskExtensions.Forget(OpdsRegistry.SaveCurrentRegistryAsync());
            UpdateView();
        }
    }

    public static void BringOpdsSourceToEnd()
    {
        OpdsRegistry reg = OpdsRegistry.CurrentRegistry;

        if (0 <= selectedCatalog && selectedCatalog < reg.OpdsSources.Count - 1)
        {
            AnalyticsTracker.CountOpdsSourceMoved();

            OpdsSource opds = reg.OpdsSources[selectedCatalog];
            reg.OpdsSources.RemoveAt(selectedCatalog);
            // After RemoveAt the count is one less, so inserting at Count appends, and the
            // selection becomes the new last index.
            reg.OpdsSources.Insert(reg.OpdsSources.Count, opds);

            selectedCatalog = reg.OpdsSources.Count - 1;
            TaskExtensions.Forget(OpdsRegistry.SaveCurrentRegistryAsync());
            UpdateView();
        }
    }

    /// <summary>
    /// Mirrors the guards of the move methods, so each disabled command matches a case where that
    /// method would do nothing.
    /// </summary>
    private static void UpdateAppBarButtons()
    {
        if (selectedCatalog < 0)
        {
            AppBar2.Current.EnableCommands(false, "cmdEditOpdsSource", "cmdDeleteOpdsSource", "cmdMoveUp", "cmdMoveDown", "cmdBringToBegin", "cmdBringToEnd");
        }
        else
        {
            AppBar2.Current.EnableCommands(true, "cmdEditOpdsSource", "cmdDeleteOpdsSource");
            AppBar2.Current.EnableCommands(selectedCatalog > 0, "cmdMoveUp", "cmdBringToBegin");
            AppBar2.Current.EnableCommands(selectedCatalog < OpdsRegistry.CurrentRegistry.OpdsSources.Count - 1, "cmdMoveDown", "cmdBringToEnd");
        }
    }
}
