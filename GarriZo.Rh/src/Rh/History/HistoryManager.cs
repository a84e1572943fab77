/*
 * Keeps an undo/redo history of diagram snapshots stored as JSON strings, with one current entry
 * held apart from two stacks. Record pushes the current entry onto the undo stack, clears redo and
 * makes the new snapshot current. TryUndo and TryRedo move the current entry to the opposite stack
 * and pop the other, returning both the snapshot to apply and the one being left. A single lock
 * guards the stacks and the current entry, and HistoryChanged fires only after that lock is
 * released.
 */
using System;
using System.Collections.Generic;

namespace GarriZo.Rh.History
{
    /// <summary>
    /// One history step: the snapshot text, a label that CreateEntry never leaves blank, and the
    /// UTC time the entry was created.
    /// </summary>
    sealed class HistoryEntry
    {
        public string Label { get; set; }
        public string SnapshotJson { get; set; }
        public DateTime TimestampUtc { get; set; }
    }

    /// <summary>
    /// Tracks done/undone history for diagram snapshots.
    /// </summary>
    sealed class HistoryManager
    {
        /// <summary>
        /// Guards _undo, _redo and _current together, so a move between stacks is seen as one step
        /// by other threads.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Stack<HistoryEntry> _undo = new Stack<HistoryEntry>();
        private readonly Stack<HistoryEntry> _redo = new Stack<HistoryEntry>();
        private readonly int _maxEntries;
        /// <summary>
        /// The snapshot now on screen; it is in neither stack, and it stays null until Reset or the
        /// first Record.
        /// </summary>
        private HistoryEntry _current;

        public event EventHandler HistoryChanged;

        public HistoryManager(int maxEntries = 100)
        {
            // Sets a floor of 10 entries, so asking for 5 still keeps 10 undo steps.
            _maxEntries = Math.Max(10, maxEntries);
        }

        public bool CanUndo
        {
            get
            {
                lock (_lock)
                    return _undo.Count > 0;
            }
        }

        public bool CanRedo
        {
            get
            {
                lock (_lock)
                    return _redo.Count > 0;
            }
        }

        /// <summary>
        /// Drops all undo and redo steps and makes the given snapshot the only entry; it raises
        /// HistoryChanged even when nothing changed.
        /// </summary>
        public void Reset(string snapshotJson, string label = "Initial State")
        {
            lock (_lock)
            {
                _undo.Clear();
                _redo.Clear();
                _current = CreateEntry(snapshotJson, label);
            }

            RaiseChanged();
        }

        /// <summary>
        /// Returns false for a blank snapshot, or for one identical by ordinal comparison to the
        /// current entry, so repeated saves of an unchanged diagram add no steps.
        /// </summary>
        public bool Record(string snapshotJson, string label)
        {
            if (string.IsNullOrWhiteSpace(snapshotJson))
                return false;

            bool changed = false;
            lock (_lock)
            {
                if (_current != null &&
                    string.Equals(_current.SnapshotJson, snapshotJson, StringComparison.Ordinal))
                {
                    return false;
                }

                if (_current != null)
                    _undo.Push(_current);

                // Trimming comes after the push, so the undo stack never holds more than
                // _maxEntries when the lock is released.
                TrimUndoToMax();
                // A new change forks the history, so the steps that could have been redone are no
                // longer reachable.
                _redo.Clear();
                _current = CreateEntry(snapshotJson, label);
                changed = true;
            }

            if (changed)
                RaiseChanged();

            return changed;
        }

        /// <summary>
        /// On success the out values give the snapshot to restore, its label, and the snapshot
        /// being replaced; with no undo step or no current entry it returns false and all three are
        /// null.
        /// </summary>
        public bool TryUndo(out string snapshotJson, out string label, out string fromSnapshotJson)
        {
            snapshotJson = null;
            label = null;
            fromSnapshotJson = null;

            bool changed = false;
            lock (_lock)
            {
                if (_undo.Count == 0 || _current == null)
                    return false;

                fromSnapshotJson = _current.SnapshotJson;
                _redo.Push(_current);
                _current = _undo.Pop();
                snapshotJson = _current.SnapshotJson;
                label = _current.Label;
                changed = true;
            }

            if (changed)
                RaiseChanged();

            return true;
        }

        public bool TryRedo(out string snapshotJson, out string label, out string fromSnapshotJson)
        {
            snapshotJson = null;
            label = null;
            fromSnapshotJson = null;

            bool changed = false;
            lock (_lock)
            {
                if (_redo.Count == 0 || _current == null)
                    return false;

                fromSnapshotJson = _current.SnapshotJson;
                _undo.Push(_current);
                // Redo grows the undo stack, so it is trimmed here as in Record.
                TrimUndoToMax();
                _current = _redo.Pop();
                snapshotJson = _current.SnapshotJson;
                label = _current.Label;
                changed = true;
            }

            if (changed)
                RaiseChanged();

            return true;
        }

        private HistoryEntry CreateEntry(string json, string label)
        {
            return new HistoryEntry
            {
                Label = string.IsNullOrWhiteSpace(label) ? "Change" : label,
                SnapshotJson = json,
                TimestampUtc = DateTime.UtcNow
            };
        }

        private void TrimUndoToMax()
        {
            // ToArray lists the top first, so the last element is the oldest; pushing back from
            // Length - 2 down to 0 rebuilds the stack without it. With a limit of 10 and 11
            // entries, one pass drops the oldest.
            while (_undo.Count > _maxEntries)
            {
                var values = _undo.ToArray();
                _undo.Clear();
                for (int i = values.Length - 2; i >= 0; i--)
                    _undo.Push(values[i]);
            }
        }

        private void RaiseChanged()
        {
            // Copying the delegate first keeps the null check and the call on the same set of
            // handlers.
            var handler = HistoryChanged;
            if (handler == null)
                return;

            try
            {
                handler(this, EventArgs.Empty);
            }
            catch
            {
                // Keep history manager resilient to UI/event handler failures.
            }
        }
    }
}
