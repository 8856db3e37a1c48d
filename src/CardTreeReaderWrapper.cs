/*
 * Exposes a CardTreeReader's walk and its flatten setting through a public wrapper, returning each
 * node's own Wrap object.
 */
namespace Scriptorium
{
    interface ICardTreeReaderWrapClass
    {
        public CardTreeNodeWrap2 AdvanceFolderReader();
        public bool FlattenHierarchy { get; }
    }
    
    #nullable enable

    /// <summary>
    /// Both members need the reader supplied by the internal constructor; the parameterless
    /// constructor leaves it null.
    /// </summary>
    public sealed class CardTreeReaderWrapper : ICardTreeReaderWrapClass
    {
        private CardTreeReader? cardTreeReader;

        public CardTreeReaderWrapper()
        {

        }

        internal CardTreeReaderWrapper(CardTreeReader cardTreeReader)
        {
            this.cardTreeReader = cardTreeReader;
        }

        internal CardTreeReader CardTreeReader
        {
            get { return this.cardTreeReader!; }
        }

        /// <summary>
        /// Returns null when the underlying reader has reached the end of the root group.
        /// </summary>
        public CardTreeNodeWrap2? AdvanceFolderReader()
        {
            ACardTreeNode? orderComponent = this.CardTreeReader.AdvanceReader();
            if (orderComponent == null)
            {
                return null;
            }
            else
            {
                return orderComponent.Wrap;
            }
        }

        public bool FlattenHierarchy
        {
            get { return this.CardTreeReader.FlattenHierarchy; }
        }
    }

    #nullable restore
}
