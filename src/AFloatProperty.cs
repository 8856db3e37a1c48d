/*
 * Stores a floating-point property and groups it by rounding to thousands, hundreds or tens at
 * levels 1 to 3. Parsing uses float.TryParse and gives the empty value on failure. Unrounded
 * combines use the stored value, or zero when it is empty. Keys compare with < and >, returning
 * -1, 0 or 1.
 */
using System;

namespace Scriptorium
{
	internal abstract class AFloatProperty : AProperty
	{
		protected AFloatProperty(
			string code,
			string interactiveNameKey,
			CombineKind[] combines,
			SortOrder[] sorts,
			CardinalityEnum cardinality,
			bool isReadonly,
			float defaultValue,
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

			float number;
			return float.TryParse(printedValue, out number) ? new SValue(number) : SValue.Empty;
		}

		protected override string FormatValue(SValue storedValue, CombineKind combine)
		{
			if (CombineKind.Level1 <= combine && combine <= CombineKind.Level3)
				return GetGroupingValue(storedValue, combine).AsString;
			if (!storedValue.IsEmpty)
				return string.Format("{0:G}", storedValue.AsFloat);
			return "";
		}

		internal override int CompareGroupingValues(GValue groupingValue1, GValue groupingValue2, CombineKind combine)
		{
			float value1 = groupingValue1.AsFloat;
			float value2 = groupingValue2.AsFloat;
			return (value1 < value2) ? -1 : ((value1 > value2) ? 1 : 0);
		}

		internal override GValue GetGroupingValue(SValue storedValue, CombineKind combine)
		{
			switch (combine)
			{
				case CombineKind.None:
				case CombineKind.Unique:
					return storedValue.IsEmpty ? new GValue(0) : storedValue.AsGValue;
				case CombineKind.Level1:
					// Dividing, rounding and multiplying snaps to the nearest step: 1234.5 gives
					// 1000 at level 1, 1200 at level 2 and 1230 at level 3. Math.Round here rounds
					// halves to even, so 2500 gives 2000 at level 1.
					return new GValue((float)Math.Round(storedValue.AsFloat / 1000f) * 1000f);
				case CombineKind.Level2:
					return new GValue((float)Math.Round(storedValue.AsFloat / 100f) * 100f);
				case CombineKind.Level3:
					return new GValue((float)Math.Round(storedValue.AsFloat / 10f) * 10f);
				default:
					return storedValue.IsEmpty ? new GValue(0) : storedValue.AsGValue;
			}
		}
	}
}
