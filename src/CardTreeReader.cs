/*
 * Walks the members of a card group one node per call, following each group's ascending or
 * descending sort. It skips nodes that purge themselves or are hidden, and when flattening it
 * descends into subgroups instead of returning them. Position is kept as a stack of member
 * indices, one per group level, with currentGroup and currentSort describing the top entry.
 * AdvanceReader returns null once the root group is exhausted. A CardTreeReaderWrapper is created
 * alongside to expose the walk.
 */
using System;
using System.Collections.Generic;

namespace Scriptorium
{
    #nullable enable

    sealed class CardTreeReader
    {
        internal readonly CardTreeReaderWrapper Wrap;

        private readonly CardTree2 cardTree;

        private readonly bool flattenHierarchy;

        private readonly bool showCloud;

        private readonly CardGroup rootGroup;

        private CardGroup currentGroup;

        private SortOrder currentSort;

        /// <summary>
        /// The top entry is the next member index in currentGroup. Deeper entries are the positions
        /// in the enclosing groups, each still pointing at the subgroup being walked.
        /// </summary>
        private Stack<int> currentIndexStack;

        /// <summary>
        /// The starting index is 0 for ascending or Count-1 for descending, so a three-member
        /// descending root begins at 2.
        /// </summary>
        internal CardTreeReader(CardTree2 cardTree, CardGroup rootGroup, bool flattenHierarchy, bool showCloud)
        {
            this.cardTree = cardTree;
            this.flattenHierarchy = flattenHierarchy;
            this.showCloud = showCloud;

            this.rootGroup = rootGroup;
            this.currentGroup = this.rootGroup;
            this.currentSort = this.currentGroup.Rule.Sort;
            this.currentIndexStack = new Stack<int>();
            this.currentIndexStack.Push(this.currentSort == SortOrder.Ascending ? 0 : (this.currentGroup.Members.Count - 1));

            this.Wrap = new CardTreeReaderWrapper(this);
        }

        internal ACardTreeNode? AdvanceReader()
        {
            while (true)
            {
                // A group is exhausted when its index passes either end: Count for ascending, -1
                // for descending. A three-member descending group visits 2, 1 and 0, then stops at
                // -1.
                if ((this.currentSort == SortOrder.Ascending && this.currentIndexStack.Peek() == this.currentGroup.Members.Count)
                    || (this.currentSort == SortOrder.Descending && this.currentIndexStack.Peek() == -1))
                {
                    // move up to parent
                    if (this.currentGroup == this.rootGroup)
                    {
                        return null! ;
                    }
                    this.currentGroup = this.currentGroup.Parent!;
                    this.currentSort = this.currentGroup.Rule.Sort;
                    // Dropping the child's index exposes the parent's, which still points at the
                    // subgroup. That index is then stepped past the subgroup in the parent's sort
                    // direction.
                    this.currentIndexStack.Pop();
                    if (this.currentSort != SortOrder.Descending)
                    {
                        this.currentIndexStack.Push(this.currentIndexStack.Pop() + 1);
                    }
                    else
                    {
                        this.currentIndexStack.Push(this.currentIndexStack.Pop() - 1);
                    }
                    continue;
                }

                ACardTreeNode cardTreeNode = this.currentGroup.Members[this.currentIndexStack.Peek()];
                // In ascending order the index is left as it is, so the next pass reads whatever
                // now occupies that slot. In descending order it steps down.
                if (cardTreeNode.Purge(this.cardTree))
                {
                    if (this.currentSort == SortOrder.Descending)
                    {
                        this.currentIndexStack.Push(this.currentIndexStack.Pop() - 1);
                    }
                    continue;
                }
                else if (this.IsHidden(cardTreeNode))
                {
                    // A hidden node is handed to the tree as purged and skipped; it is never
                    // returned.
                    this.cardTree.AddPurgedNode(cardTreeNode);
                    if (this.currentSort != SortOrder.Descending)
                    {
                        this.currentIndexStack.Push(this.currentIndexStack.Pop() + 1);
                    }
                    else
                    {
                        this.currentIndexStack.Push(this.currentIndexStack.Pop() - 1);
                    }
                    continue;
                }
                // When flattening, a subgroup is not returned itself. A new index is pushed and
                // its members are walked in the subgroup's own sort order.
                if (this.flattenHierarchy && (cardTreeNode is CardGroup))
                {
                    // dig into group
                    this.currentGroup = (CardGroup)cardTreeNode;
                    this.currentSort = this.currentGroup.Rule.Sort;
                    this.currentIndexStack.Push(this.currentSort == SortOrder.Ascending ? 0 : (this.currentGroup.Members.Count - 1));
                    continue;
                }
                if (this.currentSort != SortOrder.Descending)
                {
                    this.currentIndexStack.Push(this.currentIndexStack.Pop() + 1);
                }
                else
                {
                    this.currentIndexStack.Push(this.currentIndexStack.Pop() - 1);
                }

                // non-null
                return cardTreeNode!;
            }
        }
        /// <summary>
        /// With showCloud set, every node is visible. An entry is hidden when its card, cast to
        /// ABookCard, is not available offline. A group is hidden only when every member is hidden,
        /// so an empty group counts as hidden.
        /// </summary>
        private bool IsHidden(ACardTreeNode cardTreeNode)
        {
            if (this.showCloud)
            {
                return false;
            }
            if (cardTreeNode is CardEntry)
            {
                ACard card = ((CardEntry)cardTreeNode).Card;
                return !((ABookCard)card).IsAvailableOffLine;
            }
            CardGroup cardGroup = (CardGroup)cardTreeNode;
            for (int i = 0; i < cardGroup.Members.Count; i++)
            {
                if (!this.IsHidden(cardGroup.Members[i]))
                {
                    return false;
                }
            }
            return true;
        }

        internal bool FlattenHierarchy
        {
            get { return this.flattenHierarchy; }
        }
    }
    
    #nullable restore
}
