/*
 * Models the nodes of a card tree: groups hold Members, and entries hold one ACard plus the card's
 * Version as seen when the entry was built. Each node keeps the grouping value its parent placed
 * it under, one wrapper made in the constructor, and an HTML position and size whose setters clear
 * a shared layout-valid flag. Purge walks a tree bottom-up, hands stale entries and emptied groups
 * to CardTree2 and then detaches them. The two collectors flatten whatever remains, depth first,
 * into wraps or card keys.
 */
using Windows.Data.Html;

namespace Scriptorium
{
    internal abstract class ACardTreeNode
    {
        /// <summary>
        /// Readonly, so every caller in this code gets the same wrapper object for a given node.
        /// </summary>
        internal readonly CardTreeNodeWrap2 Wrap;
        private CardGroup parent;
        protected GValue groupingValue;

        private int htmlElementId;
        private int htmlLeft;
        private int htmlTop;
        private int htmlWidth;
        private int htmlHeight;
        /// <summary>
        /// Cleared by the Html* setters when a value really changes, and by the IsLayoutValid
        /// getter for stale entries; only the IsLayoutValid setter can turn it back on.
        /// </summary>
        private bool isLayoutValid;

        protected ACardTreeNode(CardGroup parent, GValue groupingValue)
        {
            this.parent = parent;
            this.groupingValue = groupingValue;
            Wrap = new CardTreeNodeWrap2(this);
        }

        public CardGroup Parent
        {
            get
            {
                return this.parent;
            }
        }

        internal AProperty GroupingProperty
        {
            get
            {
                return this.parent != null ? this.parent.Rule.Property : null;
            }
        }

        internal GValue GroupingValue
        {
            get
            {
                return this.groupingValue;
            }
        }

        internal string FormattedGroupingValue
        {
            get
            {
                // Needs a parent, because the property comes from the parent's rule. For enum
                // properties the formatted text becomes part of a localization key, so code X with
                // value Y looks up X_Y.
                AProperty groupingProperty = this.GroupingProperty;
                string formattedGroupingValue = groupingProperty.FormatPropertyValue(
                    this.groupingValue.AsSValue, CombineKind.Unique, true);
                // If the property is an enum, localize it before being used
                // in grouping boxes.
                if (groupingProperty is AEnumProperty)
                {
                    formattedGroupingValue = LocalizationService.GetString(groupingProperty.Code + "_" + formattedGroupingValue);
                }
                return HtmlBridge.OutStr(formattedGroupingValue);
            }
        }

        internal bool IsInTree(CardGroup rootGroup)
        {
            // Compares references up the Parent chain, one call per level, so a node counts as
            // being inside its own subtree.
            if (this == rootGroup)
            {
                return true;
            }
            if (this.Parent == null)
            {
                return false; // root group has no parent
            }
            return this.Parent.IsInTree(rootGroup);
        }

        internal int HtmlElementId
        {
            get
            {
                return this.htmlElementId;
            }
            set
            {
                this.htmlElementId = value;
            }
        }
        internal int HtmlWidth
        {
            get
            {
                return this.htmlWidth;
            }
            set
            {
                // Only a real change clears the flag: setting 10 over 10 keeps the layout valid,
                // while setting 12 over 10 forces a relayout. The other three setters follow the
                // same rule.
                if (this.htmlWidth != value)
                {
                    this.IsLayoutValid = false;
                }
                this.htmlWidth = value;
            }
        }
        internal int HtmlHeight
        {
            get
            {
                return this.htmlHeight;
            }
            set
            {
                if (this.htmlHeight != value)
                {
                    this.IsLayoutValid = false;
                }
                this.htmlHeight = value;
            }
        }
        internal int HtmlLeft
        {
            get
            {
                return this.htmlLeft;
            }
            set
            {
                if (this.htmlLeft != value)
                {
                    this.IsLayoutValid = false;
                }
                this.htmlLeft = value;
            }
        }
        internal int HtmlTop
        {
            get
            {
                return this.htmlTop;
            }
            set
            {
                if (this.htmlTop != value)
                {
                    this.IsLayoutValid = false;
                }
                this.htmlTop = value;
            }
        }
        internal bool IsLayoutValid
        {
            get
            {
                // Two of the items in the layout (cover image and progress bar/spinner)
                // are updated after the entry version has changed,
                // so be sure they are updated before seeing if the entry is valid.
                CardEntry cardEntry = this as CardEntry;
                // For entries, reading this getter has side effects: a stale version clears the
                // flag, and a new cloud status is copied into cloudStatus so that one change
                // invalidates the layout only once.
                if (cardEntry != null)
                {
                    if (!cardEntry.IsValid)
                    {
                        this.isLayoutValid = false;
                    }
                    if (cardEntry.cloudStatus != cardEntry.Card.CloudStatus)
                    {
                        cardEntry.cloudStatus = cardEntry.Card.CloudStatus;
                        // cloudStatus requires an update of the displayed layout.
                        this.IsLayoutValid = false;
                    }
                }

                return this.isLayoutValid;
            }
            set
            {
                this.isLayoutValid = value;
            }
        }

        /// <summary>
        /// Returns true when this node was detached. Children are purged first, so a group whose
        /// members all leave ends up empty and then removes itself as well.
        /// </summary>
        internal bool Purge(CardTree2 cardTree)
        {
            ACardTreeNode node = this;
            bool purged = false;
            if (this is CardGroup)
            {
                CardGroup cardGroup = (CardGroup)this;
                // Counts down because a purged child removes itself from Members; counting up
                // would skip the member that shifts into the freed index.
                for (int i = cardGroup.Members.Count - 1; i >= 0; i--)
                {
                    cardGroup.Members[i].Purge(cardTree);
                }
                if (cardGroup.Members.Count == 0)
                {
                    // Don't delete ourselves until we're removed from the parent.
                    purged = true;
                    cardTree.AddPurgedNode(this);
                }
            }
            else
            {
                if (!((CardEntry)node).IsValid)
                {
                    // Don't delete ourselves until we're removed from the parent.
                    purged = true;
                    cardTree.AddPurgedNode(this);
                }
            }
            if (purged)
            {
                // The node is detached only after AddPurgedNode, so the tree already holds it by
                // the time it leaves its parent.
                this.Parent.Remove(this);
            }
            return purged;
        }

        /// <summary>
        /// Adds the wraps of all entries below this node in depth-first Members order; groups add
        /// nothing of their own.
        /// </summary>
        internal void AddDescendantDataItems(System.Collections.Generic.List<CardTreeNodeWrap2> dataItems)
        {
            if (this is CardEntry)
            {
                dataItems.Add(this.Wrap);
            }
            else
            {
                CardGroup cardGroup = this as CardGroup;
                for (int i = 0; i < cardGroup.Members.Count; i++)
                {
                    cardGroup.Members[i].AddDescendantDataItems(dataItems);
                }
            }
        }

        /// <summary>
        /// Uses the same walk as AddDescendantDataItems, so for one tree both lists come out in
        /// matching order.
        /// </summary>
        internal void AddDescendantDataItemKeys(System.Collections.Generic.List<string> dataItemKeys)
        {
            if (this is CardEntry)
            {
                dataItemKeys.Add(((CardEntry)this).Card.Key);
            }
            else
            {
                CardGroup cardGroup = this as CardGroup;
                for (int i = 0; i < cardGroup.Members.Count; i++)
                {
                    cardGroup.Members[i].AddDescendantDataItemKeys(dataItemKeys);
                }
            }
        }
    }

    internal sealed class CardEntry : ACardTreeNode
    {
        private ACard card;
        /// <summary>
        /// Snapshot of Card.Version; IsValid holds only while this still equals the card's current
        /// Version.
        /// </summary>
        private long version;
        internal string cloudStatus;

        internal CardEntry(CardGroup parent, GValue groupingValue)
            : base(parent, groupingValue)
        {
        }

        internal CardEntry(CardGroup parent, ACard card, GValue groupingValue)
            : base(parent, groupingValue)
        {
            this.card = card;
            this.version = card.Version;
        }

        internal ACard Card
        {
            get
            {
                return this.card;
            }
        }

        internal long Version
        {
            get
            {
                return this.version;
            }
        }

        internal bool IsValid
        {
            get
            {
                return this.version == this.card.Version;
            }
        }

        /// <summary>
        /// Zero makes IsValid false unless the card's own Version is 0, so the next Purge drops the
        /// entry.
        /// </summary>
        internal void Invalidate()
        {
            this.version = 0;
        }

        internal void Validate()
        {
            this.version = card.Version;
        }

        /// <summary>
        /// Copies the version of the card passed in, which hides the field, rather than the version
        /// of this entry's own card as Validate does.
        /// </summary>
        internal void UpdateVersion(ACard card)
        {
            version = card.Version;
        }
    }
}
