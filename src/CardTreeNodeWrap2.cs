/*
 * Public face of a tree node: each wrapper holds one ACardTreeNode and forwards layout numbers,
 * folder state and card data to it. Folder-only members cast the node to CardGroup and item-only
 * members cast it to CardEntry, so calling a member on the wrong kind throws InvalidCastException.
 * IsFolder and IsItem tell callers which set applies.
 */
namespace Scriptorium
{
    public sealed class CardTreeNodeWrap2
    {
        private ACardTreeNode cardTreeNode;

        /// <summary>
        /// Leaves the node null; IsFolder and IsItem then both return false, and every other member
        /// fails.
        /// </summary>
        public CardTreeNodeWrap2()
        {
        }

        internal CardTreeNodeWrap2(ACardTreeNode cardTreeNode)
        {
            this.cardTreeNode = cardTreeNode;
        }

        internal ACardTreeNode CardTreeNode
        {
            get
            {
                return this.cardTreeNode;
            }
        }
        
        public bool IsFolder
        {
            get
            {
                return this.CardTreeNode is CardGroup;
            }
        }

        public bool IsItem
        {
            get
            {
                return this.CardTreeNode is CardEntry;
            }
        }

        public CardTreeNodeWrap2 ParentFolder
        {
            get
            {
                // Null for the root; otherwise the parent group's single wrapper, so repeated
                // calls return the same object.
                return this.CardTreeNode.Parent != null ? this.CardTreeNode.Parent.Wrap : null;
            }
        }

        public int HtmlElementId
        {
            get
            {
                return this.cardTreeNode.HtmlElementId;
            }
            set
            {
                this.cardTreeNode.HtmlElementId = value;
            }
        }
        /// <summary>
        /// The setters go through the node, so changing a position or size here also clears the
        /// node's layout flag when the value differs.
        /// </summary>
        public int HtmlLeft
        {
            get
            {
                return this.cardTreeNode.HtmlLeft;
            }
            set
            {
                this.cardTreeNode.HtmlLeft = value;
            }
        }
        public int HtmlTop
        {
            get
            {
                return this.cardTreeNode.HtmlTop;
            }
            set
            {
                this.cardTreeNode.HtmlTop = value;
            }
        }
        public int HtmlWidth
        {
            get
            {
                return this.cardTreeNode.HtmlWidth;
            }
            set
            {
                this.cardTreeNode.HtmlWidth = value;
            }
        }
        public int HtmlHeight
        {
            get
            {
                return this.cardTreeNode.HtmlHeight;
            }
            set
            {
                this.cardTreeNode.HtmlHeight = value;
            }
        }

        internal CardGroup CardGroup
        {
            get
            {
                return (CardGroup)this.cardTreeNode;
            }
        }

        public string FormattedGroupingValue
        {
            get
            {
                return this.CardGroup.FormattedGroupingValue;
            }
        }

        /// <summary>
        /// The index follows the group's Members order, the same order that AddDescendantDataItems
        /// walks.
        /// </summary>
        public CardTreeNodeWrap2 GetMember(int index)
        {
            return this.CardGroup.Members[index].Wrap;
        }

        public bool Opened
        {
            get
            {
                return this.CardGroup.Opened;
            }
        }

        internal void SetOpened(CardTree2 cardTree, bool value)
        {
            this.CardGroup.SetOpened(cardTree, value);
        }

        internal CardEntry CardEntry
        {
            get
            {
                return (CardEntry)this.cardTreeNode;
            }
        }

        public CardWrapper DataItem
        {
            get
            {
                return this.CardEntry.Card.Wrap;
            }
        }

        /// <summary>
        /// A null array stays null; otherwise every wrap must hold a group, and the result keeps
        /// the input's length and order.
        /// </summary>
        internal static CardGroup[] GetGroupArrayFromWraps(CardTreeNodeWrap2[] cardGroupWraps)
        {
            if (cardGroupWraps == null)
            {
                return null;
            }
            CardGroup[] cardGroups = new CardGroup[cardGroupWraps.Length];
            for (int i = 0; i < cardGroupWraps.Length; i++)
            {
                cardGroups[i] = cardGroupWraps[i].CardGroup;
            }
            return cardGroups;
        }
    }
}
