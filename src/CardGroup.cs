/*
 * Builds and keeps a tree of card groups in which each level sorts its members by the grouping
 * value from that level's query rule. Cards enter at the root through DealCardRecursive and go
 * down one level per rule into existing or new subgroups; at a level whose rule does not group,
 * they end up as entries. Opened groups are tracked by text key in the tree's OpenedGroups set,
 * which both SetOpened and the JSON read/write keep up to date. RootRead must see the rules before
 * the folder path, because that path is decoded with the rules' combine kinds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Scriptorium
{
	internal sealed class CardGroup : ACardTreeNode
	{
		private QueryRule rule; // extract this from the Query and store with the groupeditems, since we may have switched queries since we were created (means query.count != cardgroup.level.count)
		/// <summary>
		/// Holds either subgroups or card entries, sorted by grouping value; members with an empty
		/// value sit at the end, and BinarySearch depends on that order.
		/// </summary>
		internal readonly List<ACardTreeNode> Members;
		private int firstVisible;
		private bool opened;

		/// <summary>
		/// A group with no parent is the root, which starts opened and is never recorded in
		/// OpenedGroups.
		/// </summary>
		internal CardGroup(CardGroup parent, QueryRule rule, GValue groupingValue) : base(parent, groupingValue)
		{
			this.rule = rule;
			this.Members = new List<ACardTreeNode>();

			if (parent == null)
				this.opened = true;
		}

		/// <summary>
		/// Absent keys leave the defaults: null query, null path and 0. Unknown keys are consumed
		/// and skipped, so newer files still load.
		/// </summary>
		internal static void RootRead(CardTree2 cardTree, JsonParser json, out Query query, out List<SPropertyValue> currentGroupPath, out int firstVisible)
		{
			query = null;
			currentGroupPath = null;
			firstVisible = 0;

			if (json.ReadObjectStart())
			{
				do
				{
					switch (json.ReadKeyName())
					{
						case "f_rules":

							query = Query.Read(json);

							break;

						// The path is decoded with the query read so far, so this key works only
						// after f_rules; RootWrite writes f_rules first for that reason.
						case "f_currentFolderPath":

							currentGroupPath = ReadGroupPath(json, query);

							break;

						case "f_firstVisible":

							firstVisible = json.ReadInt();

							break;

						case "f_opened":

							ReadOpenedStatus(json, cardTree);

							break;

						default:

							json.ReadValue(); // ignore item

							break;
					}
				}
				while (json.ReadComma());
			}

			json.ReadObjectEnd();
		}

		/// <summary>
		/// Each element is a [propertyCode, value] pair. The counter i ties element i to query rule
		/// i, whose combine kind decodes the value; a JSON null gives an empty grouping value.
		/// </summary>
		private static List<SPropertyValue> ReadGroupPath(JsonParser json, Query query)
		{
			List<SPropertyValue> path = new List<SPropertyValue>();

			if (json.ReadArrayStart())
			{
				int i = 0;

				do
				{
					if (json.ReadArrayStart())
					{
						GValue groupingValue;

						string pc = json.ReadString();
						AProperty property = Schema.Properties[pc];

						json.ReadComma();

						if (json.IsAtNull)
						{
							json.ReadNull();

							groupingValue = GValue.Empty; // corresponding global rule is probably grouping, and therefore this actually could be undefined
						}
						else
						{
							groupingValue = property.ReadGroupingValue(json, query.GetRule(i).Combine);
						}

						path.Add(new SPropertyValue(property, groupingValue));
					}

					json.ReadArrayEnd();

					++i;
				}
				while (json.ReadComma());
			}

			json.ReadArrayEnd();

			return path;
		}

		/// <summary>
		/// If OpenedGroups is empty, f_opened is omitted. RootRead then never calls
		/// ReadOpenedStatus, so the set is left as it was rather than cleared.
		/// </summary>
		internal static void RootWrite(CardTree2 cardTree, JsonWriter json, Query query, List<SPropertyValue> currentGroupPath, int firstVisible)
		{
			json.WriteObjectStart();

			json.WriteKey("f_rules");
			query.Write(json);

			json.WriteKey("f_currentFolderPath");
			CardGroup.WriteGroupPath(json, currentGroupPath, query);

			if (firstVisible > 0) // firstVisible==0 is default, so skip writing it
				json.WriteIntValue("f_firstVisible", firstVisible);

			if (cardTree.OpenedGroups.Count > 0)
			{
				json.WriteKey("f_opened");
				CardGroup.WriteOpenedStatus(json, cardTree);
			}

			json.WriteObjectEnd();
		}

		private static void WriteGroupPath(JsonWriter json, List<SPropertyValue> path, Query query)
		{
			if (path == null)
			{
				json.WriteNull();
				return;
			}

			json.WriteArrayStart();

			for (int i = 0; i < path.Count; ++i)
			{
				json.WriteArrayItem();
				json.WriteArrayStart();

				json.WriteArrayItemString(path[i].Property.Code);

				// Empty values are written as null, which ReadGroupPath turns back into
				// GValue.Empty.
				if (path[i].GroupingValue.IsEmpty)
				{
					json.WriteArrayItem();
					json.WriteNull();
				}
				else
				{
					path[i].Property.WriteGroupingValue(json, path[i].GroupingValue, query.GetRule(i).Combine);
				}

				json.WriteArrayEnd();
			}

			json.WriteArrayEnd();
		}

		/// <summary>
		/// Undefined values always sit last, so only the last member is checked for reuse. The cast
		/// assumes this level holds subgroups.
		/// </summary>
		internal CardGroup EnsureUndefinedSubgroup(QueryRule rule)
		{
			CardGroup subgroup = this.Members.Count == 0 ? null : (CardGroup)this.Members[^1];

			if (subgroup == null || !subgroup.GroupingValue.IsEmpty)
			{
				subgroup = new CardGroup(this, rule, GValue.Empty);
				this.Members.Add(subgroup);

				this.IsLayoutValid = false;
			}

			return subgroup;
		}

		internal void Remove(ACardTreeNode member)
		{
			this.Members.Remove(member);
			this.IsLayoutValid = false;
		}

		/// <summary>
		/// Calls to this are removed from non-DEBUG builds. The method walks the members in order
		/// and skips stale entries and undefined groups.
		/// </summary>
		[Conditional("DEBUG")]
		private void DebugVerifySorted()
		{
			GValue lastGroupingValue = GValue.Empty;

			for (int i = 0; i < this.Members.Count; ++i)
			{
				ACardTreeNode member = this.Members[i];

				CardEntry cardEntry = member as CardEntry;
				CardGroup cardGroup = member as CardGroup;

				if (cardEntry != null && cardEntry.Version != cardEntry.Card.Version)
					continue;

				if (cardGroup != null && cardGroup.GroupingValue.IsEmpty)
					continue;

				if (!lastGroupingValue.IsEmpty)
				{
					GValue groupingValue = member.GroupingValue;

					if (groupingValue.NotEmpty)
						this.rule.Property.CompareGroupingValues(groupingValue, lastGroupingValue, this.rule.Combine);
				}

				lastGroupingValue = member.GroupingValue;
			}
		}

		/// <summary>
		/// Gives the lower bound: the first index whose value is not less than the given one.
		/// Empty-valued members count as not less, so searches land before them. Example: values
		/// [A, C, E, empty]; C gives 1, D gives 2, Z gives 3.
		/// </summary>
		internal int BinarySearch(GValue groupingValue)
		{
			AProperty property = this.rule.Property;
			CombineKind combine = this.rule.Combine;
			List<ACardTreeNode> members = this.Members;

			int insertionIndex1 = 0;
			int insertionIndex2 = members.Count;

			while (insertionIndex1 < insertionIndex2) // bisection search for insert/overwrite point
			{
				int mid = (insertionIndex1 + insertionIndex2) / 2;

				GValue cardGroupingValue = members[mid].GroupingValue;

				if (cardGroupingValue.NotEmpty && property.CompareGroupingValues(cardGroupingValue, groupingValue, combine) < 0)
					insertionIndex1 = mid + 1;
				else
					insertionIndex2 = mid;
			}

			return insertionIndex2;
		}

		/// <summary>
		/// Walks down to the groups at the given depth. It optionally empties them and then adopts
		/// the query's current rule for that level, so later deals are no longer rejected as
		/// obsolete.
		/// </summary>
		internal void ClearLevel(CardTree2 cardTree, Query query, int depth, bool deleteMembers)
		{
			if (depth == this.Depth) // achived our depth level?
			{
				if (deleteMembers)
				{
					// Members go to the tree before the list is cleared; cleared first, there
					// would be nothing left to hand over.
					cardTree.AddPurgedMembers(this);
					this.Members.Clear();
					this.IsLayoutValid = false;
				}

				this.rule = query.GetRule(depth); // now that we are empty, we can update our rule

				return;
			}

			for (int i = 0; i < this.Members.Count; ++i)
			{
				CardGroup subgroup = this.Members[i] as CardGroup;

				if (subgroup != null)
					subgroup.ClearLevel(cardTree, query, depth, deleteMembers);
			}
		}

		private void CreateCardEntry(int insertionIndex, ACard card, GValue groupingValue)
		{
			CardEntry cardEntry = new CardEntry(this, card, groupingValue);

			this.Members.Insert(insertionIndex, cardEntry);
			this.IsLayoutValid = false;
		}

		/// <summary>
		/// The new subgroup takes the rule of the next level, and the card is dealt into it at
		/// once, so a group is never created empty.
		/// </summary>
		private void CreateCardGroup(int insertionIndex, ACard card, Query query, int depth, AProperty groupingProperty, GValue groupingValue, CombineKind combine)
		{
			CardGroup subgroup = new CardGroup(this, query.GetRule(depth + 1), groupingValue);

			this.Members.Insert(insertionIndex, subgroup);
			this.IsLayoutValid = false;

			subgroup.DealCardRecursive(card, query, depth + 1);
		}

		// The entries of the card's latest deal carry its highest version; older entries left in folders the card
		// has left stay stale, for the next folder read to drop.
		internal void ValidateCardInViewRecursive(ACard card, long latestVersion)
		{
			for (int mi = 0; mi < Members.Count; ++mi)
			{
				CardEntry cardEntry = Members[mi] as CardEntry;

				if (cardEntry != null)
				{
					if (cardEntry.Card == card && cardEntry.Version == latestVersion)
						cardEntry.Validate();
				}
				else
				{
					((CardGroup)Members[mi]).ValidateCardInViewRecursive(card, latestVersion);
				}
			}
		}

		/// <summary>
		/// Returns the highest version among all entries of the card anywhere below this group, or
		/// 0 if there are none. Example: entries with versions 3 and 5 give 5.
		/// </summary>
		internal long GetLatestCardVersionRecursive(ACard card)
		{
			long latestVersion = 0;
			for (int mi = 0; mi < Members.Count; ++mi)
			{
				CardEntry cardEntry = Members[mi] as CardEntry;

				if (cardEntry != null)
				{
					if (cardEntry.Card == card)
						latestVersion = Math.Max(latestVersion, cardEntry.Version);
				}
				else
				{
					latestVersion = Math.Max(latestVersion, ((CardGroup)Members[mi]).GetLatestCardVersionRecursive(card));
				}
			}
			return latestVersion;
		}

		/// <summary>
		/// Marks every entry of the card below this group, whatever its version.
		/// </summary>
		internal void InvalidateCardInViewRecursive(ACard card)
		{
			for (int mi = 0; mi < Members.Count; ++mi)
			{
				CardEntry cardEntry = Members[mi] as CardEntry;

				if (cardEntry != null)
				{
					if (cardEntry.Card == card)
						cardEntry.Invalidate();
				}
				else
				{
					((CardGroup)Members[mi]).InvalidateCardInViewRecursive(card);
				}
			}
		}

		/// <summary>
		/// depth is this group's query level, and subgroups receive depth + 1. A card with no
		/// stored value goes to the end of the list, or into the trailing undefined subgroup. A
		/// multi-valued property inserts the card once per value, so one card can appear in several
		/// groups.
		/// </summary>
		internal void DealCardRecursive(ACard card, Query query, int depth)
		{
			if (this.rule != query.GetRule(this.Depth)) // did the query rule at our level changed since creation? Then we are obsolete and can be pruned on rebuild
				return;

			AProperty property = this.rule.Property;
			SValue storedValue = property.GetStoredValue(card);

			if (storedValue.IsEmpty)
			{
				if (this.rule.Grouping == GroupingKindEnum.Disabled)
				{
					// Empty entries are appended at the end, so searching backward finds an
					// existing one soonest; the cast assumes a non-grouping level holds only
					// entries.
					for (int i = this.Members.Count - 1; i >= 0; --i) // assume it is near the end
					{
						CardEntry cardEntry = (CardEntry)this.Members[i];

						if (cardEntry.Card == card) // card already exists, update groupingvalue in case the group name has changed
						{
							cardEntry.UpdateVersion(card);
							return;
						}
					}

					this.CreateCardEntry(this.Members.Count, card, GValue.Empty); // not sorted, append empty at end of list
				}
				else
				{
					CardGroup undefinedSubgroup = this.EnsureUndefinedSubgroup(query.GetRule(depth + 1));

					undefinedSubgroup.DealCardRecursive(card, query, depth + 1);
				}

				return;
			}

			if (property.Cardinality == CardinalityEnum.Singular)
				this.InsertCard(card, storedValue, query, depth);
			else
			{
				SValue[] values = storedValue.AsArray;

				for (int vi = 0; vi < values.Length; ++vi)
					this.InsertCard(card, values[vi], query, depth);
			}
		}

		/// <summary>
		/// Grouping levels either reuse the subgroup found at the lower-bound index, if its value
		/// matches, or insert a new subgroup there. Non-grouping levels update the card's existing
		/// entry or insert a new one.
		/// </summary>
		private void InsertCard(ACard card, SValue storedValue, Query query, int depth)
		{
			AProperty property = this.rule.Property;
			CombineKind combine = this.rule.Combine;

			// Multi-valued path values that contradict a folder higher up on this branch are
			// dropped.
			if (property.Cardinality == CardinalityEnum.Multiple && !this.IsValueAllowedInContext(property, storedValue))
				return;

			GValue groupingValue = property.GetGroupingValue(storedValue, combine);

			int insertionIndex = this.BinarySearch(groupingValue);

			if (this.rule.Grouping == GroupingKindEnum.Disabled) // non grouping case
			{
				CardEntry cardEntry = null; // try find and update existing card, handles the case of groupingvalue changed, need to rearrange

				// Only entries from the lower bound onward are searched. A found entry keeps its
				// place and only has its version updated.
				for (int i = insertionIndex; i < this.Members.Count; ++i) // search for existing entry after group of same values
				{
					CardEntry searchedCardEntry = (CardEntry)this.Members[i];

					if (searchedCardEntry.Card == card)
					{
						cardEntry = searchedCardEntry;
						insertionIndex = i;
						break;
					}
				}

				if (cardEntry != null)
				{
					cardEntry.UpdateVersion(card);
				}
				else
				{
					this.CreateCardEntry(insertionIndex, card, groupingValue);
				}

				return;
			}

			if (insertionIndex < this.Members.Count) // check for a CardGroup with the same grouping value. Deal card recursively.
			{
				CardGroup existingCardGroup = (CardGroup)this.Members[insertionIndex];

				// An undefined group is never matched, so a defined value gets a new group
				// inserted before it.
				if (!existingCardGroup.GroupingValue.IsEmpty && property.ValueMatchesCardGroup(existingCardGroup, groupingValue, combine))
				{
					existingCardGroup.DealCardRecursive(card, query, depth + 1);
					return;
				}

				this.CreateCardGroup(insertionIndex, card, query, depth, property, groupingValue, combine);
			}
			else
			{
				this.CreateCardGroup(insertionIndex, card, query, depth, property, groupingValue, combine);
			}
		}

		/// <summary>
		/// The key is the parent's grouping property code plus this group's value. Groups with the
		/// same parent property and value in different branches therefore share one opened state.
		/// </summary>
		private string GetKeyForOpenedHashSet()
		{
			// assemble unique string key: concatenate grouping property on this level, with the grouping value

			if (this.Parent == null) // this is root group
				return "/";

			return this.Parent.rule.Property.Code + "=" + this.GroupingValue.ToString(); // e.g. "506bbae2-e5f1-4dac-ac59-c223220d8f89=@_sps";
		}

		/// <summary>
		/// The root keeps the opened state set by its constructor.
		/// </summary>
		internal void CheckOpenedState(CardTree2 cardTree)
		{
			if (this.Parent == null) // this is root group
				return;

			this.opened = cardTree.OpenedGroups.Contains(this.GetKeyForOpenedHashSet());
		}

		/// <summary>
		/// Only an actual change updates the set and requests a save of the card tree.
		/// </summary>
		internal void SetOpened(CardTree2 cardTree, bool value)
		{
			if (this.opened != value)
			{
				this.opened = value;

				if (this.Parent == null) // this is root group, don't store in openedGroups
					return;

				if (this.opened)
					cardTree.OpenedGroups.Add(this.GetKeyForOpenedHashSet());
				else
					cardTree.OpenedGroups.Remove(this.GetKeyForOpenedHashSet());


				RequestSaveCardTree.AddRequest(cardTree.Library).Forget();
			}
		}

		/// <summary>
		/// The set is cleared first, so a read replaces it; null keys are skipped. A non-array
		/// value is consumed and leaves the set empty.
		/// </summary>
		private static void ReadOpenedStatus(JsonParser json, CardTree2 cardTree)
		{
			cardTree.OpenedGroups.Clear();

			if (json.ReadArrayStart())
			{
				do
				{
					string key = json.ReadString();

					if (key != null)
						cardTree.OpenedGroups.Add(key);
				}
				while (json.ReadComma());

				json.ReadArrayEnd();
			}
			else
			{
				json.ReadValue();
			}
		}

		private static void WriteOpenedStatus(JsonWriter json, CardTree2 cardTree)
		{
			json.WriteArrayStart();

			foreach (string key in cardTree.OpenedGroups)
				json.WriteArrayItemString(key);

			json.WriteArrayEnd();
		}

		/// <summary>
		/// Rebuilds OpenedGroups from the groups that are currently opened, dropping keys of groups
		/// that no longer exist. It runs at most once every 30 days, measured by the stored
		/// timestamp.
		/// </summary>
		internal static void PurgeOpenedStatusSet(CardTree2 cardTree, CardGroup folder)
		{
			if (folder == null) // null means root call, null isn't valid anywhere else
			{
				if (DateTime.Now - AppSettings.Libraryview_purgeOpenedTime < TimeSpan.FromDays(30.0)) // purging is slowish, don't do this too often
					return;

				AppSettings.Libraryview_purgeOpenedTime = DateTime.Now;

				cardTree.OpenedGroups.Clear();

				PurgeOpenedStatusSet(cardTree, cardTree.RootGroup);
				return;
			}

			// The root is opened, so this traversal also adds its "/" key.
			if (folder.Opened)
				cardTree.OpenedGroups.Add(folder.GetKeyForOpenedHashSet());

			// The loop stops at the first entry, because a level holding entries has no subgroups.
			for (int mi = 0; mi < folder.Members.Count; ++mi)
			{
				if (folder.Members[mi] is CardEntry) // don't need to traverse into cards
					break;

				PurgeOpenedStatusSet(cardTree, (CardGroup)folder.Members[mi]);
			}
		}

		/// <summary>
		/// Checks only strict ancestors: the walk starts at the argument's parent, so a group does
		/// not contain itself.
		/// </summary>
		internal bool Contains(CardGroup cardGroup)
		{
			for (; ; )
			{
				cardGroup = cardGroup.Parent;

				if (cardGroup == null) // reached root path
					return false;

				if (cardGroup == this)
					return true;
			}
		}

		/// <summary>
		/// Counts the parent links, so the root is 0 and a grandchild of the root is 2.
		/// </summary>
		internal int Depth
		{
			get
			{
				int depth = -1;

				for (CardGroup group = this; group != null; group = group.Parent)
					depth += 1;

				return depth;
			}
		}

		internal QueryRule Rule
		{
			get
			{
				return this.rule;
			}
		}

		internal SValue GroupingValueAsSValue
		{
			get
			{
				return this.GroupingValue.AsSValue;
			}
		}

		/// <summary>
		/// Builds a list with one element per level, from the root down; element i pairs rule i's
		/// property with the group value chosen at that level. This matches the index use in
		/// WriteGroupPath.
		/// </summary>
		internal List<SPropertyValue> GetCardGroupPath()
		{
			if (this.Parent == null) // is this the root?
				return new List<SPropertyValue>();

			List<SPropertyValue> path = this.Parent.GetCardGroupPath();

			QueryRule parentLevelRule = this.Parent.rule;

			path.Add(new SPropertyValue(parentLevelRule.Property, this.GroupingValue));

			return path;
		}

		internal int FirstVisible
		{
			get
			{
				return this.firstVisible;
			}
			set
			{
				this.firstVisible = value;
			}
		}

		internal bool Opened
		{
			get
			{
				return this.opened;
			}
		}

		/// <summary>
		/// True when this group is any ancestor of the node, direct or indirect.
		/// </summary>
		internal bool Contains(ACardTreeNode cardTreeNode)
		{
			while (cardTreeNode != null)
			{
				if (cardTreeNode.Parent == this)
					return true;

				cardTreeNode = cardTreeNode.Parent;
			}

			return false;
		}

		/// <summary>
		/// The array is filled from the end while walking up, so index 0 holds the root and the
		/// last index holds this group.
		/// </summary>
		private SPropertyValue[] CollectCardGroupProperties()
		{
			int level = this.Depth + 1;

			SPropertyValue[] values = new SPropertyValue[level];

			CardGroup group = this;

			while (group != null)
			{
				values[--level] = new SPropertyValue(group.GroupingProperty, group.GroupingValue);

				group = group.Parent;
			}

			return values;
		}

		/// <summary>
		/// subgroup trails one step behind group, so each matching ancestor is tested against its
		/// own child on this branch.
		/// </summary>
		private bool IsValueAllowedInContext(AProperty property, SValue storedValue)
		{
			if (!(property is APathProperty)) // relevant for path properties only
				return true;

			CardGroup subgroup = this;

			for (CardGroup group = subgroup.Parent; group != null; group = group.Parent)
			{
				QueryRule rule = group.rule;

				if (rule.Property == property)
				{
					GValue groupingValue = property.GetGroupingValue(storedValue, rule.Combine);

					if (!property.ValueMatchesCardGroup(subgroup, groupingValue, rule.Combine))
						return false;
				}

				subgroup = group;
			}

			return true;
		}

		/// <summary>
		/// Maps each ancestor's rule property to the value chosen under it. Dictionary.Add throws
		/// if two levels group by the same property.
		/// </summary>
		private Dictionary<AProperty, GValue> GetContextValues()
		{
			Dictionary<AProperty, GValue> contextValues = new Dictionary<AProperty, GValue>();

			for (CardGroup group = this; group.Parent != null; group = group.Parent)
			{
				QueryRule rule = group.Parent.rule;

				contextValues.Add(rule.Property, group.GroupingValue);
			}

			return contextValues;
		}
	}
}
