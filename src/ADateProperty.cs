/*
 * Stores a date property as a "yyyy/mm/dd" string and groups dates by year, month or day. Parsing
 * reuses the time property's parser and then keeps only the date part by serializing it again.
 * Keys at levels 1 to 3 are unpadded strings such as "2021/3", written and read as JSON strings
 * and ordered segment by segment as numbers. None and Unique keys are dates, written in the
 * serialized form and read back with ReadDateTime.
 */
using System;

namespace Scriptorium
{
	internal abstract class ADateProperty : AProperty
	{
		protected ADateProperty(
			string code,
			string interactiveNameKey,
			CombineKind[] combines,
			SortOrder[] sorts,
			bool isReadonly,
			DateTime? defaultValue,
			AProperty[] dependencies) : base(
					code,
					interactiveNameKey,
					combines,
					sorts,
					CardinalityEnum.Singular,
					isReadonly,
					new SValue(defaultValue),
					dependencies)
		{
		}

		internal static string GetSerializedValueFromDateTime(DateTime date)
		{
			// D4 and D2 pad with zeros, so 5 March 2021 becomes "2021/03/05", which also sorts
			// correctly as text.
			return string.Format("{0:D4}/{1:D2}/{2:D2}", date.Year, date.Month, date.Day);
		}
		internal override SValue ParsePropertyValue(string printedValue)
		{
			if (printedValue == null || printedValue == "")
				return SValue.Empty;
			return new SValue(GetSerializedValueFromDateTime(ATimeProperty.ParseSerializedValue(printedValue)));
		}
		protected override string FormatValue(SValue storedValue, CombineKind combine)
		{
			if (CombineKind.Level1 <= combine && combine <= CombineKind.Level3)
				return GetGroupingValue(storedValue, combine).AsString;
			if (!storedValue.IsEmpty)
				return GetSerializedValueFromDateTime(storedValue.AsDate);
			return "";
		}
		internal override void Write(JsonWriter json, ACard card)
		{
			var storedValue = GetStoredValue(card);
			// Empty values and a DateTime with zero ticks are left out of the JSON.
			if (storedValue.NotEmpty)
				if (storedValue.AsDate.Ticks != 0)
					json.WriteDateValue(Code, storedValue.AsDate);
		}
		internal override void WriteGroupingValue(JsonWriter json, GValue groupingValue, CombineKind combine)
		{
			if (combine == CombineKind.Unique || combine == CombineKind.None) // date yyyy/mm/dd
				json.WriteArrayItemString(GetSerializedValueFromDateTime(groupingValue.AsDate));
			else
				json.WriteArrayItemString(groupingValue.AsString);
		}
		/// <summary>
		/// The token read must match what WriteGroupingValue wrote for the same combine: a date for
		/// None and Unique, a string otherwise.
		/// </summary>
		internal override GValue ReadGroupingValue(JsonParser json, CombineKind combine)
		{
			if (combine == CombineKind.Unique || combine == CombineKind.None)
				return new GValue(json.ReadDateTime());
			else
				return new GValue(json.ReadString());
		}
		internal override int CompareGroupingValues(GValue groupingValue1, GValue groupingValue2, CombineKind combine)
		{
			if (combine == CombineKind.Unique || combine == CombineKind.None)
				return groupingValue1.AsDate.CompareTo(groupingValue2.AsDate);
			else
				return CompareLevelStrings(groupingValue1.AsString, groupingValue2.AsString);
		}
		/// <summary>
		/// Splits both strings on '/' and compares segment by segment, as numbers when both parse
		/// as int, so "2021/10" follows "2021/9". If all shared segments tie, the string with fewer
		/// segments comes first, placing "2021" before "2021/3".
		/// </summary>
		internal static int CompareLevelStrings(string value1, string value2)
		{
			var parts1 = value1.Split('/');
			var parts2 = value2.Split('/');
			for (int i = 0; i < parts1.Length && i < parts2.Length; i++)
			{
				int number1, number2;
				int result = int.TryParse(parts1[i], out number1) && int.TryParse(parts2[i], out number2)
					? number1.CompareTo(number2)
					: parts1[i].CompareTo(parts2[i]);
				if (result != 0)
					return result;
			}
			return parts1.Length.CompareTo(parts2.Length);
		}
		internal override GValue GetGroupingValue(SValue storedValue, CombineKind combine)
		{
			var modifiedTime = storedValue.AsDate;
			switch (combine)
			{
				case CombineKind.None:
				default:
					return storedValue.AsGValue;
				// Level strings are not zero-padded, e.g. "2021/3", so CompareGroupingValues
				// compares their parts as numbers.
				case CombineKind.Level1: // year
					return new GValue(modifiedTime.Year.ToString());
				case CombineKind.Level2: // month
					return new GValue(modifiedTime.Year.ToString() + "/" + modifiedTime.Month.ToString());
				case CombineKind.Level3: // day
					return new GValue(modifiedTime.Year.ToString() + "/" + modifiedTime.Month.ToString() + "/" + modifiedTime.Day.ToString());
			}
		}
	}
}
