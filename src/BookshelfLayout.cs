/*
 * Lays out a folder's members as books standing in the slots of a bookshelf image, scaled so the
 * shelf fills the available canvas height. The constructor picks a bookshelf definition by row
 * count and column count and computes the scale. AdvanceFolderLayout is called once per member in
 * order and keeps a cursor (shelf copy, slot, offset) in fields between calls, while
 * _setItemPosition does the fitting. When a member does not fit, the layout switches to the next
 * wider definition in the same row and re-places every member seen so far; SetFolderSize applies
 * the images once.
 */
using System;
using System.Collections.Generic;

namespace Scriptorium
{
    internal class BookshelfPosition
    {
        internal int BookshelfCount;
        internal int SlotIndex;
        internal int PositionInSlot;

        internal BookshelfPosition(int bookshelfCount, int slotIndex, int positionInSlot) {
            BookshelfCount = bookshelfCount;
            SlotIndex = slotIndex;
            PositionInSlot = positionInSlot;
        }
    }

    internal class BookshelfLayout : AFolderLayout
    {
        /// <summary>
        /// Image URLs are this prefix plus file names from the definition; the ms-appdata local
        /// scheme resolves to the same Bookshelves folder that BookshelfMatrix reads layouts from.
        /// </summary>
        private static string imageLocation = "ms-appdata:///local/Bookshelves/";
    
        private FolderView2 folderView;
        private CardGroup folder;
        private bool isOnMainLevel;
        private int canvasHeight;
        private bool isMultiBookshelf;
        private int bookshelfCount;
        private int bookshelfColumnCount;
        private Bookshelf bookshelf;
        private float canvasRatio;
        private int canvasWidth;
        private int totalCanvasWidth;
        private int slotIndex;
        private int positionInSlot;
        private bool sizeSet;
        /// <summary>
        /// Every member passed to AdvanceFolderLayout, in call order, so all can be re-placed after
        /// a switch to a wider bookshelf.
        /// </summary>
        private List<CardTreeNodeWrap2> positionedMembers;

        internal BookshelfLayout(FolderView2 folderView, CardTreeNodeWrap2 folder)
        {
            this.folderView = folderView;
            this.folder = folder.CardGroup;
            this.isOnMainLevel = (folder == folderView.CardTree.CurrentFolder);
            int columnCount;
            if (this.isOnMainLevel)
            {
                this.isMultiBookshelf = true;
                // The main level starts with up to three bookshelf columns from the row for the
                // current row count; nested folders start at one column and lose the folder chrome
                // height.
                columnCount = Math.Min(3, folderView.BookshelfDefinition.Bookshelves[folderView.RowCount - 1].Length);
                this.canvasHeight = folderView.MainCanvasBreadth;
            }
            else
            {
                this.isMultiBookshelf = false;
                columnCount = 1;
                this.canvasHeight = folderView.MainCanvasBreadth - folderView.FolderChromeHeight;
            }
            bookshelf = folderView.BookshelfDefinition.Bookshelves[folderView.RowCount - 1][columnCount - 1];
            // Maps definition units to pixels; e.g. canvasHeight 600 over a definition height of
            // 1200 gives 0.5, so a definition width of 1600 becomes 800.
            float ratio = ((float)this.canvasHeight) / bookshelf.CanvasHeight;
            int width = (int)(bookshelf.CanvasWidth * ratio);
            this.bookshelfCount = 0;
            this.bookshelfColumnCount = columnCount;
            this.canvasRatio = ratio;
            this.canvasWidth = width;
            this.totalCanvasWidth = width;
            this.slotIndex = 0;
            this.positionInSlot = 0;
            this.positionedMembers = new List<CardTreeNodeWrap2>();
        }

        /// <summary>
        /// Moves currentPosition through the slots until the member fits, writes its HTML box and
        /// moves the cursor past it plus twice the horizontal margin. Returns false when the slots
        /// run out on a single shelf, or on a multi-shelf layout after one wrap within this call,
        /// in which case totalCanvasWidth keeps the added copy.
        /// </summary>
        private bool _setItemPosition(CardTreeNodeWrap2 folderMember, BookshelfPosition currentPosition)
        {
            int fullWidth = 0;
            int fullHeight = 0;
            int fullLeft = 0;
            int fullTop = 0;
            bool found = false;
            bool wrapped = false;
            while (!found)
            {
                // Past the last slot, a multi-shelf layout repeats the same bookshelf image to the
                // right, widening the total canvas by one copy.
                if (currentPosition.SlotIndex >= bookshelf.Slots.Length)
                {
                    if (!isMultiBookshelf || wrapped)
                        return false;
                    wrapped = true;
                    totalCanvasWidth += canvasWidth;
                    currentPosition.SlotIndex = 0;
                    currentPosition.BookshelfCount++;
                }
                SRectangle slot = bookshelf.Slots[currentPosition.SlotIndex];
                // Slot coordinates are scaled from definition units, but PositionInSlot is already
                // in pixels, so it is added after scaling.
                fullLeft = (int)(((currentPosition.BookshelfCount * bookshelf.CanvasWidth + slot.Left) * canvasRatio) + currentPosition.PositionInSlot);
                fullTop = (int)(slot.Top * canvasRatio);
                int slotWidthAdjusted = (int)(slot.Width * canvasRatio);
                fullHeight = (int)(slot.Height * canvasRatio);
                // The book height fills the slot and the width keeps the book aspect; e.g. a
                // scaled slot height of 200 with an aspect of 3 by 4 gives 50, so the width is
                // 150.
                float actualToDesiredHeightRatio = ((float)fullHeight) / folderView.BookAspectHeight;
                fullWidth = (int)folderView.BookAspectWidth;
                fullWidth = (int)(fullWidth * actualToDesiredHeightRatio);
                // A book wider than every slot never fits. In a multi-shelf layout this loop then
                // gives up after one fresh copy has been tried.
                if (currentPosition.PositionInSlot + fullWidth <= slotWidthAdjusted)
                    found = true;
                else
                {
                    currentPosition.SlotIndex++;
                    currentPosition.PositionInSlot = 0;
                }
            }
            currentPosition.PositionInSlot += fullWidth + 2 * folderView.BookHorizontalMargin;
            folderMember.HtmlWidth = fullWidth;
            folderMember.HtmlHeight = fullHeight;
            folderMember.HtmlTop = fullTop;
            folderMember.HtmlLeft = fullLeft;
            return true;
        }

        /// <summary>
        /// Places one member from the saved cursor. On failure, while the row has more definitions,
        /// it takes the next column's bookshelf, rescales, resets the total width and re-places all
        /// members from the start. It stops once a full pass succeeds or the row runs out.
        /// </summary>
        internal override bool AdvanceFolderLayout(CardTreeNodeWrap2 folderMember)
        {
            // Added first so that a rebuild pass also places this member; it stays in the list
            // even if placement fails.
            this.positionedMembers.Add(folderMember);
            BookshelfPosition currentPosition = new BookshelfPosition(this.bookshelfCount, this.slotIndex, this.positionInSlot);
            bool success = this._setItemPosition(folderMember, currentPosition);
            while (!success && bookshelfColumnCount < folderView.BookshelfDefinition.Bookshelves[folderView.RowCount - 1].Length)
            {
                bookshelfColumnCount++;
                this.bookshelf = folderView.BookshelfDefinition.Bookshelves[folderView.RowCount - 1][bookshelfColumnCount - 1];
                this.canvasRatio = ((float)this.canvasHeight) / bookshelf.CanvasHeight;
                this.canvasWidth = (int)(bookshelf.CanvasWidth * this.canvasRatio);
                this.totalCanvasWidth = this.canvasWidth;
                currentPosition = new BookshelfPosition(0, 0, 0);
                for (int i = 0; i < this.positionedMembers.Count; i++)
                {
                    CardTreeNodeWrap2 member = this.positionedMembers[i];
                    success = this._setItemPosition(member, currentPosition);
                    if (!success)
                        break;
                    // This is reached only after a success, so the flag passed is false and
                    // IsLayoutValid becomes true.
                    HtmlBridge.EnsureTreeItemElement(member, !success);
                    member.CardTreeNode.IsLayoutValid = success;
                }
            }
            // The cursor is saved whether or not placement succeeded.
            this.bookshelfCount = currentPosition.BookshelfCount;
            this.slotIndex = currentPosition.SlotIndex;
            this.positionInSlot = currentPosition.PositionInSlot;                    
            return success;
        }

        /// <summary>
        /// Runs only on the first call, so the sizes reflect the bookshelf and widths current at
        /// that time. A null member gets no header image and zero header values.
        /// </summary>
        internal override void SetFolderSize(CardTreeNodeWrap2 folderMember)
        {
            if (!this.sizeSet)
            {
                if (folderMember == null)
                {
                    HtmlBridge.SetBookshelfProperties(folderMember, "url('" + BookshelfLayout.imageLocation + bookshelf.CanvasImage + "')",
                      this.canvasWidth, (int)(bookshelf.CanvasHeight * this.canvasRatio), this.totalCanvasWidth, "", 0, 0, 0, 0);
                }
                else
                {
                    const int HEADERAPPLICATIONHEIGHT = 74;
                    // The header top is scaled to a fixed height of 74, while left and width use
                    // the canvas scale; e.g. a definition header height of 148 gives 0.5, so a top
                    // of 20 lands at 10.
                    float ratio = HEADERAPPLICATIONHEIGHT / (float)bookshelf.HeaderHeight;
                    HtmlBridge.SetBookshelfProperties(folderMember, "url('" + BookshelfLayout.imageLocation + bookshelf.CanvasImage + "')",
                       this.canvasWidth, this.canvasHeight, this.totalCanvasWidth,
                       "url('" + BookshelfLayout.imageLocation + bookshelf.HeaderImage + "')", (int)(bookshelf.HeaderLeft * this.canvasRatio), (int)(bookshelf.HeaderTop * ratio), (int)(bookshelf.HeaderWidth * this.canvasRatio), HEADERAPPLICATIONHEIGHT);
                    // The member's box covers one bookshelf copy, not the total width.
                    folderMember.HtmlWidth = this.canvasWidth;
                    folderMember.HtmlHeight = this.canvasHeight;
                }
                this.sizeSet = true;
            }
        }
    }      
}
