/*
 * Indexed snapshot history where a snapshot is appended after a given index.
 */
using DalsaRen.Application.State;

namespace DalsaRen.Application.History;

public interface ISnapshotHistory
{
    int Count { get; }
    StateSnapshot Read(int index);
    void AppendAfter(int previousIndex, StateSnapshot snapshot);
}
