/*
 * Gives the bridge's operation and event classes their data as public read-only properties. A
 * getter-only auto-property can be set only during construction, so an event's data stays as it
 * was when fired; ZIndex alone reads a private field. The host prints every public property of a
 * payload by reflection, reads TreeFolder and TreeItem to print HTML, calls dialog buttons through
 * the ShowDialogEvent names, and runs menu items through AddMenuItemEvent.
 */
namespace Scriptorium
{
    // The data halves of the operation and event classes in HtmlBridgeEvents.cs: what their constructors store,
    // read by the interface when it handles an event.

    internal sealed partial class RemoveElementOperation
    {
        public string ElementId { get; }
    }

    internal sealed partial class SetupFolderViewOperation
    {
        public bool Horizontal { get; }
    }

    internal sealed partial class SetMainCanvasSizeOperation
    {
        public bool Horizontal { get; }
        public int CanvasLength { get; }
    }

    internal sealed partial class OpenSubFolderOperation
    {
        /// <summary>
        /// The host prints this folder's subfolder HTML beneath the operation.
        /// </summary>
        public CardTreeNodeWrap2 TreeFolder { get; }
    }

    internal sealed partial class CloseSubFolderOperation
    {
        public CardTreeNodeWrap2 TreeFolder { get; }
        public string ClassForTreeFolder { get; }
        public string StyleForTreeFolder { get; }
        public string StyleForTreeFolderHeader { get; }
        public string StyleForTreeFolderCanvas { get; }
    }

    internal sealed partial class EnsureTreeItemElementOperation
    {
        /// <summary>
        /// The host prints this item's HTML beneath the operation while its HtmlElementId is still
        /// 0.
        /// </summary>
        public CardTreeNodeWrap2 TreeItem { get; }
        public bool Overflown { get; }
    }

    internal sealed partial class SetBookshelfPropertiesOperation
    {
        public CardTreeNodeWrap2 TreeFolder { get; }
        public string CanvasImage { get; }
        public int CanvasWidth { get; }
        public int CanvasHeight { get; }
        public int TotalCanvasWidth { get; }
        public string HeaderImage { get; }
        public int HeaderLeft { get; }
        public int HeaderTop { get; }
        public int HeaderWidth { get; }
        public int HeaderHeight { get; }
    }

    internal sealed partial class OpenTreeFolderOperation
    {
        /// <summary>
        /// Handled by the host in the same way as OpenSubFolderOperation.TreeFolder.
        /// </summary>
        public CardTreeNodeWrap2 TreeFolder { get; }
    }

    internal sealed partial class CloseTreeFolderOperation
    {
        public CardTreeNodeWrap2 TreeFolder { get; }
    }

    internal sealed partial class EnsureTreeItemOperation
    {
        /// <summary>
        /// Handled by the host in the same way as EnsureTreeItemElementOperation.TreeItem.
        /// </summary>
        public CardTreeNodeWrap2 TreeItem { get; }
    }

    internal sealed partial class AddMenuItemEvent
    {
        /// <summary>
        /// The menu command calls, on this object, the method whose name is MenuItemId.
        /// </summary>
        public object TargetObject { get; }
        public string MenuItemId { get; }
        public string Text { get; }
        public bool Selected { get; }
        public bool Disabled { get; }
        /// <summary>
        /// Passed in this order to that method, as many of the four as the first method by that
        /// name takes.
        /// </summary>
        public object Parameter1 { get; }
        public object Parameter2 { get; }
        public object Parameter3 { get; }
        public object Parameter4 { get; }
    }

    internal sealed partial class ShowMenuEvent
    {
        public object TargetObject { get; }
        public string MenuId { get; }
        public string AnchorElementId { get; }
        public string AlignHorizontal { get; }
        public string AlignVertical { get; }
    }

    internal sealed partial class ShiftSelectedElementEvent
    {
        /// <summary>
        /// An int here but a string in most other events, so the host prints it bare where the
        /// others print quoted.
        /// </summary>
        public int ElementId { get; }
        public bool Horizontal { get; }
        public int CrossShift { get; }
    }

    internal sealed partial class DragElementEvent
    {
        public int ElementId { get; }
        public int Left { get; }
        public int Top { get; }
        /// <summary>
        /// Not readonly, unlike the getter-only properties, so code in this class can change it
        /// after construction; the host's listing shows it only through ZIndex.
        /// </summary>
        private int zIndex;
        public int ZIndex { get { return this.zIndex; } }
    }

    internal sealed partial class ScrollFolderViewEvent
    {
        public string ElementId { get; }
        public bool Horizontal { get; }
        public int ScrollDelta { get; }
    }

    internal sealed partial class SetScrollEvent
    {
        public string ElementId { get; }
        public bool Horizontal { get; }
        public int ScrollValue { get; }
    }

    internal sealed partial class ElementEvent
    {
        public string ElementId { get; }
    }

    internal sealed partial class FolderMemberEvent
    {
        /// <summary>
        /// Printed by the host as folder(...) or book(...) with its element id.
        /// </summary>
        public CardTreeNodeWrap2 FolderMember { get; }
    }

    internal sealed partial class BookCommandEvent
    {
        /// <summary>
        /// Printed by the host as a list of quoted keys.
        /// </summary>
        public string[] BookKeys { get; }
    }

    internal sealed partial class ClearFolderPathEvent2
    {
        public FolderPathController FolderPath { get; }
        public CardTreeNodeWrap2 RootFolder { get; }
    }

    internal sealed partial class AddFolderPathElementEvent
    {
        public CardTreeNodeWrap2 Folder { get; }
        public string PropertyCode { get; }
        public string PropertyValue { get; }
        public string ClassName { get; }
        public string Text { get; }
    }

    internal sealed partial class SetWinControlEvent
    {
        public string ElementId { get; }
        public object WinControl { get; }
    }

    internal sealed partial class InsertAdjacentHtmlEvent
    {
        public string ElementId { get; }
        public string WhereToInsert { get; }
        public string Html { get; }
    }

    internal sealed partial class AddClassEvent
    {
        public string ElementId { get; }
        public string ClassName { get; }
    }

    internal sealed partial class ReplaceClassEvent
    {
        public string ElementId { get; }
        public string RemoveClassName { get; }
        public string AddClassName { get; }
    }

    internal sealed partial class SetStylePropertyEvent
    {
        public string ElementId { get; }
        public string PropertyName { get; }
        public string PropertyValue { get; }
    }

    internal sealed partial class SetValueEvent
    {
        public string ElementId { get; }
        public string Value { get; }
    }

    internal sealed partial class SetAttributeEvent
    {
        public string ElementId { get; }
        public string AttributeName { get; }
        public string AttributeValue { get; }
    }

    internal sealed partial class RemoveAttributeEvent
    {
        public string ElementId { get; }
        public string AttributeName { get; }
    }

    internal sealed partial class ScrollIntoViewEvent
    {
        public string ElementId { get; }
        public string Edge { get; }
    }

    internal sealed partial class NavigateEvent
    {
        public string Location { get; }
        public string State { get; }
        public bool UserActivated { get; }
    }

    internal sealed partial class ShowOkMessageEvent
    {
        public string MessageResourceId { get; }
        public string MessageArg1 { get; }
        public string MessageArg2 { get; }
        public string MessageArg3 { get; }
    }

    internal sealed partial class ShowDialogEvent
    {
        public string MessageResourceId { get; }
        public string MessageArgument { get; }
        public bool AddCancel { get; }
        public string ButtonResourceId1 { get; }
        /// <summary>
        /// The press command looks this name up as a script variable first, then as a class.
        /// </summary>
        public string ObjectName1 { get; }
        /// <summary>
        /// An empty method name makes the button do nothing when pressed.
        /// </summary>
        public string MethodName1 { get; }
        /// <summary>
        /// Passed as the only argument when the method takes exactly one parameter, and left out
        /// otherwise.
        /// </summary>
        public string Parameter1 { get; }
        public string ButtonResourceId2 { get; }
        public string ObjectName2 { get; }
        public string MethodName2 { get; }
        public string Parameter2 { get; }
        public string ButtonResourceId3 { get; }
        public string ObjectName3 { get; }
        public string MethodName3 { get; }
        public string Parameter3 { get; }
    }

    internal sealed partial class ShowCloudDialogIfInLibraryViewEvent
    {
        public int DownloadingBooksCount { get; }
    }
}
