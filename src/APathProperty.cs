/*
 * Stores a slash-separated path property and groups it by its first one, two or three segments.
 * Parsing trims every segment and drops empty ones, so the stored form has no blank segments or
 * stray slashes. At levels 2 and 3, missing segments are filled with "Misc", so every key at a
 * level has the same depth, and keys are ordered by plain string comparison.
 */
using System;

namespace Scriptorium
{
	internal abstract class APathProperty : AStringTypeProperty
	{
		/// <summary>
		/// Filler segment used when a path is shorter than the grouping level.
		/// </summary>
		private readonly string defaultPathValue = "Misc";
		protected APathProperty(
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

			string[] parts = printedValue.Split('/');
			// printedValue is reused as the accumulator and stays null until the first non-empty
			// segment, so an input made only of slashes, such as " / ", stores a null-backed
			// value.
			printedValue = null;
			for (int i = 0; i < parts.Length; ++i)
			{
				parts[i] = parts[i].Trim();
				if (parts[i].Length > 0)
				{
					if (printedValue == null)
						printedValue = parts[i];
					else
						printedValue = printedValue + "/" + parts[i];
				}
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
					if (storedValue.IsEmpty)
						return GValue.Empty;
					// First segment only: "a/b/c" gives "a".
					return new GValue(storedValue.AsString.Split('/')[0]);
				case CombineKind.Level2:
					if (storedValue.IsEmpty)
						return GValue.Empty;
					string[] pathParts2 = storedValue.AsString.Split('/');
					// For example, "Books" gives "Books/Misc" at level 2 and "Books/Misc/Misc" at
					// level 3, and "Books/Art" gives "Books/Art/Misc" at level 3.
					if (pathParts2.Length < 2)
						return new GValue((pathParts2.Length >= 1 ? pathParts2[0] : "") + "/" + defaultPathValue);
					return new GValue(pathParts2[0] + "/" + pathParts2[1]);
				case CombineKind.Level3:
					if (storedValue.IsEmpty)
						return GValue.Empty;
					string[] pathParts3 = storedValue.AsString.Split('/');
					if (pathParts3.Length < 2)
						return new GValue((pathParts3.Length >= 1 ? pathParts3[0] : "") + "/" + defaultPathValue + "/" + defaultPathValue);
					if (pathParts3.Length < 3)
						return new GValue(pathParts3[0] + "/" + pathParts3[1] + "/" + defaultPathValue);
					return new GValue(pathParts3[0] + "/" + pathParts3[1] + "/" + pathParts3[2]);
			}
		}
	}
}
