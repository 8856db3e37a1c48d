/*
 * Declares small Windows Runtime classes that each carry one command's arguments as plain values.
 * The classes named ...Operation expose a fixed integer Op code, and those named ...Event carry
 * only data, with two of them exposing their own type name as Operation. Each class has a public
 * parameterless constructor for runtime activation. Where a class has data, an internal
 * constructor fills every property in one step; only ClearFolderPathEvent2 has a public argument
 * constructor, registered through a factory interface. Some string arguments pass through
 * HtmlBridge.OutStr before being stored, while ids, names and codes are kept as given.
 */
namespace Scriptorium
{
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class RemoveElementOperation : IRemoveElementOperationClass
    {
        /// <summary>
        /// The empty public constructor is what the ActivatableAttribute(0x01000000) registration
        /// exposes to Windows Runtime callers, and it assigns nothing, so an object made this way
        /// holds no id from this code.
        /// </summary>
        public RemoveElementOperation()
        {
        }
        /// <summary>
        /// Internal, so only code in this assembly can build a remove request with its target id in
        /// one step.
        /// </summary>
        internal RemoveElementOperation(string elementId)
        {
            // The id is stored without OutStr, as is every element id in these classes.
            ElementId = elementId;
        }
        /// <summary>
        /// Op is constant per class, not per instance: every RemoveElementOperation reports 2
        /// whatever id it holds, so the code alone tells which kind of request an object is.
        /// </summary>
        public int Op
        {
            get
            {
                return 0x2;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class SetupFolderViewOperation : ISetupFolderViewOperationClass
    {
        public SetupFolderViewOperation()
        {
        }
        /// <summary>
        /// The orientation travels as a bool rather than an enum, so true and false are the only
        /// two cases a reader of Horizontal must handle.
        /// </summary>
        internal SetupFolderViewOperation(bool horizontal)
        {
            Horizontal = horizontal;
        }
        public int Op
        {
            get
            {
                // 0x3 is 3. The folder and canvas requests take the consecutive codes 2 through
                // 0xa, which is 10, so a new request in this group needs a code not already used
                // in these classes.
                return 0x3;
            }
        }
    }
    /// <summary>
    /// Unlike most classes here, this one is not partial and has no data: the request is fully
    /// described by its type and Op code 4, so only the parameterless constructor exists.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed class OpenMainFolderOperation : IOpenMainFolderOperationClass
    {
        public OpenMainFolderOperation()
        {
        }
        public int Op
        {
            get
            {
                return 0x4;
            }
        }
    }
    /// <summary>
    /// Same shape as OpenMainFolderOperation, with no payload; the two are told apart only by type
    /// and by Op 5 instead of 4.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed class CloseMainFolderOperation : ICloseMainFolderOperationClass
    {
        public CloseMainFolderOperation()
        {
        }
        public int Op
        {
            get
            {
                return 0x5;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class SetMainCanvasSizeOperation : ISetMainCanvasSizeOperationClass
    {
        public SetMainCanvasSizeOperation()
        {
        }
        /// <summary>
        /// Both values are stored as given. Nothing here checks that canvasLength is positive, so a
        /// zero or negative length reaches the reader of this object unchanged.
        /// </summary>
        internal SetMainCanvasSizeOperation(bool horizontal, int canvasLength)
        {
            Horizontal = horizontal;
            CanvasLength = canvasLength;
        }
        public int Op
        {
            get
            {
                return 0x6;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class OpenSubFolderOperation : IOpenSubFolderOperationClass
    {
        public OpenSubFolderOperation()
        {
        }
        /// <summary>
        /// The folder node is stored as passed, with no null check. The same CardTreeNodeWrap2 type
        /// is carried by the subfolder, tree folder, tree item and bookshelf requests in this
        /// namespace.
        /// </summary>
        internal OpenSubFolderOperation(Scriptorium.CardTreeNodeWrap2 treeFolder)
        {
            TreeFolder = treeFolder;
        }
        public int Op
        {
            get
            {
                return 0x7;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class CloseSubFolderOperation : ICloseSubFolderOperationClass
    {
        public CloseSubFolderOperation()
        {
        }
        /// <summary>
        /// Takes the closed folder plus one class name and three style strings, for the folder, its
        /// header and its canvas. Unlike the value in SetStylePropertyEvent, none of these strings
        /// goes through OutStr.
        /// </summary>
        internal CloseSubFolderOperation(Scriptorium.CardTreeNodeWrap2 treeFolder, string classForTreeFolder, string styleForTreeFolder, string styleForTreeFolderHeader, string styleForTreeFolderCanvas)
        {
            TreeFolder = treeFolder;
            ClassForTreeFolder = classForTreeFolder;
            StyleForTreeFolder = styleForTreeFolder;
            StyleForTreeFolderHeader = styleForTreeFolderHeader;
            StyleForTreeFolderCanvas = styleForTreeFolderCanvas;
        }
        public int Op
        {
            get
            {
                return 0x8;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class EnsureTreeItemElementOperation : IEnsureTreeItemElementOperationClass
    {
        public EnsureTreeItemElementOperation()
        {
        }
        /// <summary>
        /// Carries the item node and the Overflown flag together, so a single request with Op 9
        /// covers both the overflown and the non-overflown case.
        /// </summary>
        internal EnsureTreeItemElementOperation(Scriptorium.CardTreeNodeWrap2 treeItem, bool overflown)
        {
            TreeItem = treeItem;
            Overflown = overflown;
        }
        public int Op
        {
            get
            {
                return 0x9;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class SetBookshelfPropertiesOperation : ISetBookshelfPropertiesOperationClass
    {
        public SetBookshelfPropertiesOperation()
        {
        }
        /// <summary>
        /// Ten arguments in one request: two image strings and eight integers, stored in the order
        /// given. The image strings are not passed through OutStr. No size is range checked, so
        /// zero or negative widths and heights reach the reader as they are.
        /// </summary>
        internal SetBookshelfPropertiesOperation(Scriptorium.CardTreeNodeWrap2 treeFolder, string canvasImage, int canvasWidth, int canvasHeight, int totalCanvasWidth, string headerImage, int headerLeft, int headerTop, int headerWidth, int headerHeight)
        {
            TreeFolder = treeFolder;
            CanvasImage = canvasImage;
            CanvasWidth = canvasWidth;
            CanvasHeight = canvasHeight;
            TotalCanvasWidth = totalCanvasWidth;
            HeaderImage = headerImage;
            HeaderLeft = headerLeft;
            HeaderTop = headerTop;
            HeaderWidth = headerWidth;
            HeaderHeight = headerHeight;
        }
        public int Op
        {
            get
            {
                // 0xa is 10, the highest code in the first group; the tree view requests start
                // again at 0x65, which is 101.
                return 0xa;
            }
        }
    }
    /// <summary>
    /// Carries no data and the first tree view code, 0x65 (101). The tree view requests run from
    /// 0x65 to 0x69 (101 to 105), and EndTreeViewOperation, also without data, has the last code.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed class StartTreeViewOperation : IStartTreeViewOperationClass
    {
        public StartTreeViewOperation()
        {
        }
        public int Op
        {
            get
            {
                return 0x65;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class OpenTreeFolderOperation : IOpenTreeFolderOperationClass
    {
        public OpenTreeFolderOperation()
        {
        }
        /// <summary>
        /// Same payload as OpenSubFolderOperation, a single folder node, but with code 0x66 (102)
        /// instead of 7, so the two can be told apart only by type and Op.
        /// </summary>
        internal OpenTreeFolderOperation(Scriptorium.CardTreeNodeWrap2 treeFolder)
        {
            TreeFolder = treeFolder;
        }
        public int Op
        {
            get
            {
                return 0x66;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class CloseTreeFolderOperation : ICloseTreeFolderOperationClass
    {
        public CloseTreeFolderOperation()
        {
        }
        /// <summary>
        /// Unlike CloseSubFolderOperation, which also takes a class name and three style strings,
        /// this close request carries only the folder node.
        /// </summary>
        internal CloseTreeFolderOperation(Scriptorium.CardTreeNodeWrap2 treeFolder)
        {
            TreeFolder = treeFolder;
        }
        public int Op
        {
            get
            {
                return 0x67;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class EnsureTreeItemOperation : IEnsureTreeItemOperationClass
    {
        public EnsureTreeItemOperation()
        {
        }
        /// <summary>
        /// Carries the item node without the Overflown flag that EnsureTreeItemElementOperation
        /// adds; its code 0x68 is 104, against 9 for that class.
        /// </summary>
        internal EnsureTreeItemOperation(Scriptorium.CardTreeNodeWrap2 treeItem)
        {
            TreeItem = treeItem;
        }
        public int Op
        {
            get
            {
                return 0x68;
            }
        }
    }
    /// <summary>
    /// No data and code 0x69 (105), the highest Op value among these classes.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed class EndTreeViewOperation : IEndTreeViewOperationClass
    {
        public EndTreeViewOperation()
        {
        }
        public int Op
        {
            get
            {
                return 0x69;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class AddMenuItemEvent : IAddMenuItemEventClass
    {
        /// <summary>
        /// Event classes have no Op property; the class type alone marks what kind of event an
        /// object is.
        /// </summary>
        public AddMenuItemEvent()
        {
        }
        /// <summary>
        /// The four parameters are typed object and stored untouched, as are MenuItemId and Text.
        /// None of them goes through OutStr, unlike the text of AddFolderPathElementEvent.
        /// </summary>
        internal AddMenuItemEvent(object targetObject, string menuItemId, string text, bool selected, bool disabled, object parameter1, object parameter2, object parameter3, object parameter4)
        {
            TargetObject = targetObject;
            MenuItemId = menuItemId;
            Text = text;
            Selected = selected;
            Disabled = disabled;
            Parameter1 = parameter1;
            Parameter2 = parameter2;
            Parameter3 = parameter3;
            Parameter4 = parameter4;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class ShowMenuEvent : IShowMenuEventClass
    {
        public ShowMenuEvent()
        {
        }
        /// <summary>
        /// The anchor id and both alignment values are free strings rather than enums, so nothing
        /// here restricts them to a fixed set; all are stored as given.
        /// </summary>
        internal ShowMenuEvent(object targetObject, string menuId, string anchorElementId, string alignHorizontal, string alignVertical)
        {
            TargetObject = targetObject;
            MenuId = menuId;
            AnchorElementId = anchorElementId;
            AlignHorizontal = alignHorizontal;
            AlignVertical = alignVertical;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class ShiftSelectedElementEvent : IShiftSelectedElementEventClass
    {
        public ShiftSelectedElementEvent()
        {
        }
        /// <summary>
        /// Here the element id is an int, while most other events take it as a string. Code that
        /// reads ElementId must therefore use the type of the particular class it holds.
        /// </summary>
        internal ShiftSelectedElementEvent(int elementId, bool horizontal, int crossShift)
        {
            ElementId = elementId;
            Horizontal = horizontal;
            CrossShift = crossShift;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class DragElementEvent : IDragElementEventClass
    {
        public DragElementEvent()
        {
        }
        /// <summary>
        /// The this qualifier is needed because the parameter has the same name as the member.
        /// Without it the assignment would set the parameter to itself and leave the member unset.
        /// </summary>
        internal DragElementEvent(int elementId, int left, int top, int zIndex)
        {
            ElementId = elementId;
            Left = left;
            Top = top;
            this.zIndex = zIndex;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class ScrollFolderViewEvent : IScrollFolderViewEventClass
    {
        public ScrollFolderViewEvent()
        {
        }
        /// <summary>
        /// The scrollerId argument is stored in ElementId, so readers find the scroller under the
        /// same name used by the other events. scrollDelta is stored as given, negative values
        /// included.
        /// </summary>
        internal ScrollFolderViewEvent(string scrollerId, bool horizontal, int scrollDelta)
        {
            ElementId = scrollerId;
            Horizontal = horizontal;
            ScrollDelta = scrollDelta;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class SetScrollEvent : ISetScrollEventClass
    {
        public SetScrollEvent()
        {
        }
        /// <summary>
        /// Same shape as ScrollFolderViewEvent, with a scroller id, an orientation flag and an int,
        /// but the int is stored as ScrollValue instead of ScrollDelta.
        /// </summary>
        internal SetScrollEvent(string scrollerElementId, bool horizontal, int scrollValue)
        {
            ElementId = scrollerElementId;
            Horizontal = horizontal;
            ScrollValue = scrollValue;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class ElementEvent : IElementEventClass
    {
        public ElementEvent()
        {
        }
        /// <summary>
        /// The most general event here: only an element id, stored without conversion.
        /// </summary>
        internal ElementEvent(string elementId)
        {
            ElementId = elementId;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class FolderMemberEvent : IFolderMemberEventClass
    {
        public FolderMemberEvent()
        {
        }
        /// <summary>
        /// Carries one folder member node, stored as passed with no null check.
        /// </summary>
        internal FolderMemberEvent(Scriptorium.CardTreeNodeWrap2 folderMember)
        {
            FolderMember = folderMember;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class BookCommandEvent : IBookCommandEventClass
    {
        public BookCommandEvent()
        {
        }
        /// <summary>
        /// No check is made here for a null or empty array; whatever the caller passes becomes
        /// BookKeys.
        /// </summary>
        internal BookCommandEvent(string[] bookKeys)
        {
            BookKeys = bookKeys;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(typeof(Scriptorium.IClearFolderPathEventFactory), 0x01000000)]
    internal sealed partial class ClearFolderPathEvent2 : IClearFolderPathEventClass
    {
        public ClearFolderPathEvent2()
        {
        }
        /// <summary>
        /// The only public argument constructor. The second ActivatableAttribute names
        /// IClearFolderPathEventFactory, through which Windows Runtime callers can create this
        /// event with a folder path and a root folder. The In attributes mark both as input-only
        /// for marshaling.
        /// </summary>
        public ClearFolderPathEvent2([System.Runtime.InteropServices.In] Scriptorium.FolderPathController folderPath, [System.Runtime.InteropServices.In] Scriptorium.CardTreeNodeWrap2 rootFolder)
        {
            FolderPath = folderPath;
            RootFolder = rootFolder;
        }
        public string Operation
        {
            get
            {
                // Returns the runtime type name. Because the class is sealed, the value is always
                // "ClearFolderPathEvent2", digit included, so renaming the class changes the
                // string that any reader compares against.
                return this.GetType().Name;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class AddFolderPathElementEvent : IAddFolderPathElementEventClass
    {
        public AddFolderPathElementEvent()
        {
        }
        /// <summary>
        /// PropertyCode is kept as given, while PropertyValue, ClassName and Text go through
        /// HtmlBridge.OutStr first. Any new string argument has to be placed deliberately in one of
        /// these two groups.
        /// </summary>
        internal AddFolderPathElementEvent(Scriptorium.CardTreeNodeWrap2 folder, string propertyCode, string propertyValue, string className, string text)
        {
            Folder = folder;
            PropertyCode = propertyCode;
            PropertyValue = Scriptorium.HtmlBridge.OutStr(propertyValue);
            ClassName = Scriptorium.HtmlBridge.OutStr(className);
            Text = Scriptorium.HtmlBridge.OutStr(text);
        }
        public string Operation
        {
            get
            {
                // Works like ClearFolderPathEvent2.Operation; for this sealed class the value is
                // always "AddFolderPathElementEvent".
                return this.GetType().Name;
            }
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class SetWinControlEvent : ISetWinControlEventClass
    {
        public SetWinControlEvent()
        {
        }
        /// <summary>
        /// The control is held as a plain object, so a value of any type can be attached to the
        /// element id; nothing here checks it.
        /// </summary>
        internal SetWinControlEvent(string elementId, object winControl)
        {
            ElementId = elementId;
            WinControl = winControl;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class InsertAdjacentHtmlEvent : IInsertAdjacentHtmlEventClass
    {
        public InsertAdjacentHtmlEvent()
        {
        }
        /// <summary>
        /// The html fragment and the position string are stored as they are, without OutStr, unlike
        /// the values in SetValueEvent and SetAttributeEvent. whereToInsert is not checked against
        /// any set of positions.
        /// </summary>
        internal InsertAdjacentHtmlEvent(string elementId, string whereToInsert, string html)
        {
            ElementId = elementId;
            WhereToInsert = whereToInsert;
            Html = html;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class AddClassEvent : IAddClassEventClass
    {
        public AddClassEvent()
        {
        }
        /// <summary>
        /// Stores an id and one class name, with neither converted.
        /// </summary>
        internal AddClassEvent(string elementId, string className)
        {
            ElementId = elementId;
            ClassName = className;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class ReplaceClassEvent : IReplaceClassEventClass
    {
        public ReplaceClassEvent()
        {
        }
        /// <summary>
        /// Carries both class names in one event, so the removal and the addition travel together.
        /// Either name may be any string, including an empty one.
        /// </summary>
        internal ReplaceClassEvent(string elementId, string removeClassName, string addClassName)
        {
            ElementId = elementId;
            RemoveClassName = removeClassName;
            AddClassName = addClassName;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class SetStylePropertyEvent : ISetStylePropertyEventClass
    {
        public SetStylePropertyEvent()
        {
        }
        /// <summary>
        /// Only the value passes through OutStr; the element id and the property name are kept as
        /// given.
        /// </summary>
        internal SetStylePropertyEvent(string elementId, string propertyName, string propertyValue)
        {
            ElementId = elementId;
            PropertyName = propertyName;
            PropertyValue = Scriptorium.HtmlBridge.OutStr(propertyValue);
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class SetValueEvent : ISetValueEventClass
    {
        public SetValueEvent()
        {
        }
        /// <summary>
        /// The value goes through OutStr before it is stored, following the same rule as the style
        /// and attribute values.
        /// </summary>
        internal SetValueEvent(string elementId, string value)
        {
            ElementId = elementId;
            Value = Scriptorium.HtmlBridge.OutStr(value);
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class SetAttributeEvent : ISetAttributeEventClass
    {
        public SetAttributeEvent()
        {
        }
        /// <summary>
        /// As in SetStylePropertyEvent, only the value is passed through OutStr, and the id and the
        /// attribute name stay as given.
        /// </summary>
        internal SetAttributeEvent(string elementId, string attributeName, string attributeValue)
        {
            ElementId = elementId;
            AttributeName = attributeName;
            AttributeValue = Scriptorium.HtmlBridge.OutStr(attributeValue);
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class RemoveAttributeEvent : IRemoveAttributeEventClass
    {
        public RemoveAttributeEvent()
        {
        }
        /// <summary>
        /// Only an id and a name travel here, and neither goes through OutStr, matching the rule
        /// that ids and names are kept as given.
        /// </summary>
        internal RemoveAttributeEvent(string elementId, string attributeName)
        {
            ElementId = elementId;
            AttributeName = attributeName;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class ScrollIntoViewEvent : IScrollIntoViewEventClass
    {
        public ScrollIntoViewEvent()
        {
        }
        /// <summary>
        /// Edge is a free string, and nothing here limits which values it may take.
        /// </summary>
        internal ScrollIntoViewEvent(string elementId, string edge)
        {
            ElementId = elementId;
            Edge = edge;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class NavigateEvent : INavigateEventClass
    {
        public NavigateEvent()
        {
        }
        /// <summary>
        /// Both location and state go through OutStr, while UserActivated is stored as a plain
        /// bool.
        /// </summary>
        internal NavigateEvent(string location, string state, bool userActivated)
        {
            Location = Scriptorium.HtmlBridge.OutStr(location);
            State = Scriptorium.HtmlBridge.OutStr(state);
            UserActivated = userActivated;
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class ShowOkMessageEvent : IShowOkMessageEventClass
    {
        public ShowOkMessageEvent()
        {
        }
        /// <summary>
        /// The resource id is stored as given, while the three message arguments go through OutStr.
        /// Arguments a caller does not need are still converted and stored, whatever OutStr yields
        /// for them.
        /// </summary>
        internal ShowOkMessageEvent(string messageResourceId, string messageArg1, string messageArg2, string messageArg3)
        {
            MessageResourceId = messageResourceId;
            MessageArg1 = Scriptorium.HtmlBridge.OutStr(messageArg1);
            MessageArg2 = Scriptorium.HtmlBridge.OutStr(messageArg2);
            MessageArg3 = Scriptorium.HtmlBridge.OutStr(messageArg3);
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class ShowDialogEvent : IShowDialogEventClass
    {
        public ShowDialogEvent()
        {
        }
        /// <summary>
        /// Describes up to three buttons, each with a resource id, an object name, a method name
        /// and a parameter. Every string here, the message resource id included, goes through
        /// OutStr, unlike ShowOkMessageEvent, which keeps its resource id as given. AddCancel is
        /// the only value stored unchanged.
        /// </summary>
        internal ShowDialogEvent(string messageResourceId, string messageArgument, bool addCancel, string buttonResourceId1, string objectName1, string methodName1, string parameter1, string buttonResourceId2, string objectName2, string methodName2, string parameter2, string buttonResourceId3, string objectName3, string methodName3, string parameter3)
        {
            MessageResourceId = Scriptorium.HtmlBridge.OutStr(messageResourceId);
            MessageArgument = Scriptorium.HtmlBridge.OutStr(messageArgument);
            AddCancel = addCancel;
            ButtonResourceId1 = Scriptorium.HtmlBridge.OutStr(buttonResourceId1);
            ObjectName1 = Scriptorium.HtmlBridge.OutStr(objectName1);
            MethodName1 = Scriptorium.HtmlBridge.OutStr(methodName1);
            Parameter1 = Scriptorium.HtmlBridge.OutStr(parameter1);
            ButtonResourceId2 = Scriptorium.HtmlBridge.OutStr(buttonResourceId2);
            ObjectName2 = Scriptorium.HtmlBridge.OutStr(objectName2);
            MethodName2 = Scriptorium.HtmlBridge.OutStr(methodName2);
            Parameter2 = Scriptorium.HtmlBridge.OutStr(parameter2);
            ButtonResourceId3 = Scriptorium.HtmlBridge.OutStr(buttonResourceId3);
            ObjectName3 = Scriptorium.HtmlBridge.OutStr(objectName3);
            MethodName3 = Scriptorium.HtmlBridge.OutStr(methodName3);
            Parameter3 = Scriptorium.HtmlBridge.OutStr(parameter3);
        }
    }
    [System.Runtime.CompilerServices.SpecialName]
    [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute(0x01000000)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x01000000)]
    internal sealed partial class ShowCloudDialogIfInLibraryViewEvent : IShowCloudDialogIfInLibraryViewEventClass
    {
        public ShowCloudDialogIfInLibraryViewEvent()
        {
        }
        /// <summary>
        /// Only the count is stored, and a zero or negative count is accepted as it is.
        /// </summary>
        internal ShowCloudDialogIfInLibraryViewEvent(int downloadingBooksCount)
        {
            DownloadingBooksCount = downloadingBooksCount;
        }
    }
} // namespace Scriptorium
