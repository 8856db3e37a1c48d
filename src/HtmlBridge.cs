/*
 * Passes requests from the program to handlers that other code registers by string event code
 * through Declare. Folder-view changes are not sent one by one: the enqueue methods add operation
 * objects to a shared list, and FlashEvents hands the whole batch to the updateFolderView handler
 * at once. Every other method builds an event object and invokes its handler immediately. Since
 * each method calls Invoke on its event directly, the matching Declare call has to come first, or
 * the call throws NullReferenceException. Helper methods turn COM-style "null" strings and empty
 * arrays into null, and AppendHtml builds markup from templates.
 */
using System.Collections.Generic;
using System.Text;
using System;

namespace Scriptorium
{
    /// <summary>
    /// Every member is static, so the class holds one shared queue and one set of handlers for the
    /// whole process.
    /// </summary>
    public sealed class HtmlBridge
    {
        /// <summary>
        /// Pending folder-view operations, in the order they were queued; FlashEvents delivers them
        /// in that order. ClearEvents and FlashEvents replace this list rather than empty it, so a
        /// handler still holding the old list keeps all of its items.
        /// </summary>
        static List<object> updateFolderViewOperations = new List<object>();

        // Calling a COM method with null parameters makes string equal to "null".
        internal static void InArray(ref string[] arrayValue)
        {
            // Only an array of length zero becomes null; null and non-empty arrays are left as
            // they are. For example, new string[0] becomes null, while { "" } is kept.
            if (arrayValue != null && arrayValue.Length == 0) arrayValue = null;
        }

        /// <summary>
        /// The check is an exact, case-sensitive match on the four characters n-u-l-l, so "NULL" or
        /// " null" stays as it is. A real string whose value is "null" is also turned into null.
        /// </summary>
        internal static void InStr(ref string stringValue)
        {
            if (stringValue == "null") stringValue = null;
        }

        /// <summary>
        /// Applies the same "null" check to each argument on its own; converting one argument has
        /// no effect on the other.
        /// </summary>
        internal static void InStr(ref string stringValue1, ref string stringValue2)
        {
            if (stringValue1 == "null") stringValue1 = null;
            if (stringValue2 == "null") stringValue2 = null;
        }

        /// <summary>
        /// Three-argument form of the same check; each argument is tested and replaced on its own.
        /// </summary>
        internal static void InStr(ref string stringValue1, ref string stringValue2,
            ref string stringValue3)
        {
            if (stringValue1 == "null") stringValue1 = null;
            if (stringValue2 == "null") stringValue2 = null;
            if (stringValue3 == "null") stringValue3 = null;
        }

        /// <summary>
        /// Four-argument form; each of the four references is replaced only when its own value is
        /// "null".
        /// </summary>
        internal static void InStr(ref string stringValue1, ref string stringValue2,
            ref string stringValue3, ref string stringValue4)
        {
            if (stringValue1 == "null") stringValue1 = null;
            if (stringValue2 == "null") stringValue2 = null;
            if (stringValue3 == "null") stringValue3 = null;
            if (stringValue4 == "null") stringValue4 = null;
        }

        /// <summary>
        /// Works the other way from InStr: it turns null into an empty string so the receiver never
        /// gets null. The menu and ShowMenu methods run their text and anchor id through it.
        /// </summary>
        internal static string OutStr(string stringValue)
        {
            return stringValue == null ? "" : stringValue;
        }

        /// <summary>
        /// Drops every queued operation without delivering it. The new list starts with the old
        /// count as its capacity.
        /// </summary>
        internal static void ClearEvents()
        {
            // Allocate new list instead of clearing because the old list can be being enumerated at this point
            updateFolderViewOperations = new List<object>(updateFolderViewOperations.Count);
        }

        /// <summary>
        /// Does nothing when the queue is empty, so the handler is never called with an empty
        /// batch. When the queue has items but no handler was declared for "updateFolderView", the
        /// Invoke call throws.
        /// </summary>
        internal static void FlashEvents()
        {
            if (updateFolderViewOperations.Count > 0)
            {
                // Frequently called this function is intended for reading of the list while function returns
                // leading to structure corruption because of asynchronous events processing
                // so new list should be allocated and previous one should not be cleared.
                // It's garbage-collector task to delete old one when there no more references

                List<object> oldUpdateFolderViewOperations = updateFolderViewOperations;
                // The swap comes before the Invoke call, so any operation queued while the handler
                // runs goes into the fresh list and waits for the next FlashEvents instead of
                // changing the batch being read.
                updateFolderViewOperations = new List<object>(oldUpdateFolderViewOperations.Count);
                OnUpdateFolderView.Invoke(null, oldUpdateFolderViewOperations);
            }
        }

        /// <summary>
        /// Receives a List&lt;object&gt; of operation objects as its argument, not a single event
        /// object.
        /// </summary>
        private static event EventHandler<object> OnUpdateFolderView;

        /// <summary>
        /// This and the methods below only queue an operation. Nothing reaches the handler until
        /// FlashEvents runs.
        /// </summary>
        internal static void RemoveElement(string htmlId)
        {
            updateFolderViewOperations.Add(new RemoveElementOperation(htmlId));
        }

        /// <summary>
        /// Queues the grid setup. The flag picks the orientation and is stored in the operation as
        /// given.
        /// </summary>
        internal static void StartGridView(bool horizontal)
        {
            updateFolderViewOperations.Add(new SetupFolderViewOperation(horizontal));
        }
        
        internal static void OpenMainFolder()
        {
            updateFolderViewOperations.Add(new OpenMainFolderOperation());
        }

        internal static void CloseMainFolder()
        {
            updateFolderViewOperations.Add(new CloseMainFolderOperation());
        }

        /// <summary>
        /// Carries the orientation together with the canvas length so the handler knows which
        /// dimension the length applies to.
        /// </summary>
        internal static void SetMainCanvasSize(bool horizontal, int canvasLength)
        {
            updateFolderViewOperations.Add(new SetMainCanvasSizeOperation(horizontal, canvasLength));
        }

        internal static void OpenSubFolder(CardTreeNodeWrap2 treeFolder)
        {
            updateFolderViewOperations.Add(new OpenSubFolderOperation(treeFolder));
        }

        /// <summary>
        /// The four class and style strings are stored unchanged; nothing here runs them through
        /// InStr or OutStr.
        /// </summary>
        internal static void CloseSubFolder(CardTreeNodeWrap2 treeFolder, string classForTreeFolder,
            string styleForTreeFolder, string styleForTreeFolderHeader,
            string styleForTreeFolderCanvas)
        {
            updateFolderViewOperations.Add(new CloseSubFolderOperation(treeFolder,
                classForTreeFolder, styleForTreeFolder, styleForTreeFolderHeader,
                styleForTreeFolderCanvas));
        }

        /// <summary>
        /// Queues an operation only when the node's layout is not marked valid or the item
        /// overflows. For example, IsLayoutValid true and overflown false queues nothing, while
        /// IsLayoutValid true and overflown true queues one operation.
        /// </summary>
        internal static void EnsureTreeItemElement(CardTreeNodeWrap2 treeItem, bool overflown)
        {
            if (!treeItem.CardTreeNode.IsLayoutValid || overflown)
                updateFolderViewOperations.Add(new EnsureTreeItemElementOperation(treeItem, overflown));
        }

        /// <summary>
        /// Canvas and header image names and their sizes and offsets all go into one operation, so
        /// the handler gets them together in a single batch entry.
        /// </summary>
        internal static void SetBookshelfProperties(CardTreeNodeWrap2 treeFolder,
            string canvasImage, int canvasWidth, int canvasHeight, int totalCanvasWidth,
            string headerImage, int headerLeft, int headerTop, int headerWidth, int headerHeight)
        {
            updateFolderViewOperations.Add(new SetBookshelfPropertiesOperation(treeFolder,
                canvasImage, canvasWidth, canvasHeight, totalCanvasWidth,
                headerImage, headerLeft, headerTop, headerWidth, headerHeight));
        }

        /// <summary>
        /// StartTreeView, the folder and item methods and EndTreeView all go into the same queue,
        /// so the handler sees them in the order the caller made the calls.
        /// </summary>
        internal static void StartTreeView()
        {
            updateFolderViewOperations.Add(new StartTreeViewOperation());
        }

        internal static void OpenTreeFolder(CardTreeNodeWrap2 treeFolder)
        {
            updateFolderViewOperations.Add(new OpenTreeFolderOperation(treeFolder));
        }

        internal static void CloseTreeFolder(CardTreeNodeWrap2 treeFolder)
        {
            updateFolderViewOperations.Add(new CloseTreeFolderOperation(treeFolder));
        }

        internal static void EnsureTreeItem(CardTreeNodeWrap2 treeItem)
        {
            updateFolderViewOperations.Add(new EnsureTreeItemOperation(treeItem));
        }

        internal static void EndTreeView()
        {
            updateFolderViewOperations.Add(new EndTreeViewOperation());
        }

        /// <summary>
        /// These events are private, so Declare is the only way to attach a handler to them. The
        /// methods below raise them directly instead of queuing.
        /// </summary>
        private static event EventHandler<object> OnClearMenu;

        private static event EventHandler<object> OnAddMenuItem;

        private static event EventHandler<object> OnShowMenu;

        private static event EventHandler<object> OnShiftSelectedElement;

        private static event EventHandler<object> OnFixElementPosition;

        private static event EventHandler<object> OnDragElement;

        private static event EventHandler<object> OnScrollFolderView;

        private static event EventHandler<object> OnSetScroll;

        private static event EventHandler<object> OnSelectionChanged;

        private static event EventHandler<object> OnClearDraggingPosition;

        private static event EventHandler<object> OnRemoveBooksFromDevice;

        private static event EventHandler<object> OnDeleteItems;

        private static event EventHandler<object> OnClearFolderPath;

        private static event EventHandler<object> OnAddFolderPathElement;

        private static event EventHandler<object> OnCompleteFolderPath;

        private static event EventHandler<object> OnSetWinControl;

        private static event EventHandler<object> OnInsertAdjacentHtml;

        private static event EventHandler<object> OnAddClass;

        private static event EventHandler<object> OnRemoveClass;

        private static event EventHandler<object> OnReplaceClass;

        private static event EventHandler<object> OnSetStyleProperty;

        private static event EventHandler<object> OnSetValue;

        private static event EventHandler<object> OnSetAttribute;

        private static event EventHandler<object> OnRemoveAttribute;

        private static event EventHandler<object> OnRestoreFocus;

        private static event EventHandler<object> OnFocus;

        private static event EventHandler<object> OnScrollIntoView;

        private static event EventHandler<object> OnProcessAll;

        private static event EventHandler<object> OnActivateAppBar;

        private static event EventHandler<object> OnUpdateAppBar;

        private static event EventHandler<object> OnNavigate;

        private static event EventHandler<object> OnShowOkMessage;

        private static event EventHandler<object> OnShowDialog;

        private static event EventHandler<object> OnShowCloudDialogIfInLibraryView;

        private static event EventHandler<object> OnActivateView;

        private static event EventHandler<object> OnDeactivateView;

        private static event EventHandler<object> OnSetAdViewer;

        /// <summary>
        /// The match on the code is exact and case-sensitive, and an unknown code is ignored with
        /// no error. Each call adds the handler to the event, so declaring the same handler twice
        /// makes it run twice on each raise.
        /// </summary>
        public static void Declare(string eventCode, EventHandler<object> handler)
        {
            switch (eventCode)
            {
                case "updateFolderView": OnUpdateFolderView += handler; break;
                case "clearMenu": OnClearMenu += handler; break;
                case "addMenuItem": OnAddMenuItem += handler; break;
                case "showMenu": OnShowMenu += handler; break;
                case "shiftSelectedElement": OnShiftSelectedElement += handler; break;
                case "fixElementPosition": OnFixElementPosition += handler; break;
                case "dragElement": OnDragElement += handler; break;
                case "scrollFolderView": OnScrollFolderView += handler; break;
                case "setScroll": OnSetScroll += handler; break;
                case "selectionChanged": OnSelectionChanged += handler; break;
                case "clearDraggingPosition": OnClearDraggingPosition += handler; break;
                case "removeBooksFromDevice": OnRemoveBooksFromDevice += handler; break;
                case "deleteItems": OnDeleteItems += handler; break;
                case "clearFolderPath": OnClearFolderPath += handler; break;
                case "addFolderPathElement": OnAddFolderPathElement += handler; break;
                case "completeFolderPath": OnCompleteFolderPath += handler; break;
                case "setWinControl": OnSetWinControl += handler; break;
                case "insertAdjacentHtml": OnInsertAdjacentHtml += handler; break;
                case "addClass": OnAddClass += handler; break;
                case "removeClass": OnRemoveClass += handler; break;
                case "replaceClass": OnReplaceClass += handler; break;
                case "setStyleProperty": OnSetStyleProperty += handler; break;
                case "setValue": OnSetValue += handler; break;
                case "setAttribute": OnSetAttribute += handler; break;
                case "removeAttribute": OnRemoveAttribute += handler; break;
                case "restoreFocus": OnRestoreFocus += handler; break;
                case "focus": OnFocus += handler; break;
                case "scrollIntoView": OnScrollIntoView += handler; break;
                case "processAll": OnProcessAll += handler; break;
                case "activateAppBar": OnActivateAppBar += handler; break;
                case "updateAppBar": OnUpdateAppBar += handler; break;
                case "navigate": OnNavigate += handler; break;
                case "showOkMessage": OnShowOkMessage += handler; break;
                case "showDialog": OnShowDialog += handler; break;
                case "showCloudDialogIfInLibraryView": OnShowCloudDialogIfInLibraryView += handler; break;
                case "activateView": OnActivateView += handler; break;
                case "deactivateView": OnDeactivateView += handler; break;
                case "setAdViewer": OnSetAdViewer += handler; break;
            }
        }

        /// <summary>
        /// Sends null as the event argument, as SelectionChanged, CompleteFolderPath and
        /// RestoreFocus do.
        /// </summary>
        internal static void ClearMenu()
        {
            OnClearMenu.Invoke(null, null);
        }

        /// <summary>
        /// A title is sent as a disabled item with an empty id, no target and all four parameter
        /// slots null.
        /// </summary>
        internal static void AddMenuTitle(string menuTitle)
        {
            OnAddMenuItem.Invoke(null, new AddMenuItemEvent(
                null, "", OutStr(menuTitle), false, true,
                null, null, null, null));
        }

        /// <summary>
        /// Built the same way as a title, but the text is OutStr(null), which is "". So the
        /// receiver gets a disabled item with empty text.
        /// </summary>
        internal static void AddMenuItemSeparator()
        {
            OnAddMenuItem.Invoke(null, new AddMenuItemEvent(
                null, "", OutStr(null), false, true,
                null, null, null, null));
        }

        /// <summary>
        /// Plain item: both selected and disabled are false and all four parameter slots are null.
        /// </summary>
        internal static void AddMenuItem(object targetObject, string menuItemId, string text)
        {
            OnAddMenuItem.Invoke(null, new AddMenuItemEvent(
                targetObject, menuItemId, OutStr(text), false, false,
                null, null, null, null));
        }

        /// <summary>
        /// The digit in the name is the count of parameters passed; the rest of the four slots are
        /// filled with null. For example, AddMenuItem1 sends parameter1, null, null, null.
        /// </summary>
        internal static void AddMenuItem1(object targetObject, string menuItemId,
            string text, object parameter1)
        {
            OnAddMenuItem.Invoke(null, new AddMenuItemEvent(
                targetObject, menuItemId, OutStr(text), false, false,
                parameter1, null, null, null));
        }

        internal static void AddMenuItem2(object targetObject, string menuItemId,
            string text, object parameter1, object parameter2)
        {
            OnAddMenuItem.Invoke(null, new AddMenuItemEvent(
                targetObject, menuItemId, OutStr(text), false, false,
                parameter1, parameter2, null, null));
        }

        internal static void AddMenuItem3(object targetObject, string menuItemId,
            string text, object parameter1, object parameter2, object parameter3)
        {
            OnAddMenuItem.Invoke(null, new AddMenuItemEvent(
                targetObject, menuItemId, OutStr(text), false, false,
                parameter1, parameter2, parameter3, null));
        }

        /// <summary>
        /// These overloads also let the caller set the selected and disabled flags; otherwise they
        /// fill the parameter slots the same way.
        /// </summary>
        internal static void AddMenuItem1(object targetObject, string menuItemId,
            string text, bool selected, bool disabled, object parameter1)
        {
            OnAddMenuItem.Invoke(null, new AddMenuItemEvent(
                targetObject, menuItemId, OutStr(text), selected, disabled,
                parameter1, null, null, null));
        }

        internal static void AddMenuItem2(object targetObject, string menuItemId,
            string text, bool selected, bool disabled, object parameter1, object parameter2)
        {
            OnAddMenuItem.Invoke(null, new AddMenuItemEvent(
                targetObject, menuItemId, OutStr(text), selected, disabled,
                parameter1, parameter2, null, null));
        }

        internal static void AddMenuItem3(object targetObject, string menuItemId,
            string text, bool selected, bool disabled,
            object parameter1, object parameter2, object parameter3)
        {
            OnAddMenuItem.Invoke(null, new AddMenuItemEvent(
                targetObject, menuItemId, OutStr(text), selected, disabled,
                parameter1, parameter2, parameter3, null));
        }

        /// <summary>
        /// The only form that fills all four parameter slots.
        /// </summary>
        internal static void AddMenuItem4(object targetObject, string menuItemId,
            string text, bool selected, bool disabled,
            object parameter1, object parameter2, object parameter3, object parameter4)
        {
            OnAddMenuItem.Invoke(null, new AddMenuItemEvent(targetObject, menuItemId,
                OutStr(text), selected, disabled, parameter1, parameter2, parameter3, parameter4));
        }

        /// <summary>
        /// Only the anchor id goes through OutStr. The two alignment strings are passed as given
        /// and can reach the handler as null.
        /// </summary>
        internal static void ShowMenu(object targetObject, string menuId,
            string anchorElementId, string alignHorizontal, string alignVertical)
        {
            OnShowMenu.Invoke(null,
                new ShowMenuEvent(targetObject, menuId,
                    OutStr(anchorElementId), alignHorizontal, alignVertical));
        }

        /// <summary>
        /// The element id stays an int here and in DragElement.
        /// </summary>
        internal static void ShiftSelectedElement(int elementId,
            bool horizontal, int crossShift)
        {
            OnShiftSelectedElement.Invoke(null,
                new ShiftSelectedElementEvent(elementId, horizontal, crossShift));
        }

        /// <summary>
        /// The int id is turned into its decimal text with ToString, because ElementEvent takes a
        /// string id as Focus and ProcessAll use it. For example, 42 is sent as "42".
        /// </summary>
        internal static void FixElementPosition(int elementId)
        {
            OnFixElementPosition.Invoke(null,
                new ElementEvent(elementId.ToString()));
        }

        internal static void DragElement(int elementId, int left, int top, int zIndex)
        {
            OnDragElement.Invoke(null,
                new DragElementEvent(elementId, left, top, zIndex));
        }

        /// <summary>
        /// The scroller is named by a string id, and the delta is passed through unchanged.
        /// </summary>
        internal static void ScrollFolderView(string scrollerId,
            bool horizontal, int scrollDelta)
        {
            OnScrollFolderView.Invoke(null,
                new ScrollFolderViewEvent(scrollerId, horizontal, scrollDelta));
        }

        internal static void SetScroll(string scrollerElementId,
            bool horizontal, int scrollValue)
        {
            OnSetScroll.Invoke(null,
                new SetScrollEvent(scrollerElementId, horizontal, scrollValue));
        }

        internal static void SelectionChanged()
        {
            OnSelectionChanged.Invoke(null, null);
        }

        /// <summary>
        /// Sends the tree node wrapper itself rather than an element id.
        /// </summary>
        internal static void ClearDraggingPosition(CardTreeNodeWrap2 folderMember)
        {
            OnClearDraggingPosition.Invoke(null,
                new FolderMemberEvent(folderMember));
        }

        /// <summary>
        /// Builds the same BookCommandEvent as DeleteItems. Only the event raised differs, so which
        /// handler runs depends on the method called.
        /// </summary>
        internal static void RemoveBooksFromDevice(string[] bookKeys)
        {
            OnRemoveBooksFromDevice.Invoke(null, new BookCommandEvent(bookKeys));
        }

        internal static void DeleteItems(string[] bookKeys)
        {
            OnDeleteItems.Invoke(null, new BookCommandEvent(bookKeys));
        }

        /// <summary>
        /// Each folder-path call raises its event at once, with no queue in between, so the handler
        /// gets clear, add and complete events in the order they are called.
        /// </summary>
        internal static void ClearFolderPath(FolderPathController folderPath, CardTreeNodeWrap2 rootFolder)
        {
            OnClearFolderPath.Invoke(null,
                new ClearFolderPathEvent2(folderPath, rootFolder));
        }

        /// <summary>
        /// Sends the folder together with a property code and value, a class name and display text
        /// for one path element.
        /// </summary>
        internal static void AddFolderPathElement(CardTreeNodeWrap2 folder,
            string propertyCode, string propertyValue, string className, string text)
        {
            OnAddFolderPathElement.Invoke(null,
                new AddFolderPathElementEvent(folder,
                propertyCode, propertyValue, className, text));
        }

        internal static void CompleteFolderPath()
        {
            OnCompleteFolderPath.Invoke(null, null);
        }

        /// <summary>
        /// The control object is passed on as given, keyed by the element id.
        /// </summary>
        internal static void SetWinControl(string elementId, object winControl)
        {
            OnSetWinControl.Invoke(null, new SetWinControlEvent(elementId, winControl));
        }

        /// <summary>
        /// The html string is passed through with no change.
        /// </summary>
        internal static void InsertAdjacentHtml(string elementId, string whereToInsert, string html)
        {
            OnInsertAdjacentHtml.Invoke(null, new InsertAdjacentHtmlEvent(elementId, whereToInsert, html));
        }

        internal static void AddClass(string htmlId, string className)
        {
            OnAddClass.Invoke(null, new AddClassEvent(htmlId, className));
        }

        internal static void RemoveClass(string htmlId, string className)
        {
            OnRemoveClass.Invoke(null, new AddClassEvent(htmlId, className));
        }

        /// <summary>
        /// Carries both the class to remove and the class to add in a single event.
        /// </summary>
        internal static void ReplaceClass(string htmlId, string removeClassName, string addClassName)
        {
            OnReplaceClass.Invoke(null, new ReplaceClassEvent(htmlId, removeClassName, addClassName));
        }

        internal static void SetStyleProperty(string elementId, string propertyName, string propertyValue)
        {
            OnSetStyleProperty.Invoke(null, new SetStylePropertyEvent(elementId, propertyName, propertyValue));
        }

        internal static void SetValue(string elementId, string value)
        {
            OnSetValue.Invoke(null, new SetValueEvent(elementId, value));
        }

        internal static void SetAttribute(string elementId, string attributeName, string attributeValue)
        {
            OnSetAttribute.Invoke(null, new SetAttributeEvent(elementId, attributeName, attributeValue));
        }

        internal static void RemoveAttribute(string elementId, string attributeName)
        {
            OnRemoveAttribute.Invoke(null, new RemoveAttributeEvent(elementId, attributeName));
        }

        internal static void RestoreFocus()
        {
            OnRestoreFocus.Invoke(null, null);
        }

        internal static void Focus(string elementId)
        {
            OnFocus.Invoke(null, new ElementEvent(elementId));
        }

        internal static void ScrollIntoView(string elementId, string edge)
        {
            OnScrollIntoView.Invoke(null, new ScrollIntoViewEvent(elementId, edge));
        }

        internal static void ProcessAll(string elementId)
        {
            OnProcessAll.Invoke(null, new ElementEvent(elementId));
        }

        /// <summary>
        /// Sends a new EventArgs instead of null, as UpdateAppBar, ActivateView, DectivateView and
        /// SetAdViewer do.
        /// </summary>
        internal static void ActivateAppBar()
        {
            OnActivateAppBar.Invoke(null, new EventArgs());
        }

        internal static void UpdateAppBar()
        {
            OnUpdateAppBar.Invoke(null, new EventArgs());
        }

        /// <summary>
        /// Passes the location, the state string and whether the user started the navigation to the
        /// handler as given.
        /// </summary>
        internal static void Navigate(string location, string state, bool userActivated)
        {
            OnNavigate.Invoke(null, new NavigateEvent(location, state, userActivated));
        }

        /// <summary>
        /// The message overloads take up to three arguments; slots not given are sent as null.
        /// </summary>
        internal static void ShowOkMessage(string messageResourceId)
        {
            OnShowOkMessage.Invoke(null, new ShowOkMessageEvent(messageResourceId, null, null, null));
        }

        internal static void ShowOkMessage(string messageResourceId, string messageArg)
        {
            OnShowOkMessage.Invoke(null, new ShowOkMessageEvent(messageResourceId, messageArg, null, null));
        }

        internal static void ShowOkMessage(string messageResourceId,
            string messageArg1, string messageArg2)
        {
            OnShowOkMessage.Invoke(null, new ShowOkMessageEvent(messageResourceId, messageArg1,
                messageArg2, null));
        }

        internal static void ShowOkMessage(string messageResourceId,
            string messageArg1, string messageArg2, string messageArg3)
        {
            OnShowOkMessage.Invoke(null, new ShowOkMessageEvent(messageResourceId, messageArg1,
                messageArg2, messageArg3));
        }

        internal static void ActivateView()
        {
            OnActivateView.Invoke(null, new EventArgs());
        }

        /// <summary>
        /// Raises the event declared under the code "deactivateView".
        /// </summary>
        internal static void DectivateView()
        {
            OnDeactivateView.Invoke(null, new EventArgs());
        }

        internal static void SetAdViewer()
        {
            OnSetAdViewer.Invoke(null, new EventArgs());
        }

        /// <summary>
        /// Describes up to three buttons, each with four strings: a resource id, an object name, a
        /// method name and a parameter. The shorter overloads below fill the unused button slots
        /// with nulls.
        /// </summary>
        internal static void ShowDialog(string messageResourceId, string messageArgument, bool addCancel,
            string buttonResourceId1, string objectName1, string methodName1, string parameter1,
            string buttonResourceId2, string objectName2, string methodName2, string parameter2,
            string buttonResourceId3, string objectName3, string methodName3, string parameter3)
        {
            OnShowDialog.Invoke(null, new ShowDialogEvent(messageResourceId, messageArgument, addCancel,
                buttonResourceId1, objectName1, methodName1, parameter1,
                buttonResourceId2, objectName2, methodName2, parameter2,
                buttonResourceId3, objectName3, methodName3, parameter3));
        }

        /// <summary>
        /// Two-button form: the third button's four strings are all null.
        /// </summary>
        internal static void ShowDialog(string messageResourceId, string messageArgument, bool addCancel,
            string buttonResourceId1, string objectName1, string methodName1, string parameter1,
            string buttonResourceId2, string objectName2, string methodName2, string parameter2)
        {
            OnShowDialog.Invoke(null, new ShowDialogEvent(messageResourceId, messageArgument, addCancel,
                buttonResourceId1, objectName1, methodName1, parameter1,
                buttonResourceId2, objectName2, methodName2, parameter2,
                null, null, null, null));
        }

        /// <summary>
        /// One-button form: the second and third buttons' eight strings are all null.
        /// </summary>
        internal static void ShowDialog(string messageResourceId, string messageArgument, bool addCancel,
            string buttonResourceId1, string objectName1, string methodName1, string parameter1)
        {
            OnShowDialog.Invoke(null, new ShowDialogEvent(messageResourceId, messageArgument, addCancel,
                buttonResourceId1, objectName1, methodName1, parameter1,
                null, null, null, null,
                null, null, null, null));
        }

        /// <summary>
        /// Passes only the count of books being downloaded.
        /// </summary>
        internal static void ShowCloudDialogIfInLibraryView(int downloadingBooksCount)
        {
            OnShowCloudDialogIfInLibraryView.Invoke(null,
                new ShowCloudDialogIfInLibraryViewEvent(downloadingBooksCount));
        }

        /// <summary>
        /// Appends html built from a template.
        /// {name} is replaced by the argument that follows name in args,
        /// {{key}} is replaced by the localized string for key.
        /// </summary>
        /// <param name="html">Builder to append to</param>
        /// <param name="template">String to build</param>
        /// <param name="args">Pairs of argument names and values.</param>
        internal static void AppendHtml(StringBuilder html, string template, params string[] args)
        {
            // Scan position in the template. Text between expressions is copied as is, and each
            // pass handles one expression.
            int currentPosition = 0;
            for (;;)
            {
                // Any '{' starts an expression; there is no escape for a literal brace. When no
                // '{' is left, the rest of the template is appended and the loop ends.
                int expressionStart = template.IndexOf('{', currentPosition);
                if (expressionStart < 0)
                {
                    html.Append(template.Substring(currentPosition, template.Length - currentPosition));
                    break;
                }

                // Copies the literal text that comes before the brace.
                html.Append(template.Substring(currentPosition, expressionStart - currentPosition));

                // A second '{' right after the first marks a {{key}} expression, and both braces
                // are skipped. A '{' as the template's last character makes this indexer throw
                // IndexOutOfRangeException.
                expressionStart++;
                bool partStart = template[expressionStart] == '{';
                if (partStart) expressionStart++;

                // The first '}' after the name ends it. If there is none, IndexOf returns -1, the
                // length becomes negative, and Substring throws ArgumentOutOfRangeException.
                int expressionEnd = template.IndexOf('}', expressionStart);
                string expressionPart = template.Substring(expressionStart, expressionEnd - expressionStart);

                // For {{key}}, expressionEnd is moved one further so the assignment at the end of
                // the loop skips both closing braces. For example, in "{{k}}", the name ends at 3,
                // expressionEnd becomes 4, and scanning resumes at 5.
                if (partStart)
                {
                    html.Append(LocalizationService.GetString(expressionPart));
                    expressionEnd++;
                }
                else
                {
                    // Names sit at even indexes and values right after them. The first matching
                    // name wins, so a duplicate name later in args is never used.
                    int i = 0;
                    for (i = 0; i < args.Length; i += 2)
                    {
                        if (args[i] == expressionPart)
                        {
                            html.Append(args[i + 1]);
                            break;
                        }
                    }

                    // i reaches args.Length only when the loop finished without a break, meaning
                    // no name matched. Trace: for "<b>{n}</b>" with args "n","5", the brace is at
                    // 3, the name "n" matches at i=0, "5" is appended, scanning resumes at 6, and
                    // the result is "<b>5</b>".
                    if (i >= args.Length)
                        throw new Exception("Argument '" + expressionPart + "' not found in " +
                            "the list of arguments");
                }

                // Resumes just past the closing brace. When it equals the template length, the
                // next IndexOf returns -1 and an empty tail is appended.
                currentPosition = expressionEnd + 1;
            }
        }

        /// <summary>
        /// Builds the text in a separate builder and inserts it at index 0 only after AppendHtml
        /// finishes, so existing content shifts right. If the template throws, html is left
        /// unchanged.
        /// </summary>
        internal static void PrependHtml(StringBuilder html, string template, params string[] args)
        {
            StringBuilder subHtml = new StringBuilder();
            AppendHtml(subHtml, template, args);
            html.Insert(0, subHtml.ToString());
        }
    }
}
