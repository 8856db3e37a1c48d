/*
 * Defines the history record hierarchy. Each record carries its ActionKind and a wrapper that
 * refers back to it, and UndoGroup holds an ordered list of units that are replayed together.
 */
using System.Collections.Generic;

namespace Scriptorium
{
    interface IUndoRecordWrapClass
    {
    }

    #nullable enable

    sealed class UndoRecordWrapper : IUndoRecordWrapClass
    {
        private AUndoRecord? undoRecord;

        public UndoRecordWrapper()
        {
        }

        internal UndoRecordWrapper(AUndoRecord undoRecord)
        {
            this.undoRecord = undoRecord;
        }

        /// <summary>
        /// The cast throws InvalidCastException when the wrapped record is a single unit rather
        /// than a group.
        /// </summary>
        internal UndoGroup UndoGroup
        { 
            get { return (UndoGroup)this.undoRecord!; }
        }
    }

    #nullable restore

    abstract class AUndoRecord
    {
        internal readonly UndoRecordWrapper Wrap;
        internal readonly ActionKind Action;

        /// <summary>
        /// The wrapper is created here, so every record has one from construction and it points
        /// back to this record.
        /// </summary>
        protected AUndoRecord(ActionKind action)
        {
            this.Action = action;
            this.Wrap = new UndoRecordWrapper(this);
        }
    }

    sealed class UndoGroup : AUndoRecord
    {
        private readonly List<AUndoUnit> undoUnits;

        internal UndoGroup(ActionKind action)
            : base(action)
        {
            this.undoUnits = new List<AUndoUnit>();
        }

        internal void Add(AUndoUnit undoUnit)
        {
            this.undoUnits.Add(undoUnit);
        }

        internal int Count
        {
            get { return this.undoUnits.Count; }
        }

        internal AUndoUnit GetUnit(int index)
        {
            return this.undoUnits[index];
        }

        internal void RemoveAt(int index)
        {
            this.undoUnits.RemoveAt(index);
        }
    }
}
