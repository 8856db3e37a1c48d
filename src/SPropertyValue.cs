/*
 * Pairs a property with a grouping value, forming one step of a group path used to navigate the
 * card tree.
 */
namespace Scriptorium
{
    #nullable enable

    struct SPropertyValue
    {
        internal readonly AProperty Property;

        internal readonly GValue GroupingValue;

        internal SPropertyValue(AProperty property, GValue groupingValue)
        {
            this.Property = property;
            this.GroupingValue = groupingValue;
        }
    }
    #nullable restore
}
