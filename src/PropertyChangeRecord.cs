/*
 * Holds one property change as the property plus its value before and after, which undo units
 * replay in either direction and the explanation builders format.
 */
namespace Scriptorium
{
    interface IPropertyChangeClass
    {
    }

    #nullable enable

    sealed class PropertyChangeRecord : IPropertyChangeClass
    {
        internal readonly AProperty Property;

        internal readonly SValue OldValue;

        internal readonly SValue NewValue;

        public PropertyChangeRecord()
        {
        }

        internal PropertyChangeRecord(AProperty property, SValue oldValue, SValue newValue)
        {
            this.Property = property;
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }
    }
    #nullable restore
}
