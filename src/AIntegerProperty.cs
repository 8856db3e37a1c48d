/*
 * Stores an integer property, as one int or as an array for non-singular cardinality, and groups
 * it by rounding to thousands, hundreds or tens at levels 1 to 3. Parsing uses int.TryParse and
 * gives the empty value on failure. Formatting at a level prints the rounded key, and grouping
 * keys are written and read as JSON integers. Unrounded combines use the stored value, or zero
 * when it is empty.
 */
using System;

namespace Scriptorium
{
	internal abstract class AIntegerProperty : AProperty
	{
		protected AIntegerProperty(
			string code,
			string interactiveNameKey,
			CombineKind[] combines,
			SortOrder[] sorts,
			CardinalityEnum cardinality,
			bool isReadonly,
			int? defaultValue,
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

			int number;
			return int.TryParse(printedValue, out number) ? new SValue(number) : SValue.Empty;
		}

		protected override string FormatValue(SValue storedValue, CombineKind combine)
		{
			if (CombineKind.Level1 <= combine && combine <= CombineKind.Level3)
				return string.Format("{0:D}", GetGroupingValue(storedValue, combine).AsInt);
			if (!storedValue.IsEmpty)
				return string.Format("{0:D}", storedValue.AsInt);
			return "";
		}

		internal override void Write(JsonWriter json, ACard card)
		{
			var storedValue = GetStoredValue(card);
			if (!storedValue.IsEmpty)
			{
				if (Cardinality == CardinalityEnum.Singular)
				{
					// A singular zero is omitted, as an empty value is.
					if (storedValue.AsInt != 0)
						json.WriteIntValue(Code, storedValue.AsInt);
				}
				else
					json.WriteIntValueArray(Code, storedValue.AsArray);
			}
		}

		internal override void WriteGroupingValue(JsonWriter json, GValue groupingValue, CombineKind combine)
		{
			json.WriteArrayItemInt(groupingValue.AsInt);
		}

		internal override GValue ReadGroupingValue(JsonParser json, CombineKind combine)
		{
			return new GValue(json.ReadInt());
		}

		internal override int CompareGroupingValues(GValue groupingValue1, GValue groupingValue2, CombineKind combine)
		{
			return groupingValue1.AsInt - groupingValue2.AsInt;
		}

		internal override GValue GetGroupingValue(SValue storedValue, CombineKind combine)
		{
			switch (combine)
			{
				case CombineKind.None:
				case CombineKind.Unique:
					return storedValue.IsEmpty ? new GValue(0) : storedValue.AsGValue;
				case CombineKind.Level1:
					// Dividing by 1000f makes the division fractional so Math.Round can round to
					// nearest rather than truncate. For example, 1640 gives 2000 at level 1, 1600
					// at level 2 and 1640 at level 3. Halves round to even, so 250 gives 200 at
					// level 2.
					return new GValue((int)Math.Round(storedValue.AsInt / 1000f) * 1000);
				case CombineKind.Level2:
					return new GValue((int)Math.Round(storedValue.AsInt / 100f) * 100);
				case CombineKind.Level3:
					return new GValue((int)Math.Round(storedValue.AsInt / 10f) * 10);
				default:
					return storedValue.IsEmpty ? new GValue(0) : storedValue.AsGValue;
			}
		}
	}
}
