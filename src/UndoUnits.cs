/*
 * Defines the concrete undo units. Each unit stores both the before and after side of one change,
 * and Play applies the after side when forward is true (redo) or the before side when it is false
 * (undo). Units change the card tree only through its methods, such as setting stored property
 * values, navigating to a group path, or changing the sort, grouping or query at a given depth.
 * Only the property-change unit fills the map of affected cards that DoUndo returns.
 */
using System.Collections.Generic;

namespace Scriptorium
{
    abstract class AUndoUnit : AUndoRecord
    {
        /// <summary>
        /// Implementations receive the shared map from DoUndo and may add entries to it.
        /// </summary>
        internal abstract void Play(CardTree2 cardTree, bool forward, Dictionary<ACard, List<AProperty>> bookCardsAffectedByUndoRedo);

        protected AUndoUnit(ActionKind action)
            : base(action)
        {
        }
    }

    sealed class UndoUnitForPropertyChange : AUndoUnit
    {
        internal readonly ACard Card;
        internal readonly List<PropertyChangeRecord> ChangeLog;
        /// <summary>
        /// The group path recorded with the change; it is navigated to before a non-editing change
        /// log is replayed.
        /// </summary>
        internal readonly List<SPropertyValue> CurrentGroupPath;

        internal UndoUnitForPropertyChange(ActionKind action, ACard card, List<SPropertyValue> currentGroupPath, List<PropertyChangeRecord> changeLog)
            : base(action)
        {
            this.Card = card;
            this.CurrentGroupPath = currentGroupPath;
            this.ChangeLog = changeLog;
        }

        internal override void Play(CardTree2 cardTree, bool forward, Dictionary<ACard, List<AProperty>> bookCardsAffectedByUndoRedo)
        {
            ACard card = cardTree.CardDeck.Get(this.Card.Key);
            List<AProperty> list;
            // The card gets an entry even when no property is added. Properties are appended
            // without deduplication, so replaying several units on one card can list a property
            // more than once.
            if (!bookCardsAffectedByUndoRedo.TryGetValue(this.Card, out list))
            {
                bookCardsAffectedByUndoRedo[this.Card] = list = new List<AProperty>();
            }
            // Editing writes each record's new or old value straight into storage in list order,
            // then notifies the tree of the card change once.
            if (this.Action == ActionKind.Editing)
            {
                for (int i = 0; i < this.ChangeLog.Count; i++)
                {
                    PropertyChangeRecord cv = this.ChangeLog[i];
                    SValue propertyValue = forward ? cv.NewValue : cv.OldValue;
                    cv.Property.SetStoredValue(this.Card, propertyValue);
                    list.Add(cv.Property);
                }
                cardTree.NotifyCardChange(this.Card, true, true);
            }
            else
            {
                // Other actions navigate to the recorded group before cardTree.PlayChangeLog
                // replays the log, then report every property in the log.
                cardTree.GotoGroupByPath(this.CurrentGroupPath);
                cardTree.PlayChangeLog(this.Card, this.ChangeLog, forward);
                for (int j = 0; j < this.ChangeLog.Count; j++)
                {
                    PropertyChangeRecord cv2 = this.ChangeLog[j];
                    list.Add(cv2.Property);
                }
            }
        }
    }

    sealed class UndoUnitForGoTo : AUndoUnit
    {
        internal readonly List<SPropertyValue> GoFromGroupPath;
        internal readonly List<SPropertyValue> GoToGroupPath;

        internal UndoUnitForGoTo(List<SPropertyValue> goFromGroupPath, List<SPropertyValue> goToGroupPath)
            : base(ActionKind.Goto)
        {
            this.GoFromGroupPath = goFromGroupPath;
            this.GoToGroupPath = goToGroupPath;
        }

        internal override void Play(CardTree2 cardTree, bool forward, Dictionary<ACard, List<AProperty>> bookCardsAffectedByUndoRedo)
        {
            // Undo returns to the group the navigation started from; redo goes to its target.
            cardTree.GotoGroupByPath(forward ? this.GoToGroupPath : this.GoFromGroupPath);
        }
    }

    sealed class UndoUnitForSortByProperty : AUndoUnit
    {
        internal readonly int QueryDepth;

        internal readonly AProperty OldProperty;

        internal readonly AProperty NewProperty;

        internal UndoUnitForSortByProperty(int queryDepth, AProperty oldProperty, AProperty newProperty)
            : base(ActionKind.SortByProperty)
        {
            this.QueryDepth = queryDepth;
            this.OldProperty = oldProperty;
            this.NewProperty = newProperty;
        }

        internal override void Play(CardTree2 cardTree, bool forward, Dictionary<ACard, List<AProperty>> bookCardsAffectedByUndoRedo)
        {
            // Sets the property at the query depth stored with the unit, not at the depth of the
            // current view.
            cardTree.SetCurrentProperty(this.QueryDepth, forward ? this.NewProperty : this.OldProperty);
        }
    }

    sealed class UndoUnitForSortOrder : AUndoUnit
    {
        internal readonly int QueryDepth;

        internal readonly SortOrder OldSort;

        internal readonly SortOrder NewSort;

        internal UndoUnitForSortOrder(int queryDepth, SortOrder oldSort, SortOrder newSort)
            : base(ActionKind.Sort)
        {
            this.QueryDepth = queryDepth;
            this.OldSort = oldSort;
            this.NewSort = newSort;
        }

        internal override void Play(CardTree2 cardTree, bool forward, Dictionary<ACard, List<AProperty>> bookCardsAffectedByUndoRedo)
        {
            // Follows the same pattern for the ascending or descending order at QueryDepth.
            cardTree.SetCurrentSort(this.QueryDepth, forward ? this.NewSort : this.OldSort);
        }
    }

    sealed class UndoUnitForGrouping : AUndoUnit
    {
        internal readonly int QueryDepth;

        internal readonly GroupingKindEnum OldGrouping;

        internal readonly CombineKind OldCombine;

        internal readonly GroupingKindEnum NewGrouping;

        internal readonly CombineKind NewCombine;

        internal UndoUnitForGrouping(int queryDepth, GroupingKindEnum oldGrouping, CombineKind oldCombine, GroupingKindEnum newGrouping, CombineKind newCombine)
            : base(ActionKind.Grouping)
        {
            this.QueryDepth = queryDepth;
            this.OldGrouping = oldGrouping;
            this.OldCombine = oldCombine;
            this.NewGrouping = newGrouping;
            this.NewCombine = newCombine;
        }

        internal override void Play(CardTree2 cardTree, bool forward, Dictionary<ACard, List<AProperty>> bookCardsAffectedByUndoRedo)
        {
            // The grouping kind and the combine kind are restored together, each passed with a
            // true flag.
            if (forward)
            {
                cardTree.SetCurrentGrouping(this.QueryDepth, true,
                    this.NewGrouping, true,
                    this.NewCombine);
            }
            else
            {
                cardTree.SetCurrentGrouping(this.QueryDepth, true,
                    this.OldGrouping, true,
                    this.OldCombine);
            }
        }
    }

    sealed class UndoUnitForSetOrder : AUndoUnit
    {
        internal readonly Query OldQuery;

        internal readonly Query NewQuery;

        internal UndoUnitForSetOrder(Query oldQuery, Query newQuery)
            : base(ActionKind.SetOrder)
        {
            this.OldQuery = oldQuery;
            this.NewQuery = newQuery;
        }

        internal override void Play(CardTree2 cardTree, bool forward, Dictionary<ACard, List<AProperty>> bookCardsAffectedByUndoRedo)
        {
            // Swaps in the whole stored Query: the old one for undo, the new one for redo.
            cardTree.SetOrder(forward ? this.NewQuery : this.OldQuery);
        }
    }
}
