/*
 * Holds a client's copy of the latest integrity snapshot for one epoch. Reset begins a new epoch
 * with sequence zero and no players. Apply replaces the whole player list with a strictly newer
 * snapshot. MergeDetails folds per-player detail records into the current list.
 */
using System.Collections.Generic;

namespace ModSyncChecker
{
    public sealed class ClientIntegrityState
    {
        internal long Epoch { get; set; }
        internal int Sequence { get; set; }
        internal List<IntegrityWire.SnapshotPlayerData> Players { get; set; }

        internal ClientIntegrityState()
        {
            Players = new List<IntegrityWire.SnapshotPlayerData>();
        }

        internal void Reset(long epoch)
        {
            Epoch = epoch;
            Sequence = 0;
            Players.Clear();
        }

        internal bool Apply(IntegrityWire.SnapshotData snapshot)
        {
            if (snapshot == null || snapshot.Epoch != Epoch)
                return false;
            // A sequence equal to or below the stored one is stale; with Sequence 3, snapshot 3
            // returns false and nothing changes.
            if (snapshot.Sequence <= Sequence)
                return false;
            Sequence = snapshot.Sequence;
            Players = snapshot.Players;
            return true;
        }

        internal bool MergeDetails(IntegrityWire.SnapshotData snapshot)
        {
            // Unlike Apply, an equal sequence is accepted, so details for the current snapshot can
            // merge in. Entries are matched by ActorNumber and then replaced or appended.
            if (snapshot == null || snapshot.Epoch != Epoch || snapshot.Sequence < Sequence)
                return false;
            bool changed = false;
            foreach (IntegrityWire.SnapshotPlayerData detail in snapshot.Players)
            {
                if (detail == null)
                    continue;
                int index = Players.FindIndex(x => x != null && x.ActorNumber == detail.ActorNumber);
                if (index >= 0)
                    Players[index] = detail;
                else
                    Players.Add(detail);
                changed = true;
            }
            if (snapshot.Sequence > Sequence)
                Sequence = snapshot.Sequence;
            return changed;
        }
    }
}
