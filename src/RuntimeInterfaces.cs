/*
 * Declares the Scriptorium interfaces: a long run of empty marker interfaces and one working
 * contract, IInflator. The empty ones require no members of a class that lists them, so declaring
 * or dropping one adds no method to implement. IInflator works on a ByteSpan in two calls. One
 * returns an int length for the span. The other copies bytes into a buffer that the caller
 * supplies, at a position the caller passes by reference.
 */
namespace Scriptorium
{
    // The runtime class, static and factory interfaces that the component's classes name in their
    // declarations and attributes. They declare no members: the interface reached the classes directly.

    internal interface IAddClassEventClass { }
    /// <summary>
    /// Like every interface from here through IStartTreeViewOperationClass, this one has an empty
    /// body, so a class can name it in its declaration at no cost.
    /// </summary>
    internal interface IAddFolderPathElementEventClass { }
    internal interface IAddMenuItemEventClass { }
    internal interface IBookCommandEventClass { }
    internal interface IBookManifestClass { }
    internal interface ICardTreeEventClass { }
    internal interface ICardTreeSelectionClass { }
    internal interface ICardWrapClass { }
    internal interface IClearFolderPathEventClass { }
    internal interface IClearFolderPathEventFactory { }
    internal interface ICloseMainFolderOperationClass { }
    internal interface ICloseSubFolderOperationClass { }
    internal interface ICloseTreeFolderOperationClass { }
    internal interface IDragElementEventClass { }
    internal interface IElementEventClass { }
    internal interface IEndTreeViewOperationClass { }
    internal interface IEnsureTreeItemElementOperationClass { }
    internal interface IEnsureTreeItemOperationClass { }
    internal interface IFolderMemberEventClass { }
    internal interface IFolderPathClass { }
    internal interface IGenresClass { }
    internal interface IInsertAdjacentHtmlEventClass { }
    internal interface IMruListClass { }
    internal interface IMruListStatic { }
    internal interface INavigateEventClass { }
    internal interface IOpdsRegistryViewClass { }
    internal interface IOpdsSourceViewClass { }
    internal interface IOpdsViewClass { }
    internal interface IOpenMainFolderOperationClass { }
    internal interface IOpenSubFolderOperationClass { }
    internal interface IOpenTreeFolderOperationClass { }
    internal interface IPageDescriptor { }
    internal interface IPageDescriptorFactory { }
    internal interface IQueryRuleWrapClass { }
    internal interface IRemoveAttributeEventClass { }
    internal interface IRemoveElementOperationClass { }
    internal interface IReplaceClassEventClass { }
    internal interface IScrollFolderViewEventClass { }
    internal interface IScrollIntoViewEventClass { }
    internal interface ISearchClass { }
    internal interface ISetAttributeEventClass { }
    internal interface ISetBookshelfPropertiesOperationClass { }
    internal interface ISetMainCanvasSizeOperationClass { }
    internal interface ISetScrollEventClass { }
    internal interface ISetStylePropertyEventClass { }
    internal interface ISetValueEventClass { }
    internal interface ISetWinControlEventClass { }
    internal interface ISettingsClass { }
    internal interface ISetupFolderViewOperationClass { }
    internal interface IShiftSelectedElementEventClass { }
    internal interface IShowCloudDialogIfInLibraryViewEventClass { }
    internal interface IShowDialogEventClass { }
    internal interface IShowMenuEventClass { }
    internal interface IShowOkMessageEventClass { }
    internal interface ISpeechClass { }
    internal interface IStartTreeViewOperationClass { }

    // How a MOBI record is unpacked: MobiHeader picks one of the inflators by the compression type.
    internal interface IInflator
    {
        /// <summary>
        /// Returns an int length for the given span. A caller can use it to size the buffer that it
        /// later hands to GetBytes for the same kind of span.
        /// </summary>
        int GetUnpackedLength(ByteSpan byteSpan);
        /// <summary>
        /// Writes into buffer starting at index. Because index is passed by ref, an implementation
        /// can leave it past the bytes it wrote, so several spans can fill one buffer in turn.
        /// </summary>
        void GetBytes(ByteSpan byteSpan, byte[] buffer, ref int index);
    }
}
