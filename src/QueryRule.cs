/*
 * Pairs each immutable query rule with a wrapper object that exposes the rule's fields to the
 * Windows Runtime side as strings and an int. The wrapper is created in the rule constructor, so
 * each rule gets one, and it reads the rule's fields whenever asked. Grouping and sort values
 * other than the two known ones appear as "unexpected".
 */
using System.Runtime.CompilerServices;
using Windows.Foundation.Metadata;

namespace Scriptorium
{
	[SpecialName]
	[global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
	[global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
	[Windows.Foundation.Metadata.Version(0x1000000)]
	[Windows.Foundation.Metadata.Activatable(0x1000000)]
	public sealed class QueryRuleWrap : IQueryRuleWrapClass
	{
		private QueryRule rule;

		public QueryRuleWrap()
		{}

		internal QueryRuleWrap(QueryRule rule)
		{
			this.rule = rule;
		}

		[SpecialName]
		public string get_Property()
		{
			// Strings pass through HtmlBridge.OutStr before they leave. The combine is returned as
			// its enum's integer value, the same form Query writes to JSON.
			return HtmlBridge.OutStr(this.rule.Property.Code);
		}

		[SpecialName]
		public string get_Grouping()
		{
			return HtmlBridge.OutStr(this.rule.Grouping == GroupingKindEnum.Disabled ? "noGrouping" : this.rule.Grouping == GroupingKindEnum.GroupAll ? "groupAll" : "unexpected");
		}

		[SpecialName]
		public int get_Combine()
		{
			return (int)this.rule.Combine;
		}

		[SpecialName]
		public string get_Sort()
		{
			return HtmlBridge.OutStr(this.rule.Sort == SortOrder.Ascending ? "ascending" : this.rule.Sort == SortOrder.Descending ? "descending" : "unexpected");
		}
	}

	internal sealed class QueryRule
	{
		internal readonly QueryRuleWrap Wrap;
		internal readonly AProperty Property;
		internal readonly SortOrder Sort;
		internal readonly GroupingKindEnum Grouping;
		internal readonly CombineKind Combine;

		internal QueryRule(AProperty property,
			SortOrder sort,
			GroupingKindEnum grouping,
			CombineKind combine)
		{
			this.Property = property;
			this.Sort = sort;
			this.Grouping = grouping;
			this.Combine = combine;

			this.Wrap = new QueryRuleWrap(this);
		}
	}

}
