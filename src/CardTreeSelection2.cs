/*
 * Tracks the selected nodes of a card tree shown in a folder view and turns pointer input on them
 * into selection changes, folder or book opening, and move, copy, remove or delete commands. A
 * selection holds either only folders or only items, and the state is mirrored into the page by
 * adding and removing class names through HtmlBridge. A press goes through StartDragging, which
 * creates a DraggingState and a one-second tap-and-hold timer. Each Drag call can then advance the
 * stage from Click to Selection to Dragging, and FinishDragging acts on the stage reached: it
 * toggles selection, opens the clicked node, or shows a menu whose choices come back through the
 * public handler methods. Those handlers run the change inside an undo unit and then clear the
 * selection and the drag. A view refresh after undo or redo calls StartViewUpdate, then
 * NormalizeItemPositionAndSelectionAfterUndo per node, then FinishViewUpdate, so the affected
 * items are selected again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.UI.Popups;
using ObriLin;
#pragma warning disable CS0067  // Removing warning about unused events
namespace Scriptorium
{
    [ActivatableAttribute(16777216u)]
    [MarshalingBehaviorAttribute(MarshalingType.Agile)]
    [ThreadingAttribute(ThreadingModel.Both)]
    [VersionAttribute(16777216u)]
    sealed class CardTreeSelection2 : ICardTreeSelectionClass
    {
        /// <summary>
        /// Identifiers handed, together with this object, to the HtmlBridge menu calls. Each value
        /// mirrors the name of one of the public handler methods near the end of the class, apart
        /// from the case of the first letter.
        /// </summary>
        const string MenuItem_RemoveFromFolder = "onRemoveFromFolder";
        const string MenuItem_DeletePermanently = "onDeletePermanently";
        const string MenuItem_RemoveFromDevice = "onRemoveFromDevice";
        const string After_RemoveOrDelete = "afterRemoveOrDelete";
        const string MenuItem_Move = "onMove";
        const string MenuItem_Copy = "onCopy";
        const string MenuItem_CancelMoveTargetPrompt = "onCancelMoveTargetPrompt";
        const string MenuItem_Cancel = "onCancel";
        const string After_MoveOrCopy = "afterMoveOrCopy";
        /// <summary>
        /// Milliseconds per second, so tapAndHoldTimeoutDuration is 1000 ms, which is the delay
        /// given to Task.Delay in StartDragging.
        /// </summary>
        internal const int SECONDS = 1000;
        internal const int tapAndHoldTimeoutDuration = 1 * SECONDS;
        /// <summary>
        /// Pixel limits for Drag. Sideways movement is the cross-axis offset from the press point;
        /// below 30 px in the Click stage it is ignored. Past 30 px it is damped by springRatio,
        /// and once the straight-line distance reaches 190 px dragging begins.
        /// </summary>
        const int selectionThreshold = 30;
        const int draggingThreshold = 190;
        const double springRatio = 1.5;
        /// <summary>
        /// Each Drag call made while the pointer is within scrollMargin (200 px) of a scrolling
        /// edge scrolls by 20 px, so autoscroll speed follows the rate of pointer events.
        /// </summary>
        const int scrollIncrement = 20;
        const int scrollMargin = 200;
        /* jump scroll if user tries to drag beyond scrollMargin after auto scroll reaches limit */
        const int scrollJumpThreshold = 200;
        /* how big the order-file area in the bottom of the folderview is */
        const int throwAwayAreaSize = 70;

        /// <summary>
        /// Both axes must move more than this many pixels before a press counts as moved; see
        /// DetectPointerMoved.
        /// </summary>
        const int movementSencitivity = 4;
        const int bottomDraggingThreshold = 60;

        /// <summary>
        /// The view's card tree, captured once in the constructor. Navigation, change logs and undo
        /// units all go through it.
        /// </summary>
        FolderView2 folderView;
        CardTree2 cardTree;
        /// <summary>
        /// True when the folder view scrolls horizontally. Sideways nudging then runs along Y, and
        /// autoscroll acts on the FolderView element instead of MainCanvas.
        /// </summary>
        bool horizontalOrientation = false;

        /// <summary>
        /// Selected nodes in the order they were selected. The first entry decides whether this is
        /// a folder or an item selection.
        /// </summary>
        List<CardTreeNodeWrap2> selectedMembers;
        /// <summary>
        /// Non-null from StartDragging until CancelDrag. Menus shown at the end of a drag leave it
        /// set, so their handlers can still read DraggedMembers.
        /// </summary>
        DraggingState draggingState = null;
        /// <summary>
        /// Folder currently marked "drop-target" and the member to insert before. Both are kept by
        /// FindDropTarget and read when the move or copy menu is built.
        /// </summary>
        CardTreeNodeWrap2 targetFolder = null;
        CardTreeNodeWrap2 insertBeforeMember = null;
        /// <summary>
        /// Card keys set by SetDataItemsAffectedByUndoRedo before a view refresh and reset to null
        /// in FinishViewUpdate.
        /// </summary>
        internal String[] dataItemsAffectedByUndoRedo = null;
        List<CardTreeNodeWrap2> nodesToSelectAfterUndo;
        /// <summary>
        /// Move-target prompt: an item selection is waiting for the user to pick a target folder.
        /// Drag and FinishDragging ignore input while this is set.
        /// </summary>
        bool isMoveTargetPrompt;
        /// <summary>
        /// Selection prompt: selection mode is shown while nothing is selected yet. It is reset by
        /// Clear and by the first successful SelectElement.
        /// </summary>
        bool isSelectionPrompt;

        /// <summary>
        /// Sets no fields. The members below rely on the lists and cardTree that the other
        /// constructor assigns.
        /// </summary>
        public CardTreeSelection2() { }

        internal CardTreeSelection2(FolderView2 folderView, bool horizontalScroll)
        {
            this.folderView = folderView;
            cardTree = folderView.CardTree;
            horizontalOrientation = horizontalScroll;
            selectedMembers = new List<CardTreeNodeWrap2>();
            nodesToSelectAfterUndo = new List<CardTreeNodeWrap2>();
            isMoveTargetPrompt = false;
            isSelectionPrompt = false;
        }

        /// <summary>
        /// Write-only. A change made mid-drag affects which axis the next Drag call measures.
        /// </summary>
        internal bool HorizontalOrientation
        {
            set
            {
                horizontalOrientation = value;
            }
        }

        [ConditionalAttribute("DEBUG")]
        void CheckConsistency()
        {
        }

        internal bool IsEmpty
        {
            get
            {
                return (selectedMembers.Count == 0);
            }
        }


        internal int SelectedMembersCount
        {
            get
            {
                return selectedMembers.Count;
            }
        }


        /// <summary>
        /// SelectElement admits a folder only when the first member is not an item, and an item
        /// only when the first member is not a folder, so checking the first member stands for the
        /// whole list.
        /// </summary>
        internal bool IsDataItemSelection
        {
            get
            {
                return (selectedMembers.Count > 0 && selectedMembers[0].IsItem);
            }
        }


        internal bool IsFolderSelection
        {
            get
            {
                return (selectedMembers.Count > 0 && selectedMembers[0].IsFolder);
            }
        }

        internal bool IsSelectionPrompt
        {
            get
            {
                return isSelectionPrompt;
            }
        }

        /// <summary>
        /// Enters selection mode with an empty selection. UpdateWidgets then swaps the move-target
        /// class for both selection classes.
        /// </summary>
        internal void SetSelectionPrompt()
        {
            isSelectionPrompt = true;
            UpdateWidgets();
        }

        internal bool IsMoveTargetPrompt
        {
            get
            {
                return isMoveTargetPrompt;
            }
        }


        /// <summary>
        /// Walks the list backwards because UnselectElement removes entries by index; going
        /// forwards would skip every other entry. SelectionChanged is raised once after the loop
        /// instead of once per member. An active move-target prompt ends when the last member is
        /// removed.
        /// </summary>
        internal void Clear()
        {
            isSelectionPrompt = false;
            if (selectedMembers.Count > 0)
            {
                for (int i = selectedMembers.Count - 1; i >= 0; i--)
                {
                    UnselectElement(selectedMembers[i]);
                }
                HtmlBridge.SelectionChanged();
            }
            UpdateWidgets();
        }

        internal bool Contains(CardTreeNodeWrap2 member)
        {
            return selectedMembers.IndexOf(member) >= 0;
        }


        internal CardTreeNodeWrap2 GetAt(int index)
        {
            return selectedMembers[index];
        }


        /// <summary>
        /// ToArray returns a copy, so callers cannot change the selection through the result.
        /// </summary>
        internal CardTreeNodeWrap2[] GetSelectedMembers()
        {
            return selectedMembers.ToArray();
        }


        /// <summary>
        /// Returns all members for a folder selection or an empty selection; an item selection
        /// yields an empty array.
        /// </summary>
        internal CardTreeNodeWrap2[] GetSelectedFolders()
        {
            if (IsDataItemSelection)
            {
                return new CardTreeNodeWrap2[0];
            }
            return GetSelectedMembers();
        }


        /// <summary>
        /// A folder is refused if it contains, or is contained in, any selected member's group, so
        /// an ancestor and its descendant are never selected together. With an empty selection the
        /// result is true.
        /// </summary>
        internal bool IsFolderSelectable(CardGroup folder)
        {
            bool selectable = true;

            for (int index = 0; index < selectedMembers.Count; index++)
            {
                if (folder.Contains(selectedMembers[index].CardGroup) || selectedMembers[index].CardGroup.Contains(folder))
                {
                    selectable = false;
                    break;
                }
            }
            return selectable;
        }


        /// <summary>
        /// Any pending drag is cancelled first, which puts the dragged elements back in place.
        /// Selecting a folder marks every ancestor "unselectable". Unselecting it clears that mark
        /// only from ancestors that no longer overlap another selected folder. For example, with
        /// A/B and A/C selected, unselecting B leaves A unselectable because C is still inside it.
        /// </summary>
        internal void ToggleClickedElementSelection(CardTreeNodeWrap2 clickedElement)
        {
            CancelDrag(false);
            if (selectedMembers.IndexOf(clickedElement) < 0)
            {
                if (clickedElement.IsFolder)
                {
                    if (IsFolderSelectable(clickedElement.CardGroup))
                    {
                        SelectElement(clickedElement);
                        for (CardGroup parent = clickedElement.CardGroup.Parent; parent != null; parent = parent.Parent)
                        {
                            HtmlBridge.AddClass(parent.Wrap.HtmlElementId.ToString(), "unselectable");
                        }
                        AnalyticsTracker.CountSelectFolder();
                    }
                    AnalyticsTracker.CountSelectFolder();
                }
                else
                {
                    SelectElement(clickedElement);
                    AnalyticsTracker.CountSelectBook();
                }
            }
            else
            {
                UnselectElement(clickedElement);
                HtmlBridge.SelectionChanged();
                if (clickedElement.IsFolder)
                {
                    for (CardGroup parent = clickedElement.CardGroup.Parent; parent != null; parent = parent.Parent)
                    {
                        if (this.IsFolderSelectable(parent))
                        {
                            HtmlBridge.RemoveClass(parent.Wrap.HtmlElementId.ToString(), "unselectable");
                        }
                    }
                    AnalyticsTracker.CountUnselectFolder();
                }
                else
                {
                    AnalyticsTracker.CountUnselectBook();
                }
            }
        }

        /// <summary>
        /// Each selected member contributes its descendant item keys, so a selected folder expands
        /// into the keys of the items below it.
        /// </summary>
        internal String[] GetSelectedDataItemKeys()
        {
            List<string> keys = new List<string>();
            for (int i = 0; i < selectedMembers.Count; ++i)
            {
                selectedMembers[i].CardTreeNode.AddDescendantDataItemKeys(keys);
            }
            return keys.ToArray();
        }


        internal List<CardTreeNodeWrap2> GetSelectedDataItems()
        {
            List<CardTreeNodeWrap2> members = new List<CardTreeNodeWrap2>();
            for (int i = 0; i < selectedMembers.Count; ++i)
            {
                selectedMembers[i].CardTreeNode.AddDescendantDataItems(members);
            }
            return members;
        }


        /// <summary>
        /// An element of the wrong kind for the current selection is ignored without any
        /// notification. An element that is already selected is not added again, but
        /// SelectionChanged still fires.
        /// </summary>
        internal void SelectElement(CardTreeNodeWrap2 visualElement)
        {
            if (visualElement.IsFolder && !this.IsDataItemSelection || visualElement.IsItem && !this.IsFolderSelection)
            {
                if (selectedMembers.IndexOf(visualElement) < 0)
                {
                    HtmlBridge.AddClass(visualElement.HtmlElementId.ToString(), "selected");
                    selectedMembers.Add(visualElement);
                    isSelectionPrompt = false;
                    UpdateWidgets();
                }
                HtmlBridge.SelectionChanged();
            }
        }


        /// <summary>
        /// The "selected" class is removed even for an element that is not in the list; the list
        /// and widgets change only when it was there. Removing the last member ends the move-target
        /// prompt.
        /// </summary>
        internal void UnselectElement(CardTreeNodeWrap2 folderMember)
        {
            HtmlBridge.RemoveClass(folderMember.HtmlElementId.ToString(), "selected");
            int index = selectedMembers.IndexOf(folderMember);
            if (index >= 0)
            {
                selectedMembers.RemoveAt(index);
                if (isMoveTargetPrompt && this.IsEmpty)
                {
                    isMoveTargetPrompt = false;
                }
                UpdateWidgets();
            }
        }


        /// <summary>
        /// Acts only on a selection of exactly one folder. The folder is read before Clear empties
        /// the list, and then the tree navigates into it.
        /// </summary>
        internal void EnterGroupCommand()
        {
            if (selectedMembers.Count == 1 && selectedMembers[0].IsFolder)
            {
                AnalyticsTracker.CountFolderEnter();
                CardTreeNodeWrap2 folder = selectedMembers[0];
                Clear();
                cardTree.GotoFolder(folder);
            }
        }


        /// <summary>
        /// Sets canMoveOrCopy to true when any visited folder accepts the selection and never sets
        /// it back to false, so callers must start it at false. Folders with HtmlElementId 0 have
        /// no element to mark. A pure check (no classes) keeps walking the whole tree even after a
        /// match.
        /// </summary>
        private void IdentifyDropTargetsRecursively(CardGroup folder, bool setCannotAcceptDropsClass, ref bool canMoveOrCopy)
        {
            if (this.CanDropSelectionToFolder(folder))
            {
                canMoveOrCopy = true;
                if (setCannotAcceptDropsClass && folder.HtmlElementId > 0)
                {
                    HtmlBridge.RemoveClass(folder.HtmlElementId.ToString(), "cannot-accept-drops");
                }
            }
            else if (setCannotAcceptDropsClass && folder.HtmlElementId > 0)
            {
                HtmlBridge.AddClass(folder.HtmlElementId.ToString(), "cannot-accept-drops");
            }
            // When classes are being set, only opened folders are descended, since closed ones
            // show no children. A pure check walks the whole tree. Children of folders that
            // combine nothing are never considered.
            if (folder.Opened || !setCannotAcceptDropsClass)
            {
                if (folder.Rule.Combine != CombineKind.None)
                {
                    List<ACardTreeNode> children = folder.Members;
                    for (int k = 0; k < children.Count; k++)
                    {
                        if (children[k] is CardGroup)
                        {
                            this.IdentifyDropTargetsRecursively((CardGroup)children[k], setCannotAcceptDropsClass, ref canMoveOrCopy);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Re-applies the "cannot-accept-drops" marks after a view refresh while the prompt is
        /// active. The accept result is not needed here, so it is discarded.
        /// </summary>
        private void UpdateMoveTargetWidgets()
        {
            if (isMoveTargetPrompt)
            {
                bool dummy = false;
                IdentifyDropTargetsRecursively(cardTree.CurrentGroup, true, ref dummy);
            }
        }


        /// <summary>
        /// Always false for a folder selection, for an empty selection and while the prompt is
        /// already active. Otherwise it checks the whole tree below the current group without
        /// touching any classes.
        /// </summary>
        internal bool CanMoveOrCopySelection()
        {
            bool canMoveOrCopy = false;
            if (IsDataItemSelection && !IsMoveTargetPrompt)
            {
                IdentifyDropTargetsRecursively(cardTree.CurrentGroup, false, ref canMoveOrCopy);
            }
            return canMoveOrCopy;
        }


        /// <summary>
        /// Marks every visible folder as accepting or not before deciding. If no folder accepts,
        /// the prompt is not entered, the marks stay as set and the result is false.
        /// </summary>
        internal bool SetMoveTargetPrompt()
        {
            if (IsDataItemSelection && !isMoveTargetPrompt)
            {
                bool canMoveOrCopy = false;
                IdentifyDropTargetsRecursively(cardTree.CurrentGroup, true, ref canMoveOrCopy);
                if (canMoveOrCopy)
                {
                    AnalyticsTracker.CountMoveTargetPrompt();
                    isMoveTargetPrompt = true;
                    UpdateWidgets();
                    return true;
                }

            }
            return false;
        }


        internal void ClearMoveTarget()
        {
            isMoveTargetPrompt = false;
            UpdateWidgets();
        }

        /// <summary>
        /// Uses the selection when there is one; otherwise it uses only the clicked member of the
        /// current drag. A folder accepts when either a copy (true) or a move (false) would produce
        /// a change log.
        /// </summary>
        internal bool CanDropSelectionToFolder(CardGroup dropTargetFolder)
        {
            if (selectedMembers.Count > 0 || draggingState != null)
            {
                List<CardTreeNodeWrap2> draggedMembers =
                    selectedMembers.Count > 0
                    ? selectedMembers
                    : new List<CardTreeNodeWrap2> { draggingState.ClickedMember };

                if (cardTree.CreateChangeLogForMove(draggedMembers, dropTargetFolder, true) != null)
                {
                    return true;
                }
                if (cardTree.CreateChangeLogForMove(draggedMembers, dropTargetFolder, false) != null)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Builds the move explanation from the move change log and the copy explanation from the
        /// copy change log, and reports whether either text is non-empty. With no selection and no
        /// drag, both outputs are null and the result is false.
        /// </summary>
        bool EvaluateDropOpportunities(CardGroup dropTargetFolder, out ActionExplanation moveExplanation, out String copyExplanation)
        {
            if (selectedMembers.Count > 0 || draggingState != null)
            {
                List<CardTreeNodeWrap2> draggedMembers =
                    selectedMembers.Count > 0
                    ? selectedMembers
                    : new List<CardTreeNodeWrap2> { draggingState.ClickedMember };

                IList<PropertyChangeRecord>[] changes = cardTree.CreateChangeLogForMove(draggedMembers, dropTargetFolder, false);
                moveExplanation = UndoManager.GetMoveExplanation(changes);
                IList<PropertyChangeRecord>[] copyChanges = cardTree.CreateChangeLogForMove(draggedMembers, dropTargetFolder, true);
                copyExplanation = UndoManager.GetCopyExplanation(copyChanges);
                return (!String.IsNullOrEmpty(moveExplanation.explanation) || !String.IsNullOrEmpty(copyExplanation));
            }
            moveExplanation = null;
            copyExplanation = null;
            return false;
        }


        /// <summary>
        /// Sets the keys that the following StartViewUpdate,
        /// NormalizeItemPositionAndSelectionAfterUndo and FinishViewUpdate calls use to rebuild the
        /// selection.
        /// </summary>
        internal void SetDataItemsAffectedByUndoRedo(String[] dataItemsAffectedByUndoRedo)
        {
            this.dataItemsAffectedByUndoRedo = dataItemsAffectedByUndoRedo;
        }


        /// <summary>
        /// A full update empties MainCanvas and drops the list without unselecting members one by
        /// one, because their elements are gone; no SelectionChanged or UpdateWidgets call is made
        /// in that branch. An undo refresh clears the selection normally. Otherwise only items
        /// whose entries are no longer valid are unselected, walking backwards for the same index
        /// reason as in Clear.
        /// </summary>
        internal void StartViewUpdate(bool fullUpdate)
        {
            if (fullUpdate)
            {
                HtmlBridge.InsertAdjacentHtml("MainCanvas", "innerHtml", "");
                selectedMembers.Clear();
            }
            else if (dataItemsAffectedByUndoRedo != null)
            {
                Clear();
            }
            else
            {
                bool somethingChanged = false;
                for (int i = selectedMembers.Count - 1; i >= 0; i--)
                {
                    CardTreeNodeWrap2 member = selectedMembers[i];
                    if (member.IsItem && (!member.CardEntry.IsValid))
                    {
                        UnselectElement(member);
                        somethingChanged = true;
                    }
                }
                if (somethingChanged)
                {
                    HtmlBridge.SelectionChanged();
                }
            }
        }


        /// <summary>
        /// Resets the undo keys first, then selects the queued nodes through SelectElement, which
        /// keeps the one-kind rule. It then restores the move-target marks on the rebuilt elements.
        /// </summary>
        internal void FinishViewUpdate()
        {
            dataItemsAffectedByUndoRedo = null;
            for (int i = 0; i < nodesToSelectAfterUndo.Count; i++)
            {
                this.SelectElement(nodesToSelectAfterUndo[i]);
            }
            nodesToSelectAfterUndo.Clear();
            this.UpdateMoveTargetWidgets();
        }


        /// <summary>
        /// Resets any drag offset on the node, and queues the node for reselection when its card
        /// key is among the keys set for this undo or redo.
        /// </summary>
        internal void NormalizeItemPositionAndSelectionAfterUndo(CardTreeNodeWrap2 folderMember)
        {
            HtmlBridge.ClearDraggingPosition(folderMember);
            if (dataItemsAffectedByUndoRedo != null && Array.IndexOf(dataItemsAffectedByUndoRedo, folderMember.CardEntry.Card.Key) >= 0)
            {
                nodesToSelectAfterUndo.Add(folderMember);
            }
        }


        internal bool IsInDraggingState
        {
            get
            {
                return draggingState != null;
            }
        }


        /// <summary>
        /// Requires both offsets to exceed movementSencitivity. A press moved 10 px sideways and 3
        /// px down does not count as moved. Once Moved is set it stays set for the rest of that
        /// press.
        /// </summary>
        void DetectPointerMoved(int pointerId, int screenX, int screenY)
        {
            if (draggingState != null && pointerId == draggingState.PointerId
                && Math.Abs(screenY - draggingState.StartingY) > movementSencitivity
                && Math.Abs(screenX - draggingState.StartingX) > movementSencitivity)
            {
                draggingState.Moved = true;
            }
        }


        /// <summary>
        /// A scroll during a press blocks the tap-and-hold toggle for that press.
        /// </summary>
        internal void NotifyScroll()
        {
            if (draggingState != null)
            {
                draggingState.Scrolled = true;
            }
        }


        /// <summary>
        /// A press that arrives while a drag is active only cancels the old drag and starts
        /// nothing. An item pressed during a folder selection is ignored, and so is a folder
        /// pressed during an item selection, except in the move-target prompt. Pressing a selected
        /// member drags the whole selection; pressing any other member drags just that member.
        /// </summary>
        internal void StartDragging(CardTreeNodeWrap2 clickedMember, bool leftClick, int pointerId, int clientX, int clientY)
        {
            if (draggingState != null)
            {
                CancelDrag(false);
            }
            else if ((clickedMember.IsItem && this.IsFolderSelection)
                || (clickedMember.IsFolder && this.IsDataItemSelection && !this.IsMoveTargetPrompt))
            {
                /* wrong type of element clicked - ignore */
            }
            else
            {
                List<CardTreeNodeWrap2> draggedMembers = new List<CardTreeNodeWrap2>();
                if (!selectedMembers.Contains(clickedMember))
                {
                    draggedMembers.Add(clickedMember);
                }
                else
                {
                    for (int i = 0; i < selectedMembers.Count; i++)
                    {
                        draggedMembers.Add(selectedMembers[i]);
                    }
                }
                draggingState = new DraggingState
                {
                    PointerId = pointerId,
                    Stage = DraggingStage.Click,
                    ClickedMember = clickedMember,
                    StartingX = clientX,
                    StartingY = clientY,
                    DraggedMembers = draggedMembers,
                    Scrolled = false,
                    Moved = false,
                    TapAndHoldSource = new CancellationTokenSource() };
                // If the press is still in the Click stage after one second, with no scroll, no
                // movement and no prompt, the pressed member's selection is toggled. CancelDrag
                // cancels the token, and the continuation then sees IsCanceled and does nothing.
                // FromCurrentSynchronizationContext needs a synchronization context on the calling
                // thread, and it runs the continuation back on that context.
                Task
                .Delay(tapAndHoldTimeoutDuration, draggingState.TapAndHoldSource.Token)
                .ContinueWith(delayTask =>
                {
                    if (!delayTask.IsCanceled && this.draggingState != null
                        && this.draggingState.Stage == DraggingStage.Click && !this.draggingState.Scrolled
                        && !this.draggingState.Moved && !this.isMoveTargetPrompt)
                    {
                        AnalyticsTracker.CountFolderTapAndHold();
                        this.ToggleClickedElementSelection(clickedMember);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }


        /// <summary>
        /// Input is ignored when there is no drag, when the drag was cancelled, when it comes from
        /// another pointer, or while the move-target prompt is active. The stage only moves
        /// forward: Click to Selection on a sideways nudge, and Selection to Dragging once the
        /// distance from the press point reaches draggingThreshold.
        /// </summary>
        internal void Drag(
            int pointerId, CardTreeNodeWrap2 contextFolderMember,
            int clientX, int clientY, 
            int folderViewLeft, int folderViewTop,
            int folderViewWidth, int folderViewHeight, int folderViewScrollLeft, int folderViewScrollTop,
            int mainCanvasLeft, int mainCanvasTop,
            int mainCanvasWidth, int mainCanvasHeight, int mainCanvasScrollLeft, int mainCanvasScrollTop
            )
        {
            if (draggingState == null)
            {
                return;
            }
            if (draggingState.TapAndHoldSource == null)
            {
                return;
            }
            if (draggingState.PointerId != pointerId)
            {
                return;
            }
            if (this.isMoveTargetPrompt)
            {
                return;
            }
            DetectPointerMoved(pointerId, clientX, clientY);
            // Signed offset along the cross axis. Only positive values count as a nudge, so moving
            // the other way never enters the Selection stage.
            int movement = horizontalOrientation
                ? clientY - draggingState.StartingY
                : clientX - draggingState.StartingX;
            // Straight-line distance from the press point, truncated; for example, offsets of 120
            // and 160 give 200.
            int totalMovement = (int)Math.Sqrt(Math.Pow(clientX - draggingState.StartingX, 2) + Math.Pow(clientY - draggingState.StartingY, 2));
            // In the Click stage an offset from 1 to 29 px is a dead zone and nothing happens. A
            // negative offset in the Click stage passes this test but then matches neither branch
            // below.
            if (draggingState.Stage != DraggingStage.Click || movement <= 0 || movement >= selectionThreshold)
            {
                if (draggingState.Stage == DraggingStage.Click || draggingState.Stage == DraggingStage.Selection)
                {
                    // Stays in the nudge region while both the offset and the distance are under
                    // 190. Past 30 px the shift is damped: an offset of 90 shows as 30 + (int)(60
                    // / 1.5) = 70. Leaving the 190 px radius before any Drag call lands inside it
                    // keeps the press in the Click stage.
                    if (0 < movement && movement < CardTreeSelection2.draggingThreshold && totalMovement < CardTreeSelection2.draggingThreshold)
                    {
                        if (draggingState.Stage == DraggingStage.Click)
                        {
                            draggingState.Stage = DraggingStage.Selection;
                        }
                        if (movement > CardTreeSelection2.selectionThreshold)
                        {
                            movement = CardTreeSelection2.selectionThreshold + (int)((movement - CardTreeSelection2.selectionThreshold) / springRatio);
                        }
                        HtmlBridge.ShiftSelectedElement(draggingState.ClickedMember.HtmlElementId, horizontalOrientation, movement);
                        return;
                    }
                }
                // Dragging can only start from the Selection stage, so a press must first pass
                // through the nudge region.
                if (draggingState.Stage == DraggingStage.Dragging ||
                    (draggingState.Stage == DraggingStage.Selection && totalMovement >= CardTreeSelection2.draggingThreshold))
                {
                    // Dragging Folder Members is not allowed
                    if (draggingState.ClickedMember.IsFolder)
                    {
                        return;
                    }
                    // Element positions are fixed once, on the first Dragging frame, before they
                    // are moved freely.
                    if (draggingState.Stage != DraggingStage.Dragging)
                    {
                        draggingState.Stage = DraggingStage.Dragging;
                        for (int index = 0; index < draggingState.DraggedMembers.Count; index++)
                        {
                            HtmlBridge.FixElementPosition(draggingState.DraggedMembers[index].HtmlElementId);
                        }
                    }
                    int currentX = clientX;
                    int currentY = clientY;
                    // Stacks the dragged elements with the first one on top: z-index starts at
                    // 2000 + 2n and drops by 2 for each member. The offset is min(300 / n, 100),
                    // so 6 members are spread 50 px apart horizontally and 16 px vertically.
                    int currentZIndex = 2000 + (2 * draggingState.DraggedMembers.Count);
                    int cardOffset = Math.Min(300 / draggingState.DraggedMembers.Count, 100);
                    for (int index = 0; index < draggingState.DraggedMembers.Count; index++)
                    {
                        HtmlBridge.DragElement(draggingState.DraggedMembers[index].HtmlElementId, currentX, currentY, currentZIndex);
                        currentZIndex -= 2;
                        currentX += cardOffset;
                        currentY += cardOffset / 3;
                    }

                    // show FolderView throw-away area, if the pointer is there
                    if (PointerIsInThrowAwayArea(clientX, clientY, folderViewTop, folderViewHeight, mainCanvasLeft, mainCanvasWidth))
                    {
                        FindDropTarget(null);
                        HtmlBridge.SetStyleProperty("ThrowAwayArea", "display", "block");
                    }
                    else
                    {
                        FindDropTarget(contextFolderMember);
                        HtmlBridge.SetStyleProperty("ThrowAwayArea", "display", "");
                    }
                    // The horizontal layout scrolls the FolderView element and measures against
                    // its bounds; the vertical layout scrolls MainCanvas and measures against
                    // that.
                    if (horizontalOrientation)
                    {
                        // autoscroll horizontally, if the pointer reaches the left or right side
                        if (clientX > (folderViewLeft + folderViewWidth) - scrollMargin)
                        {
                            HtmlBridge.ScrollFolderView("FolderView", horizontalOrientation, scrollIncrement);
                            return;
                        }
                        if (clientX < folderViewLeft + scrollMargin)
                        {
                            HtmlBridge.ScrollFolderView("FolderView", horizontalOrientation, -1 * scrollIncrement);
                            return;
                        }
                    }
                    else
                    {
                        // autoscroll vertically, if the pointer reaches the upper or lower part
                        if (clientY > mainCanvasTop + mainCanvasHeight - scrollMargin)
                        {
                            HtmlBridge.ScrollFolderView("MainCanvas", horizontalOrientation, scrollIncrement);
                            return;
                        }
                        if (clientY < mainCanvasTop + scrollMargin)
                        {
                            HtmlBridge.ScrollFolderView("MainCanvas", horizontalOrientation, -1 * scrollIncrement);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In the horizontal layout the area is the bottom 70 px of the folder view; otherwise it
        /// is the right 70 px of the main canvas. For example, with folderViewTop 100 and
        /// folderViewHeight 600, it begins past clientY 630.
        /// </summary>
        private bool PointerIsInThrowAwayArea(
            int clientX, int clientY, int folderViewTop, int folderViewHeight, int mainCanvasLeft, int mainCanvasWidth
        ) {
            return ((horizontalOrientation && (clientY > (folderViewTop + folderViewHeight) - CardTreeSelection2.throwAwayAreaSize)) ||
                (!horizontalOrientation && (clientX > (mainCanvasLeft + mainCanvasWidth) - CardTreeSelection2.throwAwayAreaSize)));
        }

        /// <summary>
        /// Uses the same guards as Drag. A press still in the Click stage that moved is dropped
        /// with no action. With an empty selection and no prompt, a tap opens the node: a tree
        /// layout toggles the folder open at the given scroll offset, other layouts navigate into
        /// the folder, and an item starts reading its card. Otherwise the tap toggles selection,
        /// and so does a press that ended in the Selection stage. The menu branches keep
        /// draggingState alive so the handlers can read the dragged members.
        /// </summary>
        internal void FinishDragging(int pointerId, int clientX, int clientY, int folderViewTop, int folderViewHeight, int mainCanvasLeft, int mainCanvasWidth, int mainCanvasScrollTop)
        {
            if (draggingState == null)
            {
                return;
            }
            if (draggingState.TapAndHoldSource == null)
            {
                return;
            }
            if (draggingState.PointerId != pointerId)
            {
                return;
            }
            if (this.IsMoveTargetPrompt)
            {
                return;
            }
            this.DetectPointerMoved(pointerId, clientX, clientY);
            if (draggingState.Stage == DraggingStage.Click)
            {
                if (draggingState.Moved)
                {
                    CancelDrag(false);
                    return;
                }
                CardTreeNodeWrap2 clickedMember = draggingState.ClickedMember;
                if (this.IsEmpty && !isSelectionPrompt)
                {
                    CancelDrag(false);
                    if (clickedMember.IsFolder)
                    {
                        if (this.folderView.LayoutType == "TreeView")
                        {
                            this.folderView.ToggleFolderOpen(clickedMember, mainCanvasScrollTop);
                        }
                        else
                        {
                            AnalyticsTracker.CountGotoFolder();
                            cardTree.GotoFolder(clickedMember);
                        }
                    }
                    else
                    {
                        ACard card = clickedMember.CardEntry.Card;
                        cardTree.CardDeck.MruList.StartReadingBook(card.Key);
                    }
                }
                else
                {
                    ToggleClickedElementSelection(draggingState.ClickedMember);
                }
            }
            else if (draggingState.Stage == DraggingStage.Selection)
            {
                ToggleClickedElementSelection(draggingState.ClickedMember);
            }
            else
            {
                if (!draggingState.ClickedMember.IsItem)
                {
                    CancelDrag(false);
                    return;
                }
                if (this.targetFolder != null)
                {
                    ShowMoveOrCopyMenu();
                }
                else if (this.PointerIsInThrowAwayArea(clientX, clientY, folderViewTop, folderViewHeight, mainCanvasLeft, mainCanvasWidth))
                {
                    ShowRemoveOrDeleteMenu();
                }
                else
                {
                    CancelDrag(false);
                }
            }
        }


        /// <summary>
        /// An item target means its parent folder, with the item as the insert point. Folders with
        /// no element (HtmlElementId 0) are climbed past, and the folder that was skipped becomes
        /// the insert point. The current folder and folders that cannot accept the selection give
        /// no target. The "drop-target" class changes only when the target changes; a null argument
        /// clears it.
        /// </summary>
        internal bool FindDropTarget(CardTreeNodeWrap2 targetMember)
        {
            CardTreeNodeWrap2 proposedFolder = null;
            CardTreeNodeWrap2 proposedInsertBeforeFolderMember = null;
            if (targetMember != null)
            {
                if (targetMember.IsItem)
                {
                    proposedInsertBeforeFolderMember = targetMember;
                    proposedFolder = proposedInsertBeforeFolderMember.ParentFolder;
                }
                else
                {
                    proposedFolder = targetMember;
                }
                while (proposedFolder != null && proposedFolder.HtmlElementId == 0)
                {
                    proposedInsertBeforeFolderMember = proposedFolder;
                    proposedFolder = proposedFolder.ParentFolder;
                }
                if (proposedFolder != null)
                {
                    if (proposedFolder == cardTree.CurrentFolder || !CanDropSelectionToFolder(proposedFolder.CardGroup))
                    {
                        proposedInsertBeforeFolderMember = null;
                        proposedFolder = null;
                    }
                }
            }
            if (proposedFolder != targetFolder)
            {
                if (targetFolder != null)
                {
                    HtmlBridge.RemoveClass(targetFolder.HtmlElementId.ToString(), "drop-target");
                }
                targetFolder = proposedFolder;
                if (targetFolder != null)
                {
                    HtmlBridge.AddClass(targetFolder.HtmlElementId.ToString(), "drop-target");
                }
            }
            insertBeforeMember = proposedInsertBeforeFolderMember;
            return (targetFolder != null);
        }

        /// <summary>
        /// The dragging state is detached before its token is cancelled, and Drag and
        /// FinishDragging ignore any further input for it. Passing true keeps the elements where
        /// they were dropped, which DoCommand uses after a completed command. The drop target is
        /// always cleared and the throw-away area hidden, even when no drag was active.
        /// </summary>
        internal void CancelDrag(bool keepDraggedElementsInPlace)
        {
            if (draggingState != null)
            {
                DraggingState oldDraggingState = draggingState;
                draggingState = null;
                if (oldDraggingState.TapAndHoldSource != null)
                {
                    oldDraggingState.TapAndHoldSource.Cancel();
                    oldDraggingState.TapAndHoldSource = null;
                }
                if (!keepDraggedElementsInPlace)
                {
                    for (int index = 0; index < oldDraggingState.DraggedMembers.Count; index++)
                    {
                        HtmlBridge.ClearDraggingPosition(oldDraggingState.DraggedMembers[index]);
                    }
                }
            }
            this.FindDropTarget(null);
            HtmlBridge.SetStyleProperty("ThrowAwayArea", "display", "");
        }


        /// <summary>
        /// Keeps the FolderView class set in step with the state: no classes when the selection is
        /// empty; both selection classes in the selection prompt; "folder-selection" for folders;
        /// "item-selection", plus "move-target" while the prompt is active, for items.
        /// </summary>
        private void UpdateWidgets()
        {
            if (IsEmpty)
            {
                if (IsSelectionPrompt)
                {
                    HtmlBridge.ReplaceClass("FolderView", "move-target", "item-selection folder-selection");
                }
                else
                {
                    HtmlBridge.RemoveClass("FolderView", "folder-selection item-selection move-target");
                }
                return;
            }
            if (IsFolderSelection)
            {
                HtmlBridge.ReplaceClass("FolderView", "item-selection move-target", "folder-selection");
            }
            else if (IsDataItemSelection)
            {
                if (IsMoveTargetPrompt)
                {
                    HtmlBridge.ReplaceClass("FolderView", "folder-selection", "item-selection move-target");
                }
                else
                {
                    HtmlBridge.ReplaceClass("FolderView", "folder-selection move-target", "item-selection");
                }
            }
        }


        /// <summary>
        /// ORs the flags for each book, so a command is offered when any one book supports it. Each
        /// member's card is cast to ABookCard, so the list must hold only book items. A null list
        /// gives None.
        /// </summary>
        internal LibraryCommands EvaluateLibraryCommands(List<CardTreeNodeWrap2> cards)
        {
            LibraryCommands supported = LibraryCommands.None;
            NetworkConnectionStatus.UpdateStatusWithDescription();
            if (cards != null)
            {
                for (int i = 0; i < cards.Count; ++i)
                {
                    CardTreeNodeWrap2 folderMember = cards[i];
                    ABookCard book = (ABookCard)folderMember.CardEntry.Card;
                    supported = supported | this.cardTree.EvaluateLibraryCommandsForOneBook(book.Wrap);
                }
            }
            return supported;
        }


        /// <summary>
        /// In a current folder that groups everything, the remove target becomes its undefined
        /// subfolder when one can be obtained. someItemAdded stays true until a choice is added.
        /// The Cancel item and ShowMenu run only when at least one choice exists; otherwise the
        /// drag is cancelled. draggingState is read directly because only FinishDragging, in the
        /// Dragging stage, calls this.
        /// </summary>
        void ShowRemoveOrDeleteMenu()
        {
            CardTreeNodeWrap2 folder = cardTree.CurrentFolder;
            if (folder.CardGroup.Rule.Grouping == GroupingKindEnum.GroupAll)
            {
                CardTreeNodeWrap2 child = cardTree.EnsureUndefinedSubfolder(folder);
                if (child != null)
                {
                    folder = child;
                }
            }
            List<CardTreeNodeWrap2> cards = draggingState.DraggedMembers;
            string removeChoiceText = UndoManager.GetRemoveExplanation(cardTree.CreateChangeLogForMove(cards, folder.CardGroup, false));
            LibraryCommands supported = EvaluateLibraryCommands(cards);
            HtmlBridge.ClearMenu();
            bool someItemAdded = true;
            if (!String.IsNullOrEmpty(removeChoiceText))
            {
                HtmlBridge.AddMenuItem1(this, MenuItem_RemoveFromFolder, removeChoiceText, folder);
                someItemAdded = false;
            }
            if ((supported & LibraryCommands.CanDelete) == LibraryCommands.CanDelete)
            {
                HtmlBridge.AddMenuItem(this, MenuItem_DeletePermanently, LocalizationService.GetString("bi_btn_deleteSelected"));
                someItemAdded = false;
            }
            if ((supported & LibraryCommands.CanRemoveFromDevice) == LibraryCommands.CanRemoveFromDevice)
            {
                HtmlBridge.AddMenuItem(this, MenuItem_RemoveFromDevice, LocalizationService.GetString("bi_btn_removebooks"));
                someItemAdded = false;
            }
            if (!someItemAdded)
            {
                HtmlBridge.AddMenuItem(this, MenuItem_Cancel, LocalizationService.GetString("btn_cancel"));
                HtmlBridge.ShowMenu(this, After_RemoveOrDelete, draggingState.ClickedMember.HtmlElementId.ToString(), horizontalOrientation ? "center" : "right", horizontalOrientation ? "bottom" : "auto");
            }
            else
            {
                CancelDrag(false);
            }
        }


        /// <summary>
        /// Can run during a drag or from the move-target prompt; without a drag it works on the
        /// selection. If nothing can be dropped, a single dragged member has its selection toggled
        /// instead (outside the prompt) and the drag ends. During a drag the menu anchors to the
        /// pressed element; otherwise it anchors to the target folder.
        /// </summary>
        internal void ShowMoveOrCopyMenu()
        {
            if (targetFolder == null)
            {
                return;
            }
            ActionExplanation moveExplanation;
            String copyExplanation;
            if (!EvaluateDropOpportunities(targetFolder.CardGroup, out moveExplanation, out copyExplanation) && draggingState != null)
            {
                if (draggingState.DraggedMembers.Count == 1 && !isMoveTargetPrompt)
                {
                    ToggleClickedElementSelection(draggingState.ClickedMember);
                }
                CancelDrag(false);
            }
            else
            {
                HtmlBridge.ClearMenu();
                bool someItemAdded = true;
                HtmlBridge.AddMenuTitle("Choose how to move selected books to this folder:");
                if (!String.IsNullOrEmpty(moveExplanation.explanation))
                {
                    someItemAdded = false;
                    HtmlBridge.AddMenuItem3(this, MenuItem_Move, moveExplanation.explanation, targetFolder, insertBeforeMember, moveExplanation.action);
                }
                if (!String.IsNullOrEmpty(copyExplanation))
                {
                    someItemAdded = false;
                    HtmlBridge.AddMenuItem2(this, MenuItem_Copy, copyExplanation, targetFolder, insertBeforeMember);
                }
                if (!someItemAdded)
                {
                    if (IsMoveTargetPrompt)
                    {
                        HtmlBridge.AddMenuItem(this, MenuItem_CancelMoveTargetPrompt, LocalizationService.GetString("lib_btn_unselectall"));
                    }
                    HtmlBridge.AddMenuItem(this, MenuItem_Cancel, LocalizationService.GetString("btn_cancel"));
                    if (draggingState != null)
                    {
                        HtmlBridge.ShowMenu(this, After_MoveOrCopy, draggingState.ClickedMember.HtmlElementId.ToString(), "center", "top");
                    }
                    else
                    {
                        HtmlBridge.ShowMenu(this, After_MoveOrCopy, targetFolder.HtmlElementId.ToString(), "center", "top");
                    }
                }
                else
                {
                    CancelDrag(false);
                }
            }
        }


        /// <summary>
        /// All dragged or selected cards are adjusted inside one undo unit, so a single undo
        /// reverts the whole batch; the drag's members take precedence over the selection. An
        /// exception is counted and swallowed, and the undo unit is still closed with whatever
        /// changes were made. Elements are left in place because the view refresh repositions them.
        /// </summary>
        internal void DoCommand(bool copy, CardTreeNodeWrap2 targetParentFolder, CardTreeNodeWrap2 insertBeforeFolderMember, String action)
        {
            UndoRecordWrapper undoUnit = cardTree.OpenUndoUnit(action);
            try
            {
                List<CardTreeNodeWrap2> selectedMembers
                    = draggingState == null ? this.selectedMembers : draggingState.DraggedMembers;
                for (int index = 0; index < selectedMembers.Count; index++)
                {
                    this.cardTree.AdjustCardToGroup(selectedMembers[index].CardEntry,
                        targetParentFolder == null ? null : targetParentFolder.CardGroup,
                        insertBeforeFolderMember == null ? null : insertBeforeFolderMember.CardTreeNode, true, copy);
                }
            }
            catch (Exception)
            {
                AnalyticsTracker.CountError(8);
            }
            cardTree.CloseUndoUnit(undoUnit);
            this.Clear();
            this.CancelDrag(true);
            HtmlBridge.UpdateAppBar();
        }


        /// <summary>
        /// Moves the cards into the folder carried by the menu item, with no insert point.
        /// </summary>
        public void OnRemoveFromFolder(CardTreeNodeWrap2 targetParentFolder)
        {
            AnalyticsTracker.CountDragToRemoveFromFolder();
            DoCommand(false, targetParentFolder, null, "lib_actionRemove");
        }


        /// <summary>
        /// The keys are read before CancelDrag, because afterwards draggingState is null and
        /// GetDraggedDataItemKeys would return null.
        /// </summary>
        public void OnDeletePermanently()
        {
            AnalyticsTracker.CountDragToDelete();
            String[] keys = GetDraggedDataItemKeys();
            CancelDrag(false);
            HtmlBridge.DeleteItems(keys);
        }


        public void OnRemoveFromDevice()
        {
            AnalyticsTracker.CountDragToRemoveFromDevice();
            String[] keys = GetDraggedDataItemKeys();
            CancelDrag(false);
            HtmlBridge.RemoveBooksFromDevice(keys);
        }


        /// <summary>
        /// Runs when the menu closes, possibly after a handler has already cancelled the drag;
        /// CancelDrag then only clears the drop target and the throw-away area.
        /// </summary>
        public void AfterRemoveOrDelete()
        {
            CancelDrag(false);
        }


        /// <summary>
        /// The third argument is the action name from the move explanation, and it names the undo
        /// unit.
        /// </summary>
        public void OnMove(CardTreeNodeWrap2 targetParentFolder, CardTreeNodeWrap2 insertBeforeFolderMember, String moveExplanation)
        {
            AnalyticsTracker.CountDragToMoveBetweenFolders();
            DoCommand(false, targetParentFolder, insertBeforeFolderMember, moveExplanation);
        }


        /// <summary>
        /// A copy always names its undo unit "lib_actionCopy".
        /// </summary>
        public void OnCopy(CardTreeNodeWrap2 targetParentFolder, CardTreeNodeWrap2 insertBeforeFolderMember, String moveExplanation)
        {
            AnalyticsTracker.CountDragToMoveBetweenFolders();
            DoCommand(true, targetParentFolder, insertBeforeFolderMember, "lib_actionCopy");
        }


        /// <summary>
        /// Clear empties the selection, which also ends the move-target prompt through
        /// UnselectElement.
        /// </summary>
        public void onCancelMoveTargetPrompt()
        {
            Clear();
            CancelDrag(false);
        }


        public void onCancel()
        {
            CancelDrag(false);
        }


        public void AfterMoveOrCopy()
        {
            CancelDrag(false);
        }


        /// <summary>
        /// Returns one key per dragged member, in drag order, or null when no drag is active.
        /// </summary>
        String[] GetDraggedDataItemKeys()
        {
            if (draggingState == null)
            {
                return null;
            }
            String[] keys = new String[draggingState.DraggedMembers.Count];
            for (int i = 0; i < draggingState.DraggedMembers.Count; i++)
            {
                keys[i] = draggingState.DraggedMembers[i].DataItem.Key;
            }
            return keys;
        }


        /// <summary>
        /// Per-press record that StartDragging replaces on every new press. A null TapAndHoldSource
        /// marks a cancelled drag.
        /// </summary>
        class DraggingState
        {
            internal DraggingStage Stage;
            internal int PointerId;
            internal bool Scrolled;
            internal bool Moved;
            internal CardTreeNodeWrap2 ClickedMember;
            internal int StartingX;
            internal int StartingY;
            internal CancellationTokenSource TapAndHoldSource;
            internal List<CardTreeNodeWrap2> DraggedMembers;
        }
        /// <summary>
        /// Stages only advance, in the listed order, during one press.
        /// </summary>
        enum DraggingStage
        {
            Click,
            Selection,
            Dragging
        }
    }
}
