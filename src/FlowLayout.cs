/*
 * Lays out a folder's members as fixed-size book tiles in columns. In Horizontal mode, tiles stack
 * top-to-bottom and columns advance left-to-right; otherwise the layout is transposed. The
 * constructor derives the tile size from the available breadth and the row count.
 * AdvanceFolderLayout places one member per call, writing its HtmlTop/HtmlLeft and updating
 * running column totals, and returns whether a nested folder still has room for another column.
 * SetFolderSize reads those totals once to size the folder or the main canvas.
 */
using System;

using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace Scriptorium
{
    ///////////////////////////////////////////////////////////////////////////
    internal class FlowLayout : AFolderLayout
    {
    ///////////////////////////////////////////////////////////////////////////
    // Instance methods

      internal FlowLayout(
        FolderView2         folderView,
        CardTreeNodeWrap2      folder)
      {
        // A folder laid out at the main level uses the full main canvas breadth and is never
        // limited in column count (see AdvanceFolderLayout's return value).
        this.isOnMainLevel = (folder == folderView.CardTree.CurrentFolder);

        this.folderView = folderView;
        this.folder     = folder.CardGroup;

        float scale;

        if (folderView.Horizontal)
         {
          if (isOnMainLevel)
           {
            this.canvasBreadth = folderView.MainCanvasBreadth;

            if (folder.CardGroup.Rule.Grouping != GroupingKindEnum.Disabled)
              canvasBreadth -= folderView.FolderChromeHeight;
           }
          else
          this.canvasBreadth = folderView.MainCanvasBreadth - folderView.FolderChromeHeight
          - (2 * folderView.BookVerticalMargin);

          // Splits the breadth, less RowCount+1 margins, into RowCount equal shares, then divides
          // by the aspect height to get a scale. For example, breadth 600, RowCount 3 and margin
          // 10 give floor(560/3)=186; with an aspect height of 3 the scale is 62 and bookHeight is
          // 186.
          scale = (int)Math.Floor((double)(canvasBreadth - ((folderView.RowCount + 1) * folderView.BookVerticalMargin))
                                  / folderView.RowCount)
                / folderView.BookAspectHeight;
         }
        else
         {
          this.canvasBreadth = folderView.MainCanvasBreadth - (isOnMainLevel
                             ? 0 : folderView.FolderChromeWidth);

          // The vertical case divides the same per-row share by the aspect width plus one.
          scale = (int)Math.Floor((double)(canvasBreadth - ((folderView.RowCount + 1) * folderView.BookHorizontalMargin))
                                  / folderView.RowCount)
                / (folderView.BookAspectWidth + 1f);
         }

        bookWidth  = (int)Math.Floor(folderView.BookAspectWidth  * scale);
        bookHeight = (int)Math.Floor(folderView.BookAspectHeight * scale);

        // With ColumnCount zero, the column cap falls back to RowCount.
        this.maxColumnCount = (folderView.ColumnCount == 0) ? folderView.RowCount : folderView.ColumnCount;
        this.currentRowCount = 0;
        this.fullColumnCount = 0;
        this.incompleteColumnWidth = 0;
        // Both running extents start at one margin, so the first tile is inset by a margin from
        // the top and left edges.
        this.columnHeight = folderView.Horizontal ? folderView.BookVerticalMargin : folderView.BookHorizontalMargin;
        this.completedColumnWidth = folderView.Horizontal ? folderView.BookHorizontalMargin : folderView.BookVerticalMargin;
        this.fullWidth = 0;
        }

    ///////////////////////////////////////////////////////////////////////////
    internal override bool AdvanceFolderLayout(
      CardTreeNodeWrap2   folderMember)
      {
      // A subfolder contributes zero along the column direction. Below, that zero becomes 10000,
      // so the subfolder never fits in the current column, takes a column of its own and pushes
      // the next member into a new column too.
      var fullItemHeight =
       !folderMember.IsFolder ? bookHeight
             : (folderView.Horizontal ? 0 : folderMember.HtmlHeight + folderView.FolderChromeHeight);

      var fullItemWidth =
       !folderMember.IsFolder ? bookWidth
             : (folderView.Horizontal ? folderMember.HtmlWidth + folderView.FolderChromeWidth : 0);

      // Items get their size written back before the margin is added, so HtmlWidth holds the bare
      // tile width while the layout advances by tile plus margin.
      if (fullItemWidth != 0)
        {
        if (folderMember.IsItem)
          folderMember.HtmlWidth = fullItemWidth;

        fullItemWidth += folderView.BookHorizontalMargin;
        }
      else
        fullItemWidth = 10000; // i.e., it won't fit on one column.

      if (fullItemHeight != 0)
        {
        if (folderMember.IsItem)
          folderMember.HtmlHeight = fullItemHeight;

        fullItemHeight += folderView.BookVerticalMargin;
        }
      else
        fullItemHeight = 10000;

      /* For each scenario below, there are two cases:

            - The item can fit in current column, so it will be added there.

            - Not, in which case the method
                  -- adds the current column to the total width of all columns,
                  -- adds an element to the total number of columns, and
                  -- makes the new column the current column...
                  -- so that the item can be added there.
      */

      if (folderView.Horizontal)
        {
        // When the item fits, it stays in the current column and the pending column width is set
        // to this item's width.
        if ((columnHeight + fullItemHeight) <= canvasBreadth)
          {
          folderMember.HtmlTop  = columnHeight;
          folderMember.HtmlLeft = completedColumnWidth;

          currentRowCount++;

          columnHeight = columnHeight + fullItemHeight;
          incompleteColumnWidth = fullItemWidth;
          }
        else
          {
          // Overflow closes the current column and opens a new one holding just this item. This
          // also happens while the column is still empty, so a first-member subfolder raises
          // fullColumnCount while adding zero width.
          completedColumnWidth += incompleteColumnWidth;
          fullColumnCount ++;

          currentRowCount      = 0;
          columnHeight         = folderView.BookVerticalMargin + fullItemHeight;
          incompleteColumnWidth = fullItemWidth;

          folderMember.HtmlTop  = folderView.BookVerticalMargin;
          folderMember.HtmlLeft = completedColumnWidth;
          } }
      else // vertical column layout
        {
        // Transposed: columnHeight tracks the left offset across a row, and completedColumnWidth
        // tracks the row's top offset.
        if ((columnHeight + fullItemWidth) <= canvasBreadth)
          {
          folderMember.HtmlTop  = completedColumnWidth;
          folderMember.HtmlLeft = columnHeight;

          currentRowCount++;

          columnHeight = columnHeight + fullItemWidth;
          incompleteColumnWidth = fullItemHeight;
          }
        else
          {
          completedColumnWidth += incompleteColumnWidth;
          fullColumnCount ++;

          currentRowCount      = 0;
          columnHeight         = folderView.BookHorizontalMargin + fullItemWidth;
          incompleteColumnWidth = fullItemHeight;

          folderMember.HtmlTop  = completedColumnWidth;
          folderMember.HtmlLeft = folderView.BookHorizontalMargin;
          }
        }

      // fullWidth covers all closed columns plus the one in progress.
      fullWidth = completedColumnWidth + incompleteColumnWidth;

      // Main-level layouts never stop. A nested folder returns false once fullColumnCount reaches
      // maxColumnCount, which is after placing the item that starts column maxColumnCount+1.
      return isOnMainLevel || fullColumnCount < maxColumnCount;
      }

    ///////////////////////////////////////////////////////////////////////////
    internal override void SetFolderSize(
      CardTreeNodeWrap2   folderMember)
      {
      // Only the first call has any effect, so later calls leave the size unchanged even if the
      // totals have moved.
      if (sizeSet)
        return;

      // A null member sizes the main canvas instead of a folder.
      if (folderMember == null)
        HtmlBridge.SetMainCanvasSize(folderView.Horizontal, fullWidth);
      else if (fullColumnCount < maxColumnCount)
        {
        if (folderView.Horizontal)
          {
          folderMember.HtmlWidth  = fullWidth;
          folderMember.HtmlHeight = canvasBreadth;
          }
        else
          {
          folderMember.HtmlHeight = fullWidth;
          folderMember.HtmlWidth  = canvasBreadth;
          }
        }
      else if (folderView.Horizontal)
        {
        // Once the cap is hit, the column in progress is left out. With a cap of 2, only the two
        // closed columns are measured, not the third one started by the last item.
        folderMember.HtmlWidth  = completedColumnWidth;
        folderMember.HtmlHeight = canvasBreadth;
        }
      else
        {
        folderMember.HtmlHeight = completedColumnWidth;
        folderMember.HtmlWidth  = canvasBreadth;
        }

      sizeSet = true;
      }

    ///////////////////////////////////////////////////////////////////////////
    // Private data
    
    private FolderView2                   folderView       ;
    private CardGroup                 folder           ;
    private bool                          isOnMainLevel    ;
    private int                           canvasBreadth    ;
    private int                           bookWidth        ;
    private int                           bookHeight       ;
    /// <summary>
    /// Column cap for nested folders; the main level ignores it.
    /// </summary>
    private int                           maxColumnCount   ;
    private int                           currentRowCount  ;
    private int                           fullColumnCount  ;
    /// <summary>
    /// Width of the column being filled, taken from its latest item.
    /// </summary>
    private int                           incompleteColumnWidth;
    /// <summary>
    /// Extent used so far along the current column, margins included.
    /// </summary>
    private int                           columnHeight     ;
    /// <summary>
    /// Leading margin plus the widths of all closed columns.
    /// </summary>
    private int                           completedColumnWidth;
    private int                           fullWidth        ;
    private bool                          sizeSet          ;
   }
  }
