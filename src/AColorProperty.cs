/*
 * Holds a colour-type property as trimmed text and groups it by its leading characters. Parsing
 * maps null to the empty value and blank text to a null-backed value. Formatting at levels 1 to 3
 * reuses the grouping key, so shown text and groups match, and groups compare by plain string
 * order.
 */
using System;

namespace Scriptorium
{
	internal abstract class AColorProperty : AProperty
	{
		protected AColorProperty(
			string code,
			string interactiveNameKey,
			CombineKind[] combines,
			SortOrder[] sorts,
			CardinalityEnum cardinality,
			bool isReadonly,
			string defaultValue,
			AProperty[] dependencies) : base(
					code,
					interactiveNameKey,
					combines,
					sorts,
					cardinality,
					isReadonly,
					new SValue(defaultValue),
					dependencies)
		{
		}

		internal override SValue ParsePropertyValue(string printedValue)
		{
			if (printedValue == null)
				return SValue.Empty;

			printedValue = printedValue.Trim();

			return new SValue(printedValue == "" ? null : printedValue);
		}

		protected override string FormatValue(SValue storedValue, CombineKind combine)
		{
			if (CombineKind.Level1 <= combine && combine <= CombineKind.Level3)
				return GetGroupingValue(storedValue, combine).AsString;
			if (storedValue.IsEmpty)
				return "";
			return storedValue.AsString;
		}

		internal override int CompareGroupingValues(GValue groupingValue1, GValue groupingValue2, CombineKind combine)
		{
			return groupingValue1.AsString.CompareTo(groupingValue2.AsString);
		}

		internal override GValue GetGroupingValue(SValue storedValue, CombineKind combine)
		{
			switch (combine)
			{
				case CombineKind.None:
				default:
					return storedValue.AsGValue;
				case CombineKind.Level1:
					// Level 1 takes the first character in upper case, and levels 2 and 3 cap the
					// length with Math.Min: "navy" gives "N", "NA" and "NAV", and "re" gives "RE"
					// at level 3. Empty values get one question mark per level.
					return new GValue(storedValue.IsEmpty ? "?" : storedValue.AsString.Substring(0, 1).ToUpper());
				case CombineKind.Level2:
					return new GValue(storedValue.IsEmpty ? "??" : storedValue.AsString.Substring(0, Math.Min(2, storedValue.AsString.Length)).ToUpper());
				case CombineKind.Level3:
					return new GValue(storedValue.IsEmpty ? "???" : storedValue.AsString.Substring(0, Math.Min(3, storedValue.AsString.Length)).ToUpper());
			}
		}
	}
}
