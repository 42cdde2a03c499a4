/*
 * Keeps history as serialized snapshots in a list, so each Read decodes an independent copy.
 */
using System;
using System.Collections.Generic;
using DalsaRen.Application.State;

namespace DalsaRen.Application.History
{
    public sealed class InMemorySnapshotHistory : ISnapshotHistory
    {
        private readonly List<byte[]> _snapshots = new List<byte[]>();
        public int Count { get { return _snapshots.Count; } }
        public StateSnapshot Read(int index) { return SnapshotCodec.Decode(_snapshots[index]); }
        public void AppendAfter(int previousIndex, StateSnapshot snapshot)
        {
            if (previousIndex < -1 || previousIndex >= Count) throw new ArgumentOutOfRangeException(nameof(previousIndex));
            // Copy on input and output: callers cannot mutate stored facts.
            var bytes = SnapshotCodec.Encode(snapshot);
            // Drops every entry after previousIndex before appending: with six entries and
            // previousIndex 2, three are removed and the new one lands at index 3.
            _snapshots.RemoveRange(previousIndex + 1, Count - previousIndex - 1);
            _snapshots.Add(bytes);
        }
    }
}
