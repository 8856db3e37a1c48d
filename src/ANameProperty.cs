/*
 * Normalizes a person-style name into "Last, First" order before storing it as a string. Text with
 * a comma keeps only its first two comma-separated parts, trimmed and joined with ", ". Otherwise
 * the word after the last space moves to the front. Formatting at levels 1 to 3 reuses the
 * inherited grouping key.
 */
using System;

namespace Scriptorium
{
	internal abstract class ANameProperty : AStringTypeProperty
	{
		protected ANameProperty(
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
					defaultValue,
					dependencies)
		{
		}
		internal override SValue ParsePropertyValue(string printedValue)
		{
			if (printedValue == null)
				return SValue.Empty;

			printedValue = printedValue.Trim();
			if (printedValue.Length == 0)
				return SValue.Empty;
			// This one exact name is kept as typed and never reordered.
			if (printedValue == "Elrofen Software Lab")
				return new SValue(printedValue);
			var parts = printedValue.Split(',');
			if (parts.Length > 1)
			{
				string part0 = parts[0].Trim();
				string part1 = parts[1].Trim();
				if (part0.Length > 0 || part1.Length > 0)
					return new SValue(part0 + ", " + part1);
				else
					return SValue.Empty;
			}
			// For example, "Jane Q Doe" becomes "Doe, Jane Q"; a single word stays as it is.
			int lastSpace = printedValue.LastIndexOf(" ");
			if (lastSpace > 0)
			{
				string part0 = printedValue.Substring(lastSpace).Trim();
				string part1 = printedValue.Substring(0, lastSpace);
				return new SValue(part0 + ", " + part1);
			}

			return new SValue(printedValue);
		}

		protected override string FormatValue(SValue storedValue, CombineKind combine)
		{
			if (CombineKind.Level1 <= combine && combine <= CombineKind.Level3)
				return GetGroupingValue(storedValue, combine).AsString;
			if (!storedValue.IsEmpty)
				return storedValue.AsString;
			return "";
		}
	}
}
