/*
 * Stores an enumeration-type property as an int, or as an array when the cardinality is not
 * singular, and groups by the number itself whatever the combine level. Parsing accepts only text
 * that int.TryParse reads and gives the empty value otherwise. Grouping keys travel through JSON
 * as plain integers.
 */
namespace Scriptorium
{
	internal abstract class AEnumProperty : AProperty
	{
		protected AEnumProperty(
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
			// Text such as "2a" or "" fails TryParse and yields the empty value.
			return int.TryParse(printedValue, out number) ? new SValue(number) : SValue.Empty;
		}

		protected override string FormatValue(SValue storedValue, CombineKind combine)
		{
			if (CombineKind.Level1 <= combine && combine <= CombineKind.Level3)
				return GetGroupingValue(storedValue, combine).AsString;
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
					// A singular zero is left out of the JSON just like an empty value, while
					// arrays are written whatever they hold.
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
			// The sign of the difference gives the order, e.g. 2 and 5 give -3, so 2 sorts first.
			return groupingValue1.AsInt - groupingValue2.AsInt;
		}

		internal override GValue GetGroupingValue(SValue storedValue, CombineKind combine)
		{
			if (storedValue.IsEmpty)
				return GValue.Empty;
			return new GValue(storedValue.AsInt);
		}
	}
}
