/*
 * Keeps an ordered list of rules, one per depth, each pairing a property with a sort order,
 * grouping kind and combine level, and reads and writes the list as a JSON array of objects.
 * Editing methods address rules by depth and keep the shape the code relies on: the last rule is
 * the non-grouping one. SetGrouping refuses to change it, and SetProperty keeps it whenever the
 * new property can group. IsContextValid and GetAllowedCombines look only at earlier rules to
 * decide what a property may do at a depth.
 */
using System.Collections.Generic;

namespace Scriptorium
{
	internal sealed class Query
	{
		private List<QueryRule> rules;

		private Query()
		{
			this.rules = new List<QueryRule>();
		}

		/// <summary>
		/// The rules are shared, not copied; their fields are readonly and edits replace whole
		/// rules, so the clone's list can change on its own.
		/// </summary>
		internal Query Clone()
		{
			Query result = new Query();
			for (int i = 0; i < this.rules.Count; i++)
				result.rules.Add(this.rules[i]);
			return result;
		}

		/// <summary>
		/// Each array item becomes one rule. Keys missing from an object leave no property,
		/// SortOrder.None, grouping Disabled and combine None. An unknown property code, or an
		/// unknown sort or grouping string, throws JsonParserException.
		/// </summary>
		internal static Query Read(JsonParser json)
		{
			Query result = new Query();
			if (json.ReadArrayStart())
			{
				do
				{
					AProperty property = null;
					SortOrder sort = SortOrder.None;
					GroupingKindEnum grouping = GroupingKindEnum.Disabled;
					CombineKind combine = CombineKind.None;

					if (json.ReadObjectStart())
					{
						do
						{
							string keyNameStr = json.ReadKeyName();
							switch (keyNameStr)
							{
								case "property":
									string propertyStr = json.ReadString();
									if (!Schema.Properties.TryGetValue(propertyStr, out property))
										throw new JsonParserException("JSON: Unexpected property in query rule");
									break;

								case "sort":
									switch (json.ReadString())
									{
										case "ascending":
											sort = SortOrder.Ascending;
											break;
										case "descending":
											sort = SortOrder.Descending;
											break;
										default:
											throw new JsonParserException("JSON: Unexpected value for sort order");
									}
									break;

								case "grouping":
									switch (json.ReadString())
									{
										case "noGrouping":
											grouping = GroupingKindEnum.Disabled;
											break;
										case "groupAll":
											grouping = GroupingKindEnum.GroupAll;
											break;
										default:
											throw new JsonParserException("JSON: Unexpected value for grouping kind");
									}
									break;

								case "combine":
									combine = (CombineKind)json.ReadInt();
									break;
							}
						} while (json.ReadComma());
					}
					json.ReadObjectEnd();

					result.rules.Add(new QueryRule(property, sort, grouping, combine));
				}
				while (json.ReadComma());
			}
			json.ReadArrayEnd();

			return result;
		}

		/// <summary>
		/// Uses the same key names and strings that Read accepts, with combine written as its
		/// integer value.
		/// </summary>
		internal void Write(JsonWriter json)
		{
			json.WriteArrayStart();
			for (int i = 0; i < this.rules.Count; i++)
			{
				QueryRule rule = this.rules[i];
				json.WriteArrayItem();
				json.WriteObjectStart();
				json.WriteStringValue("property", rule.Property.Code);
				json.WriteStringValue("sort", rule.Sort == SortOrder.Ascending ? "ascending" : "descending");
				json.WriteStringValue("grouping", rule.Grouping == GroupingKindEnum.Disabled ? "noGrouping" : rule.Grouping == GroupingKindEnum.GroupAll ? "groupAll" : "noGrouping");
				json.WriteIntValue("combine", (int)rule.Combine);
				json.WriteObjectEnd();
			}
			json.WriteArrayEnd();
		}

		/// <summary>
		/// Order matters: the same rules in a different order are not equivalent.
		/// </summary>
		internal bool IsEquivalent(Query that)
		{
			if (that == null || this.rules.Count != that.rules.Count)
				return false;

			for (int i = 0; i < that.rules.Count; i++)
			{
				QueryRule rule2 = that.rules[i];
				QueryRule rule1 = this.rules[i];
				if (rule2.Property != rule1.Property || rule2.Grouping != rule1.Grouping || rule2.Combine != rule1.Combine || rule2.Sort != rule1.Sort)
					return false;
			}

			return true;
		}

		internal int Count
		{
			get { return this.rules.Count; }
		}

		internal QueryRule GetRule(int depth)
		{
			return this.rules[depth];
		}

		/// <summary>
		/// A property with dependencies needs the rule just above queryIndex to use one of them, so
		/// index 0 always fails for it. A property with dependencies [A] passes at index 2 only if
		/// rule 1 is on A. Then no rule from queryIndex back to 0 may already use the same property
		/// with Unique.
		/// </summary>
		internal bool IsContextValid(int queryIndex, AProperty property)
		{
			bool isParentFound;
			int parentIndex = queryIndex - 1;
			AProperty[] dependencies = property.Dependencies;
			if (dependencies != null) // this property has parents
			{
				isParentFound = false; // at start (when `queryIndex = 0`) parent property will never be found
				if (parentIndex >= 0) // we are not on start
				{
					for (int j = 0; j < dependencies.Length; j++)
					{
						if (dependencies[j] == this.rules[parentIndex].Property)
						{
							isParentFound = true;
							break;
						}
					}
				}
				if (!isParentFound) // required parent was not matched
					return false;
			}

			// go deeper
			while (queryIndex >= 0) // start again from our property
			{
				QueryRule rule = this.rules[queryIndex];
				if (rule.Property == property && rule.Combine == CombineKind.Unique)
					return false;
				queryIndex--;
			}
			return true;
		}

		internal static AProperty GetNongroupingProperty()
		{
			return TimeLoadedProperty.Definition;
		}

		/// <summary>
		/// A fresh query holds only the closing time-loaded rule, sorted descending with no
		/// grouping.
		/// </summary>
		internal static Query GetDefaultQuery()
		{
			return new Query()
			{
				rules =
				{
					new QueryRule(
						GetNongroupingProperty(),
						SortOrder.Descending,
						GroupingKindEnum.Disabled,
						CombineKind.None)
				}
			};
		}

		/// <summary>
		/// Inserts a new rule at depth with the property's first sort and first allowed combine,
		/// disabling grouping when that combine is None, then drops the rules after it. For
		/// example, with 4 rules and depth 1 the list grows to 5 and removeCount is 3. When the
		/// property's first combine is not None, removeCount becomes 2, leaving rules 0, 1 and the
		/// old last rule.
		/// </summary>
		internal bool SetProperty(int depth, AProperty property)
		{
			if (this.rules[depth].Property != property)
			{
				List<CombineKind> allowedCombines = GetAllowedCombines(depth, property);
				QueryRule newRule = new
					(
					property,
					property.Sorts[0],
					allowedCombines[0]==CombineKind.None ? GroupingKindEnum.Disabled: property.Grouping,
					allowedCombines[0]
					);
				// apply rule change

				this.rules.Insert(depth, newRule);

				int removeCount = this.rules.Count - (depth + 1);
				if (property.Combines[0] != CombineKind.None) // NonGrouping definition must be the last one, and we do not want to raze it
					removeCount--;
				this.rules.RemoveRange(depth + 1, removeCount);
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Keeps, in the property's order, only combines greater than the combine of every earlier
		/// rule on the same property. If an earlier rule on it uses Level2, then Level1 and Level2
		/// are dropped and Level3 remains.
		/// </summary>
		internal List<CombineKind> GetAllowedCombines(int depth, AProperty property)
		{
			var allowedCombines = new List<CombineKind>();

			foreach (CombineKind combine in property.Combines)
			{
				bool isCombineAvaiable = true;
				for (int i = depth; i > 0; i--)
				{
					QueryRule parentRule = this.rules[i - 1];
					if (parentRule.Property == property && combine <= parentRule.Combine) // redundant combining optimization
					{
						isCombineAvaiable = false;
						break;
					}
				}
				if (isCombineAvaiable)
					allowedCombines.Add(combine);
			}

			if (allowedCombines.Count == 0)
				allowedCombines.Add(CombineKind.None); // always allowed for grouping options from configuration 

			return allowedCombines;
		}

		internal bool SetSort(int depth, SortOrder sort)
		{
			QueryRule oldRule = this.rules[depth];
			if (oldRule.Sort != sort)
			{
				this.rules[depth] = new QueryRule(oldRule.Property, sort, oldRule.Grouping, oldRule.Combine);
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Applies an optional grouping change and then an optional combine change to the rule at
		/// depth, reporting each through the out values. Allowed combines are computed before
		/// either change. A combine outside the allowed list returns false at once, leaving any
		/// grouping change already applied in place.
		/// </summary>
		internal bool SetGrouping(int depth, bool setGrouping, GroupingKindEnum grouping, bool setCombine, CombineKind combine, out bool groupingChanged, out GroupingKindEnum oldGrouping, out bool combineChanged, out CombineKind oldCombine)
		{
			QueryRule oldRule = this.rules[depth];
			bool result = false;
			oldGrouping = oldRule.Grouping;
			groupingChanged = false;
			oldCombine = oldRule.Combine;
			combineChanged = false;
			var allowedCombines = GetAllowedCombines(depth, oldRule.Property);

			if (depth == this.rules.Count - 1) // the last rule (NonGrouping) always must to be noGrouping noGroup unique
				return false;

			if (setGrouping && grouping != oldRule.Grouping)
			{
				this.rules[depth] = new QueryRule(oldRule.Property, oldRule.Sort, grouping, oldRule.Combine);
				groupingChanged = true;
				result = true;
			}

			if (setCombine && combine != oldRule.Combine)
			{
				// if asked combine not allowed - reject whole upper operation
				if (allowedCombines.IndexOf(combine) < 0)
					return false;

				this.rules[depth] = new QueryRule(oldRule.Property, oldRule.Sort, this.rules[depth].Grouping, combine);
				combineChanged = true;
				result = true;
			}


			// Uses the grouping from before this call. For example, rules [P, Q, P, T] at depth 0
			// lose the P at index 2, and then a P Unique GroupAll rule is inserted at index 1 if
			// Unique is allowed.
			if (oldRule.Property is APathProperty && oldRule.Grouping == GroupingKindEnum.GroupAll)
			{
				// remove redundant rules after (works for all property kinds except the NonGrouping Definition/TimeLoaded)
				for (int i = this.rules.Count - 2; i >= depth + 1; i--) // `this.rules.Count - 2` because the last one is strictly Non-Grouping for our mechanism to work
				{
					if (this.rules[i].Property == oldRule.Property)
					{
						this.rules.RemoveAt(i);
						result = true;
					}
				}

				if (oldRule.Combine != CombineKind.Unique && allowedCombines.IndexOf(CombineKind.Unique) >= 0)
				{
					// add rule for membership groups if we are on Path
					this.rules.Insert(depth + 1, new QueryRule(oldRule.Property, oldRule.Property.Sorts[0], GroupingKindEnum.GroupAll, CombineKind.Unique));
					result = true;
				}
			}

			return result;
		}

	}

}
