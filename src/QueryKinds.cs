using System;

namespace Scriptorium
{
    // How the members of a folder are sorted by a rule's property. None is the order of a rule
    // that was saved without a sort.
    internal enum SortOrder
    {
        None,
        Ascending,
        Descending
    }

    // Whether a rule makes folders of its property's values ("groupAll") or lists the cards
    // ("noGrouping"). The property classes name the same two kinds by how they are navigated.
    internal enum GroupingKindEnum
    {
        Disabled,
        GroupAll,
        NavigationByStoredValue = Disabled,
        NavigationByGrouping = GroupAll
    }

    // How the values of a property are combined into folders: by the whole value (None), by its
    // first one, two or three letters or path levels (Level1-3), or each distinct value (Unique).
    // The numbers are stored in LibraryFolderTree.json and name resources (fp_group_alpha_<n>).
    public enum CombineKind
    {
        None = 0,
        Level1 = 1,
        Level2 = 2,
        Level3 = 3,
        Unique = 4
    }

    // Whether a property holds one value or a list of them.
    internal enum CardinalityEnum
    {
        Singular,
        Multiple
    }

    // What an undo unit did. CardTree2 records moves, copies and removes under the -ing names.
    internal enum ActionKind
    {
        None,
        Editing,
        Copy,
        Move,
        Remove,
        Goto,
        SortByProperty,
        Grouping,
        Sort,
        SetOrder,
        Copying = Copy,
        Moving = Move,
        Deleting = Remove
    }

    // The library commands that apply to a book or a selection.
    [Flags]
    public enum LibraryCommands
    {
        None = 0,
        CanDownload = 1,
        CanRemoveFromDevice = 2,
        CanDelete = 4,
        CanUpload = 8,
        CanStartReading = 16
    }
}
