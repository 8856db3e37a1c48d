using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Core;
using Windows.ApplicationModel.Core;
using System.Net.Http;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI;
using System.Text;
using System.IO.Compression;
using System.Xml.XPath;
using System.IO;
using Windows.Storage;

namespace Scriptorium
{
  ///////////////////////////////////////////////////////////////////////////
  public sealed class FolderPathController : IFolderPathClass
  //////////////////////////////////////////////////////////////////////////
  // This class represents the path above the shelf folder.
  {
    ///////////////////////////////////////////////////////////////////////////
    public FolderPathController()
      { singletonFolderPath = this; }

    ///////////////////////////////////////////////////////////////////////////
    internal FolderPathController(
      FolderView2   folderView)
      {
      // Only one controller is live at a time. The previous one is disposed so that its HTML
      // callbacks become no-ops.
      if (singletonFolderPath != null)
        singletonFolderPath.Dispose();

      singletonFolderPath = this;
      this.folderView = folderView;

      this.folderTree = folderView.CardTree;
      this.currentFolderAtLastUpdate = null;
      this.currentPropertyAtLastUpdate = null;
      }

    ///////////////////////////////////////////////////////////////////////////
    internal void Dispose()
      {
      // Clearing folderView is what marks the object as disposed. Every handler checks IsDisposed
      // first.
      folderView = null;

      // The static slot is cleared only if it still points to this object, so a newer controller
      // is left registered.
      if (singletonFolderPath == this)
        singletonFolderPath = null;
      }

    ///////////////////////////////////////////////////////////////////////////
    bool IsDisposed
    //////////////////////////////////////////////////////////////////////////
    // Return true if and only if the object has been disposed.
    {
      get {
        return folderView == null;
        }
    }

    ///////////////////////////////////////////////////////////////////////////
    string GetFolderName(
      AProperty  property,
      string     propertyValue,
      CombineKind combine)
    ///////////////////////////////////////////////////////////////////////////
    // Return the text string that is displayed in the HTML columns for the
    // folder whose grouping property is 'property' and whose value is
    // 'propertyValue'.
      {
      // The combine argument is not used in the label, which is always "property name: value".
      return LocalizationService.GetString(folderTree.GetPropertyNameKey(property.Code,
             NameForm.GetSuffix(NameFormEnum.Normal)))
        + ": " + propertyValue;
      }

    ///////////////////////////////////////////////////////////////////////////
    internal void UpdateFolderPathView()
    ///////////////////////////////////////////////////////////////////////////
    // Update the view of the folder path, if necessary.
      {
      if (IsDisposed)
        return;

      // If there has been no change to the stuff that affects the path, just exit.
      AProperty currentProperty = folderTree.CurrentFolder.CardGroup.Rule.Property;
      // Changes to the query, folder, property, UI language or layout type all alter the path
      // text, so any one of them forces a rebuild.
      var              ok = folderTree.Query.IsEquivalent(currentQueryAtLastUpdate)
                    && folderTree.CurrentFolder                   == currentFolderAtLastUpdate
                    && currentProperty                 == currentPropertyAtLastUpdate
                    && LocalizationService.GetUserInterfaceLanguage()    == currentLanguageAtLastUpdate
                    && folderView.LayoutType          == currentLayoutTypeAtLastUpdate;
      if (  ok)
        return;

      HtmlBridge.ClearFolderPath(
        this,  folderTree.RootFolder);

      // Remember the last values, so that we can see later if there has been any change.
      currentQueryAtLastUpdate    = folderTree.Query.Clone();
      currentFolderAtLastUpdate   = folderTree.CurrentFolder;
      currentPropertyAtLastUpdate = currentProperty;
      currentLanguageAtLastUpdate = LocalizationService.GetUserInterfaceLanguage();
      currentLayoutTypeAtLastUpdate = folderView.LayoutType;

      int                          currentDepth = folderTree.CurrentGroup.Depth;

      // Line one always shows group-by properties for strictly descendant levels.
      for (int queryDepth  = (folderView.LayoutType == "TreeView")
            ? folderTree.Query.Count - 1  // show group-by at each depth in treeview
            : currentDepth           ; // show only at level of descendants
               queryDepth >= currentDepth       ; queryDepth--)
        {
        QueryRule             queryRule = folderTree.Query.GetRule(queryDepth);
        AProperty      property  = queryRule.Property;
        string                groupByPropertyName = LocalizationService.GetString(folderTree.GetPropertyNameKey(property.Code,
                              NameForm.GetSuffix(NameFormEnum.GroupBy)));

        HtmlBridge.AddFolderPathElement(
          null, property.Code, null,
          "path-current-property-name", groupByPropertyName);
        }

      // Add strictly ancestral property values to the path.
      for (CardTreeNodeWrap2 folder        = folderTree.CurrentFolder              ; folder != null; folder = folder.ParentFolder)
        {
        CardTreeNodeWrap2 parentFolder  = folder.ParentFolder;

       if (parentFolder != null)
          {
          QueryRule      parentRule     = parentFolder.CardGroup.Rule;
          AProperty      parentProperty = parentRule.Property;
          string         folderName     = folder.FormattedGroupingValue;

          HtmlBridge.AddFolderPathElement(folder,
            parentProperty.Code, folderName,
            "path-property-value", folderName);

          string               folderPropertyName = LocalizationService.GetString(folderTree.GetPropertyNameKey(parentProperty.Code,
                                   NameForm.GetSuffix(NameFormEnum.Normal)));
          HtmlBridge.AddFolderPathElement(folder,
            parentProperty.Code, folderName,
            "path-property-name", folderPropertyName);
          }
        }

      HtmlBridge.CompleteFolderPath();
      }

    ///////////////////////////////////////////////////////////////////////////
    public void OnPathClick(
      string   pathElementId,
      string   propertyCode,
      CardTreeNodeWrap2    folder,
      string   className)
    ///////////////////////////////////////////////////////////////////////////
    // This method is called if the user clicks on an element of the folder
    // path whose class name is either
    // "path-property-name" or "path-property-value".
      {
      if (IsDisposed)
        return;

      // A folder that has left the tree makes the click stale. Blanking the stored layout type
      // defeats the no-change check, so the path is redrawn instead of opening a menu.
      if (folder != null && !folderTree.IsInTree(folder))
        {
        currentLayoutTypeAtLastUpdate = "";
        UpdateFolderPathView();
        return;
        }

      // Path element with property name: i.e., the property with values in the
      // folders in the column(s) to the right.
      //
      // Path element with property value: i.e., between name and value; first
      // submenu offers the sibling property values.
      //
      if (className == "path-property-name" || className == "path-property-value")
        {
        HtmlBridge.ClearMenu();

        // Elements of these two classes are always added with a folder that has a parent, so
        // parentFolder is not null here.
        CardTreeNodeWrap2      parentFolder = folder.ParentFolder;
        QueryRule      parentRule   = parentFolder.CardGroup.Rule;
        AProperty      property     = parentRule.Property;
        string         propertyName = LocalizationService.GetString(folderTree.GetPropertyNameKey(property.Code,
                                     NameForm.GetSuffix(NameFormEnum.All)));

        // Add to the menu title (but not the value itself) the parent folder, which is
        // attached to the menu item and will be visited. 
        if (    parentFolder.ParentFolder != null)
          {
          QueryRule             grandparentRule = parentFolder.ParentFolder.CardGroup.Rule;
          // The parent's value is added to the title only when the grandparent groups the same
          // property with a non-Unique combine, for example a parent range within a broader one.
          if (      property                    == grandparentRule.Property
           && grandparentRule.Combine         != CombineKind.Unique)  // don't show titles with useless units
            propertyName += " (" + LocalizationService.GetString(parentFolder.FormattedGroupingValue) + ")";
          }

        // Add this menu item first so it is the default.
        // MenuItem_SelectLevel means go to parent folder.
        HtmlBridge.AddMenuItem1(
          this, MenuItem_SelectLevel,
          propertyName, parentFolder);
        HtmlBridge.AddMenuItemSeparator();

        // Menu items to select a different sibling folder.
        int                  memberCount = parentFolder.CardGroup.Members.Count;
        for (int memberno    = 0; memberno < memberCount; memberno++)
          {
          CardTreeNodeWrap2 memberFolder = parentFolder.GetMember(memberno);

          string         memberValue  = memberFolder.FormattedGroupingValue;
          string         memberPath   = GetFolderName(
                            property, memberValue,
                            parentRule.Combine);

          // The clicked folder's own value is shown checked among its siblings.
          HtmlBridge.AddMenuItem1(
            this, MenuItem_SelectValue,
            memberPath, memberFolder == folder, false,
            memberFolder);
          }

        HtmlBridge.ShowMenu(null, "",
          pathElementId, "center", "bottom");
        AnalyticsTracker.CountFolderPathValueMenu();
        return;
        }

      // They clicked the current property for the shelf folder. This name is always
      // visible, but is typically misplaced because it's property is that of the 
      // descendant level group-by properties on first line of path.
      //
      if (className == "path-current-property-name")
          ShowGroupingSortingMenu(propertyCode,
            pathElementId, "center", true, 
            folderView.LayoutType == "TreeView", false);
      }

    /////////////////////////////////////////////////////////////////////////
    internal void ShowGroupingSortingMenu(  
      string propertyCode,
      string anchorElementId, string alignHorizontal,
      bool showGroupingAndCloud, bool showPropertyIcons, bool showMenuTitle)
    /////////////////////////////////////////////////////////////////////////
    // Show a menu associated with a folder path element or depth property
    // that allows the user to change the property by which the columns are sorted
    // and also to specify whether to group those columns by first letter (if
    // property is not a path property) or by common path element (if property
    // is a path property).
      {
      if (IsDisposed)
        return;

      HtmlBridge.ClearMenu();

      // User has clicked element in folder path; determine its QueryRule and property.
      Query             query        = folderTree.Query;
      int               queryDepth   = 0;
      QueryRule         selectedRule = null;

      // If no rule has this property code, selectedRule stays null and the next dereference
      // throws. The caller must pass a code that is present in the current query.
      for (; queryDepth < query.Count; queryDepth++)
        {
        QueryRule       rule = query.GetRule(queryDepth);
        if (rule.Property.Code == propertyCode)
          {
          selectedRule = rule;
          break;
          } }

      AProperty     selectedProperty = selectedRule.Property;

      if (showMenuTitle)
        HtmlBridge.AddMenuTitle(LocalizationService.GetString("lib_sort_by"));

      // Show a menu of properties; some are not applicable on some devices.
      foreach (var propencore in Schema.Properties)
        {
        AProperty      property       = propencore.Value;
        // The selected property is always listed. Other properties must have an interactive name
        // and be valid at this depth.
        if (  property != selectedProperty
           && (  property.InteractiveNameKey == null
              || !folderTree.Query.IsContextValid(queryDepth, property)))
          continue;

        // Off-line availability is only offered when attached to a library.
        if (  property == IsAvailableOffLineProperty.Definition
           && !folderTree.IsAttachedToLibrary)
         continue;

        string        propertyName = LocalizationService.GetString(folderTree.GetPropertyNameKey(
                                     property.Code, NameForm.GetSuffix(NameFormEnum.GroupBy)));

        if (showPropertyIcons)
          propertyName = "<span class=\"property-icon\">"
                       + TreeView.GetIconForProperty(property)
                       + " </span>"
                       + propertyName;

        HtmlBridge.AddMenuItem2(this, MenuItem_SelectProperty,
          propertyName, property == selectedProperty,
          false, property.Code, queryDepth);
        }  

      if (showGroupingAndCloud)
        {
        CombineKind[] combines    = folderTree.GetCombines(selectedProperty.Code);
        CombineKind   combine     = selectedRule.Combine;

        // Element 0 being None means the property offers no grouping, so the grouping section is
        // omitted.
        if (combines[0] != CombineKind.None) // the property supports grouping
          {
          List<CombineKind> combinesForRule = folderTree.Query.GetAllowedCombines(queryDepth, selectedProperty);
          if      (combinesForRule.Count > 0)
            {
            HtmlBridge.AddMenuItemSeparator();
            // The "disabled" entry comes first. A combine entry is checked only while grouping is
            // enabled and its combine matches the rule.
            HtmlBridge.AddMenuItem4(this, MenuItem_ToggleGroup,
              LocalizationService.GetString("fp_group_disabled"),
              selectedRule.Grouping == GroupingKindEnum.Disabled,
              false, selectedProperty.Code, false,
              0, queryDepth);

            for (int i = 0; i < combinesForRule.Count; i++)
              { 
              CombineKind otherCombine = combinesForRule[i];
              HtmlBridge.AddMenuItem4(this, MenuItem_ToggleGroup,
                LocalizationService.GetString((folderTree.IsPathProperty(selectedProperty.Code) 
                             ? "fp_group_path_" : "fp_group_alpha_") + (int)otherCombine),
                combine == otherCombine && selectedRule.Grouping != GroupingKindEnum.Disabled,
                false, selectedProperty.Code, true, (int)otherCombine, queryDepth);
              } }
          }
        }

      // Any items in the columns are sorted by the item's selected properties.
      String[]        sortable   = folderTree.GetSorts(selectedRule.Property.Code);
      // Sort direction is offered only when there is more than one sort.
      if (sortable != null && sortable.Length > 1)  // one sort is no sort
        {
        HtmlBridge.AddMenuItemSeparator();
        SortOrder    currentSortOrder = selectedRule.Sort;
        HtmlBridge.AddMenuItem2(this, MenuItem_ToggleSort,
          LocalizationService.GetString("fp_ascending"), currentSortOrder == SortOrder.Ascending,
          false, true, queryDepth);
        HtmlBridge.AddMenuItem2(this, MenuItem_ToggleSort,
          LocalizationService.GetString("fp_descending"), currentSortOrder == SortOrder.Descending,
          false, false, queryDepth);
        }

      // The cloud toggle appears only when grouping is shown and a library is attached, matching
      // the offline-property filter above.
      if (showGroupingAndCloud && folderTree.IsAttachedToLibrary)
        {
        HtmlBridge.AddMenuItemSeparator();
        HtmlBridge.AddMenuItem1(this, 
          MenuItem_ToggleShowCloud, 
          LocalizationService.GetString("lib_btn_cloudOnlyShownCheck"),
          folderView.ShowCloud, false, null);
        }

      HtmlBridge.ShowMenu(
        null, "", anchorElementId,
        alignHorizontal, "bottom");
      AnalyticsTracker.CountFolderPathPropertyMenu();
      }

    /////////////////////////////////////////////////////////////////////////
    public void OnSelectLevel(CardTreeNodeWrap2 folder)
    /////////////////////////////////////////////////////////////////////////
    // Called from menu indicating that user chose to go to the level of 'folder'
    // (the parent folder of the folder at which the menu item was added to
    // folderPath).
      {
      if (IsDisposed)
        return;

      AnalyticsTracker.CountFolderPathValueMenuGoHere();
      folderView.ClearSelection();
      folderTree.GotoFolder(folder);
      }

    /////////////////////////////////////////////////////////////////////////
    public void OnSelectValue(CardTreeNodeWrap2 folder)
    /////////////////////////////////////////////////////////////////////////
    // Called from menu indicating that user chose to go to 'folder' (a sibling
    // folder of the folder at which the menu item was added to folderPath).
      {
      if (IsDisposed)
        return;

      AnalyticsTracker.CountFolderPathValueMenuGoThere();
      folderView.ClearSelection();
      folderTree.GotoFolder(folder);
      }

    /////////////////////////////////////////////////////////////////////////
    public void OnSelectProperty(
      string propertyCode, int queryDepth)
    /////////////////////////////////////////////////////////////////////////
    // Called from menu indicating that user chose to change the property in
    // QueryRule 'queryDepth' to 'propertyCode'.
      {
      if (IsDisposed)
        return;

      // Unknown property codes are ignored silently.
      if (Schema.Properties.TryGetValue(
          propertyCode, out AProperty property))
        {
        AnalyticsTracker.CountSelectProperty(property.Code);

        // Needed so that Library can detect cloud-only, and thus for-output
        // always must be on library query. Turning cloud on for this case
        // sets group/sort in-place and thereby avoids bugs from doing it
        // after extendQuery goes to different path 
        // when showCloud toggles later. That is also why don't try to set 
        // group/sort after changing property via SetCurrentProperty.
        if (property == IsAvailableOffLineProperty.Definition)
          folderView.ShowCloud = true;

        folderView.ClearSelection();
        folderTree.SetCurrentProperty(
          queryDepth, property);
        }
      }

    /////////////////////////////////////////////////////////////////////////
    public void OnToggleGroup(
      string propertyCode, bool group, int combine, int queryDepth)
    /////////////////////////////////////////////////////////////////////////
    // Called from menu indicating that user chose to change the grouping of
    // QueryRule 'queryDepth'.
      {
      if (IsDisposed)
        return;

      // The indexer throws for an unknown code, unlike TryGetValue in OnSelectProperty.
      AnalyticsTracker.CountSetGrouping(
        Schema.Properties[propertyCode].Code);

      folderView.ClearSelection();
      folderTree.SetCurrentGrouping(
        queryDepth, group  ? "groupAll"
                           : "noGrouping",
        combine);
      }

    /////////////////////////////////////////////////////////////////////////
    public void OnToggleSort(bool ascending, int queryDepth)
    /////////////////////////////////////////////////////////////////////////
    // Called from menu indicating that user chose to change ascending/descending on
    // QueryRule 'queryDepth'.
      {
      if (IsDisposed)
        return;

      AnalyticsTracker.CountSetSort(ascending ? "a" : "d");

      folderView.ClearSelection();
      folderTree.SetCurrentSort(queryDepth, 
        ascending ? SortOrder.Ascending : SortOrder.Descending);  
      }

    /////////////////////////////////////////////////////////////////////////
    public void OnToggleShowCloud()
    {
      if (IsDisposed)
        return;

      folderView.ShowCloud = !folderView.ShowCloud;            
    }

    ///////////////////////////////////////////////////////////////////////////
    ///////////////////////////////////////////////////////////////////////////
    // Instance data

    FolderView2    folderView;
    CardTree2      folderTree;

    Query          currentQueryAtLastUpdate   ;
    CardTreeNodeWrap2 currentFolderAtLastUpdate  ;
    AProperty      currentPropertyAtLastUpdate;
    string         currentLanguageAtLastUpdate;
    string         currentLayoutTypeAtLastUpdate;

    /////////////////////////////////////////////////////////////////////////
    /////////////////////////////////////////////////////////////////////////
    // Constants

    const string MenuItem_SelectLevel    = "onSelectLevel";
    const string MenuItem_SelectValue    = "onSelectValue";
    const string MenuItem_SelectProperty = "onSelectProperty";
    const string MenuItem_ToggleGroup    = "onToggleGroup";
    const string MenuItem_ToggleSort     = "onToggleSort";
    const string MenuItem_ToggleShowCloud = "onToggleShowCloud";

    static private FolderPathController singletonFolderPath;
  }
}
