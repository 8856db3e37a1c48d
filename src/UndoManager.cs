/*
 * Keeps a linear undo/redo history for a card tree and builds the text that describes recorded
 * changes. undoHistory holds records in order, and undoDepth splits it: entries before it can be
 * undone, entries from it onward can be redone. Units arrive through AddUndoUnit, either straight
 * into history or into the group opened by OpenUndoGroup until CloseUndoGroup commits it; new
 * recording drops the redo part first. DoUndo replays a record through its units' Play and sets
 * doingUndoRedo while it runs, so changes made by the replay are not recorded again. The static
 * Get*Explanation helpers turn change logs into short descriptions.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Scriptorium
{
    sealed class UndoManager
    {
        private CardTree2 cardTree;

        private List<AUndoRecord> undoHistory;
        /// <summary>
        /// The number of records currently applied. It stays between 0 and undoHistory.Count.
        /// </summary>
        private int undoDepth;
        /// <summary>
        /// At most one group is open at a time; the field is null when none is open.
        /// </summary>
        private UndoGroup openedUndoGroup;
        /// <summary>
        /// While this is true, every recording method returns without effect.
        /// </summary>
        private bool doingUndoRedo;

        internal UndoManager(CardTree2 cardTree)
        {
            this.cardTree = cardTree;
            this.undoHistory = new List<AUndoRecord>();
            this.undoDepth = 0;
            this.openedUndoGroup = null! ;
            this.doingUndoRedo = false;
        }

        /// <summary>
        /// Starting a grouped action discards the redo entries. If a group is already open, it
        /// returns null and only the outermost caller's group collects the units, although the redo
        /// stack is still cleared in that nested case. It also returns null while a replay is
        /// running.
        /// </summary>
        internal UndoGroup OpenUndoGroup(ActionKind action)
        {
            if (!this.doingUndoRedo)
            {
                this.ClearRedoStack();
                if (this.openedUndoGroup == null)
                {
                    this.openedUndoGroup = new UndoGroup(action);
                    return this.openedUndoGroup;
                }
            }
            return null! ;
        }

        /// <summary>
        /// Commits only when given the exact group that is open; any other group is ignored. An
        /// empty group adds nothing. A one-unit group is stored as that unit, so the history entry
        /// carries the unit's own Action rather than the group's. Larger groups are stored whole.
        /// The depth then points past the new entry.
        /// </summary>
        internal void CloseUndoGroup(UndoGroup openedUndoGroup)
        {
            if (!this.doingUndoRedo)
            {
                if (openedUndoGroup == this.openedUndoGroup)
                {
                    if (openedUndoGroup.Count != 0)
                    {
                        if (openedUndoGroup.Count == 1)
                        {
                            this.undoHistory.Add(openedUndoGroup.GetUnit(0));
                        }
                        else
                        {
                            this.undoHistory.Add(openedUndoGroup);
                        }
                    }
                    this.undoDepth = this.undoHistory.Count;
                    this.openedUndoGroup = null! ;
                }
            }
        }

        /// <summary>
        /// Removes every entry from undoDepth to the end by repeating RemoveAt at the same index.
        /// With 5 entries and depth 3, indices 3 and 4 go and 3 entries remain.
        /// </summary>
        private void ClearRedoStack()
        {
            if (!this.doingUndoRedo)
            {
                while (this.undoDepth < this.undoHistory.Count)
                {
                    this.undoHistory.RemoveAt(this.undoDepth);
                }
            }
        }

        /// <summary>
        /// Inside an open group, the unit waits there until the group is closed. Otherwise the redo
        /// part is dropped and the unit becomes its own history entry at once.
        /// </summary>
        internal void AddUndoUnit(AUndoUnit undoUnit)
        {
            if (!this.doingUndoRedo)
            {
                if (this.openedUndoGroup != null)
                {
                    this.openedUndoGroup.Add(undoUnit);
                }
                else
                {
                    this.ClearRedoStack();
                    this.undoHistory.Add(undoUnit);
                    this.undoDepth = this.undoHistory.Count;
                }
            }
        }

        /// <summary>
        /// forward true asks about redo, meaning the entry at undoDepth; false asks about undo,
        /// meaning the entry just below it. It returns that entry's Action, or None when there is
        /// no entry in that direction. A record whose Action is None is therefore reported as
        /// nothing to do.
        /// </summary>
        internal ActionKind CanUndo(bool forward)
        {
            AUndoRecord undoRecord = null! ;
            if (forward)
            {
                if (this.undoDepth < this.undoHistory.Count)
                {
                    undoRecord = this.undoHistory[this.undoDepth];
                }
            }
            else
            {
                if (this.undoDepth > 0)
                {
                    undoRecord = this.undoHistory[this.undoDepth - 1];
                }
            }
            if (undoRecord != null)
            {
                return undoRecord.Action;
            }
            return ActionKind.None;
        }

        /// <summary>
        /// Disable and Enable set the same flag DoUndo uses, so DoUndo clears it again whenever it
        /// finishes or fails.
        /// </summary>
        internal void DisableHistoryRecording()
        {
            this.doingUndoRedo = true;
        }

        internal void EnableHistoryRecording()
        {
            this.doingUndoRedo = false;
        }

        /// <summary>
        /// Returns null when CanUndo reports None. The depth moves before the record is played: up
        /// one for redo, down one for undo. The returned map lists, for each card touched, the
        /// properties the units appended while playing.
        /// </summary>
        internal Dictionary<ACard, List<AProperty>> DoUndo(bool forward)
        {
            if (this.CanUndo(forward) == ActionKind.None)
            {
                return null! ;
            }
            AUndoRecord undoRecord;
            if (forward)
            {
                undoRecord = this.undoHistory[this.undoDepth];
                this.undoDepth++;
            }
            else
            {
                undoRecord = this.undoHistory[this.undoDepth  - 1];
                this.undoDepth--;
            }
            try
            {
                this.doingUndoRedo = true;
                Dictionary<ACard, List<AProperty>> bookCardsAffectedByUndoRedo = new Dictionary<ACard, List<AProperty>>();
                // A group's units replay in recorded order for redo and in reverse order for undo,
                // so the latest change inside the group is reverted first.
                if (undoRecord is UndoGroup)
                {
                    UndoGroup undoGroup = (UndoGroup)undoRecord;
                    if (forward)
                    {
                        for (int i = 0; i < undoGroup.Count; i++)
                        {
                            undoGroup.GetUnit(i).Play(this.cardTree, forward, bookCardsAffectedByUndoRedo);
                        }
                    }
                    else
                    {
                        for (int j = undoGroup.Count - 1; j >= 0; j--)
                        {
                            undoGroup.GetUnit(j).Play(this.cardTree, forward, bookCardsAffectedByUndoRedo);
                        }
                    }
                }
                else
                {
                    ((AUndoUnit)undoRecord).Play(this.cardTree, forward, bookCardsAffectedByUndoRedo);
                }
                this.doingUndoRedo = false;
                return bookCardsAffectedByUndoRedo;
            }
            catch (Exception exc)
            {
                // The flag is reset before the exception is passed on, so recording resumes even
                // after a failed replay. undoDepth keeps its moved value.
                this.doingUndoRedo = false;
                AnalyticsTracker.CountError(76);
                throw exc;
            }
        }

        /// <summary>
        /// Builds "delete-name-key: v1,v2" from the first record of each log, so every log must
        /// hold at least one record. The property comes from the first log. Old values are
        /// deduplicated with IndexOf on SValue before formatting, so logs with old values A, B, A
        /// give "key: A,B". Null or empty input gives the empty string.
        /// </summary>
        internal static string GetRemoveExplanation(IList<PropertyChangeRecord>[] changeLogs)
        {
            string explanation = "";
            if (changeLogs != null && changeLogs.Length != 0)
            {
                List<SValue> propertyValues = new List<SValue>();
                string valueNameStr = "";
                AProperty? property = null;
                for (int i = 0; i < changeLogs.Length; i++)
                {
                    IList<PropertyChangeRecord> changeLog = changeLogs[i];
                    if (property == null)
                    {
                        property = changeLog[0].Property;
                    }
                    SValue oldValue = changeLog[0].OldValue;
                    if (propertyValues.IndexOf(oldValue) < 0)
                    {
                        propertyValues.Add(oldValue);
                        string valueName = changeLog[0].Property.FormatPropertyValue(oldValue, CombineKind.Unique, true)! ;
                        if (valueNameStr == "")
                        {
                            valueNameStr = valueName;
                        }
                        else
                        {
                            valueNameStr = valueNameStr + "," + valueName;
                        }
                    }
                }
                if (property == null)
                {
                    property = TitleProperty.Definition;
                }
                explanation = property.GetNameFormKey(NameFormEnum.Delete) + ": " + valueNameStr;
            }
            return explanation;
        }

        /// <summary>
        /// Merges every record of every log into one entry per property, keeping distinct formatted
        /// old and new strings, and picks one wording (Add, Delete or Change) for all entries. For
        /// example, two one-record logs that add X and Y to the same property give state Add, the
        /// text "key: X,Y" and action Move.
        /// </summary>
        internal static ActionExplanation GetMoveExplanation(IList<PropertyChangeRecord>[] changeLogs)
        {
            string explanation = "";
            ActionKind action = ActionKind.None;
            if (changeLogs != null && changeLogs.Length != 0)
            {
                IList<PropertyChangeRecord> changeLog;
                List<PropertyChangeAggregate> aggregate = new List<PropertyChangeAggregate>();
                NameFormEnum state = NameFormEnum.None;
                for (int i = 0; i < changeLogs.Length; i++)
                {
                    changeLog = changeLogs[i];
                    for (int j = 0; j < changeLog.Count; j++)
                    {
                        PropertyChangeRecord cv = changeLog[j];

                        // find aggregate
                        int aggIndex = 0;
                        // Searches linearly by reference on Property. A property not seen before
                        // gets a new aggregate at the end, so aggIndex is valid either way.
                        for (; aggIndex < aggregate.Count; aggIndex++)
                        {
                            if (aggregate[aggIndex].Property == cv.Property)
                            {
                                break;
                            }
                        }
                        if (aggIndex == aggregate.Count)
                        {
                            aggregate.Add(new PropertyChangeAggregate(cv.Property));
                        }

                        // accumulate
                        string? oldValueStr = null;
                        // An empty old value, or one that formats to null, leaves oldValueStr
                        // null, and the state logic below reads that as an addition.
                        if (!cv.OldValue.IsEmpty)
                        {
                            oldValueStr = cv.Property.FormatPropertyValue(cv.OldValue, CombineKind.Unique, true);
                            if (oldValueStr != null && aggregate[aggIndex].OldValues.IndexOf(oldValueStr) < 0)
                            {
                                aggregate[aggIndex].OldValues.Add(oldValueStr);
                            }
                        }
                        if (!cv.NewValue.IsEmpty)
                        {
                            string? newValueStr = cv.Property.FormatPropertyValue(cv.NewValue, CombineKind.Unique, true);
                            if (newValueStr != null && aggregate[aggIndex].NewValues.IndexOf(newValueStr) < 0)
                            {
                                aggregate[aggIndex].NewValues.Add(newValueStr);
                            }
                        }

                        // determine state
                        if (state != NameFormEnum.Change)
                        {
                            // Only logs with exactly one record can give Add or Delete. No old
                            // value means Add; an old value with an empty new value means Delete;
                            // both present means Change. Mixing Add and Delete across logs gives
                            // Change, a log with several records forces Change, and once Change is
                            // reached it stays.
                            if (changeLog.Count == 1)
                            {
                                if (oldValueStr == null)
                                {
                                    // no old value
                                    if (state == NameFormEnum.None || state == NameFormEnum.Add)
                                    {
                                        state = NameFormEnum.Add;
                                    }
                                    else
                                    {
                                        state = NameFormEnum.Change;
                                    }
                                }
                                else
                                {
                                    if (changeLog[0].NewValue.IsEmpty)
                                    {
                                        if (state == NameFormEnum.None || state == NameFormEnum.Delete)
                                        {
                                            state = NameFormEnum.Delete;
                                        }
                                        else
                                        {
                                            state = NameFormEnum.Change;
                                        }
                                    }
                                    else
                                    {
                                        state = NameFormEnum.Change;
                                    }
                                }
                            }
                            else
                            {
                                state = NameFormEnum.Change;
                            }
                        }
                    }
                }
                // Each property's values are joined with commas, and property segments are joined
                // with " ; ". Add gives "key: new" with action Move, Delete gives "key: old" with
                // action Remove, and Change gives "key: old ➜ new" with action Move. With no
                // records at all, the action stays None and the text is empty.
                for (int i = 0; i < aggregate.Count; i++)
                {
                    StringBuilder oldResultStrBuilder = new StringBuilder();
                    for (int j = 0; j < aggregate[i].OldValues.Count; j++)
                    {
                        if (j > 0)
                        {
                            oldResultStrBuilder.Append(",");
                        }
                        oldResultStrBuilder.Append(aggregate[i].OldValues[j]);
                    }
                    string oldResultStr = oldResultStrBuilder.ToString();
                    StringBuilder newResultStrBuilder = new StringBuilder();
                    for (int j = 0; j < aggregate[i].NewValues.Count; j++)
                    {
                        if (j > 0)
                        {
                            newResultStrBuilder.Append(",");
                        }
                        newResultStrBuilder.Append(aggregate[i].NewValues[j]);
                    }
                    string newResultStr = newResultStrBuilder.ToString();
                    if (state == NameFormEnum.Add)
                    {
                        explanation = explanation + aggregate[i].Property.GetNameFormKey(NameFormEnum.Add) + ": " + newResultStr;
                        action = ActionKind.Move;
                    }
                    else if (state == NameFormEnum.Delete)
                    {
                        explanation = explanation + aggregate[i].Property.GetNameFormKey(NameFormEnum.Delete) + ": " + oldResultStr;
                        action = ActionKind.Remove;
                    }
                    else
                    {
                        explanation = explanation + aggregate[i].Property.GetNameFormKey(NameFormEnum.Change) + ": " + oldResultStr + " ➜ " + newResultStr;
                        action = ActionKind.Move;
                    }
                    if (i < aggregate.Count - 1)
                    {
                        explanation = explanation + " ; ";
                    }
                }
            }

            return new ActionExplanation(action, explanation);
        }

        /// <summary>
        /// Uses only the first log and writes one "add-key: value" segment per record, joined with
        /// " ; " and not deduplicated. A null formatted value leaves nothing after the colon,
        /// because string concatenation treats null as empty.
        /// </summary>
        internal static string GetCopyExplanation(IList<PropertyChangeRecord>[] changeLogs)
        {
            string explanation = "";
            if (changeLogs != null && changeLogs.Length != 0)
            {
                IList<PropertyChangeRecord> changeLog = changeLogs[0];
                for (int i = 0; i < changeLog.Count; i++)
                {
                    AProperty property = changeLog[i].Property;
                    string? newValueName = property.FormatPropertyValue(changeLog[i].NewValue, CombineKind.Unique, true);
                    explanation = explanation + property.GetNameFormKey(NameFormEnum.Add) + ": " + newValueName;
                    if (i < changeLog.Count - 1)
                    {
                        explanation = explanation + " ; ";
                    }
                }
            }
            return explanation;
        }

        /// <summary>
        /// This struct holds list references. aggregate[aggIndex] returns a copy, but the copy
        /// shares the same lists, so values added through it update the stored aggregate.
        /// </summary>
        private struct PropertyChangeAggregate
        {
            internal readonly AProperty Property;
            internal readonly List<string> OldValues;
            internal readonly List<string> NewValues;

            internal PropertyChangeAggregate(AProperty property)
            {
                this.Property = property;
                this.OldValues = new List<string>();
                this.NewValues = new List<string>();
            }
        }
    }
}
