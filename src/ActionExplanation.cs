/*
 * Pairs an ActionKind with an explanation string and converts between ActionKind values and their
 * fixed string keys, so that a recorded action can be shown and read back. ActionFromString and
 * StringFromAction are inverses for every named kind. The interface exposes both values as
 * nullable strings, and both pass through HtmlBridge.OutStr.
 */
namespace Scriptorium
{
    #nullable enable

    interface IActionExplanationClass
    {
        public string? action { get; }
        public string? explanation { get; }
    }

    /// <summary>
    /// The parameterless constructor leaves Action at its enum default and Explanation null. Only
    /// the internal constructor fills both fields.
    /// </summary>
    sealed class ActionExplanation : IActionExplanationClass
    {
        internal readonly ActionKind Action;
        internal readonly string Explanation;

        public ActionExplanation()
        {
        }

        internal ActionExplanation(ActionKind action, string explanation)
        {
            this.Action = action;
            this.Explanation = explanation;
        }

        /// <summary>
        /// Any name not listed here, including null, maps to ActionKind.None, so an unknown key
        /// never throws.
        /// </summary>
        internal static  ActionKind ActionFromString(string? actionName)
        {
            switch (actionName)
            {
                case "lib_actionEditing":
                    return ActionKind.Editing;
                case "lib_actionCopy":
                    return ActionKind.Copy;
                case "lib_actionMove":
                    return ActionKind.Move;
                case "lib_actionRemove":
                    return ActionKind.Remove;
                case "lib_actionGoto":
                    return ActionKind.Goto;
                case "lib_actionSortByProperty":
                    return ActionKind.SortByProperty;
                case "lib_actionGrouping":
                    return ActionKind.Grouping;
                case "lib_actionSort":
                    return ActionKind.Sort;
                case "lib_actionSetOrder":
                    return ActionKind.SetOrder;
                default:
                    return ActionKind.None;
            }
        }

        /// <summary>
        /// ActionKind.None and any unlisted value give the empty string, which ActionFromString
        /// maps back to None through its default branch.
        /// </summary>
        internal static string StringFromAction(ActionKind action)
        {
            switch (action)
            {
                case ActionKind.Editing:
                    return "lib_actionEditing";
                case ActionKind.Copy:
                    return "lib_actionCopy";
                case ActionKind.Move:
                    return "lib_actionMove";
                case ActionKind.Remove:
                    return "lib_actionRemove";
                case ActionKind.Goto:
                    return "lib_actionGoto";
                case ActionKind.SortByProperty:
                    return "lib_actionSortByProperty";
                case ActionKind.Grouping:
                    return "lib_actionGrouping";
                case ActionKind.Sort:
                    return "lib_actionSort";
                case ActionKind.SetOrder:
                    return "lib_actionSetOrder";
                case ActionKind.None:
                    return "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Converts the stored kind to its key first, then hands the key to HtmlBridge.OutStr.
        /// </summary>
        public string? action
        {
            get { return HtmlBridge.OutStr(StringFromAction(this.Action)); }
        }

        public string? explanation
        {
            get { return HtmlBridge.OutStr(this.Explanation); }
        }
    }
    #nullable restore
}
