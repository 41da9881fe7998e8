/*
 * Maps the integrity state and difference enums to and from fixed upper-case wire tokens, and
 * keeps the host's table of integrity rows keyed by actor number. Ensure creates or refreshes a
 * HostPlayerIntegrity row, RemoveExcept prunes rows, and Reset starts a new epoch with an empty
 * table and the sequence back at zero. ToSnapshot turns the table into IntegrityWire.SnapshotData
 * in ascending actor order, adding per-type difference counts. IntegrityWire.BuildSnapshot writes
 * that data with the ToWireString methods here, and its parser reads the tokens back with the
 * TryParse methods.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;

namespace ModSyncChecker
{
    public static class PlayerIntegrityStateExtensions
    {
        /// <summary>
        /// Pending and any unlisted value fall to the default "PENDING". MixedMismatch is sent as
        /// "MISMATCH", and TryParse maps that token back to MixedMismatch.
        /// </summary>
        internal static string ToWireString(this PlayerIntegrityState state)
        {
            switch (state)
            {
                case PlayerIntegrityState.Match: return "MATCH";
                case PlayerIntegrityState.Missing: return "MISSING";
                case PlayerIntegrityState.Extra: return "EXTRA";
                case PlayerIntegrityState.VersionMismatch: return "VERSION_MISMATCH";
                case PlayerIntegrityState.ContentMismatch: return "CONTENT_MISMATCH";
                case PlayerIntegrityState.MixedMismatch: return "MISMATCH";
                case PlayerIntegrityState.Unavailable: return "UNAVAILABLE";
                default: return "PENDING";
            }
        }

        /// <summary>
        /// Tokens must match exactly, including case. An unknown string returns false with state
        /// set to Unavailable, so a caller that ignores the result still gets a defined value.
        /// </summary>
        internal static bool TryParse(string value, out PlayerIntegrityState state)
        {
            switch (value)
            {
                case "MATCH": state = PlayerIntegrityState.Match; return true;
                case "MISSING": state = PlayerIntegrityState.Missing; return true;
                case "EXTRA": state = PlayerIntegrityState.Extra; return true;
                case "VERSION_MISMATCH": state = PlayerIntegrityState.VersionMismatch; return true;
                case "CONTENT_MISMATCH": state = PlayerIntegrityState.ContentMismatch; return true;
                case "MISMATCH": state = PlayerIntegrityState.MixedMismatch; return true;
                case "UNAVAILABLE": state = PlayerIntegrityState.Unavailable; return true;
                case "PENDING": state = PlayerIntegrityState.Pending; return true;
                default:
                    state = PlayerIntegrityState.Unavailable;
                    return false;
            }
        }
    }

    public static class IntegrityDifferenceExtensions
    {
        /// <summary>
        /// Any value other than Missing, Extra and VersionMismatch, ContentMismatch included, is
        /// written as "CONTENT_MISMATCH".
        /// </summary>
        internal static string ToWireString(this IntegrityDifferenceType type)
        {
            switch (type)
            {
                case IntegrityDifferenceType.Missing: return "MISSING";
                case IntegrityDifferenceType.Extra: return "EXTRA";
                case IntegrityDifferenceType.VersionMismatch: return "VERSION_MISMATCH";
                default: return "CONTENT_MISMATCH";
            }
        }

        /// <summary>
        /// An unknown token returns false with type set to ContentMismatch, the same value the
        /// writer uses as its fallback.
        /// </summary>
        internal static bool TryParse(string value, out IntegrityDifferenceType type)
        {
            switch (value)
            {
                case "MISSING": type = IntegrityDifferenceType.Missing; return true;
                case "EXTRA": type = IntegrityDifferenceType.Extra; return true;
                case "VERSION_MISMATCH": type = IntegrityDifferenceType.VersionMismatch; return true;
                case "CONTENT_MISMATCH": type = IntegrityDifferenceType.ContentMismatch; return true;
                default:
                    type = IntegrityDifferenceType.ContentMismatch;
                    return false;
            }
        }
    }

    public sealed class HostPlayerIntegrity
    {
        internal int ActorNumber;
        internal string Nickname;
        internal PlayerIntegrityState State;
        internal string Summary;
        internal List<IntegrityDifference> Differences = new List<IntegrityDifference>();
        internal System.DateTime PendingSinceUtc;
        internal System.DateTime LastRequestUtc;
        internal int Attempts;
        internal string ReportedFingerprint;
        internal int ReportedEntryCount;
        internal System.DateTime MismatchSinceUtc;
        /// <summary>
        /// A new row starts as Pending with PendingSinceUtc at the current UTC time. A null
        /// nickname becomes an empty string, and LastRequestUtc and MismatchSinceUtc start at
        /// DateTime.MinValue.
        /// </summary>
        internal HostPlayerIntegrity(int actorNumber, string nickname, long epoch)
        {
            this.ActorNumber = actorNumber;
            this.Nickname = nickname ?? string.Empty;
            this.State = PlayerIntegrityState.Pending;
            this.Summary = "正在等待校验";
            this.PendingSinceUtc = System.DateTime.UtcNow;
            this.LastRequestUtc = System.DateTime.MinValue;
            this.ReportedFingerprint = string.Empty;
            // Starts at -1, which differs from a reported count of zero.
            this.ReportedEntryCount = -1;
            this.MismatchSinceUtc = System.DateTime.MinValue;
        }
    }

    public sealed class HostIntegrityState
    {
        internal long Epoch { get; set; }
        internal int Sequence { get; set; }
        /// <summary>
        /// Rows are sorted by actor number on every read, so snapshots list players in a stable
        /// order whatever the dictionary's internal order.
        /// </summary>
        internal IEnumerable<HostPlayerIntegrity> Players { get { return _players.Values.OrderBy(x => x.ActorNumber); } }
        internal readonly Dictionary<int, HostPlayerIntegrity> _players = new Dictionary<int, HostPlayerIntegrity>();

        /// <summary>
        /// Clears every row and restarts Sequence, so the first NextSequence after a reset returns
        /// 1.
        /// </summary>
        internal void Reset(long epoch)
        {
            Epoch = epoch;
            Sequence = 0;
            _players.Clear();
        }
        /// <summary>
        /// Returns null for a null player. Otherwise it returns the existing row with its nickname
        /// refreshed, or adds and returns a new Pending row.
        /// </summary>
        internal HostPlayerIntegrity Ensure(Player player)
        {
            if (player == null) return null;
            HostPlayerIntegrity item;
            if (!_players.TryGetValue(player.ActorNumber, out item))
            {
                item = new HostPlayerIntegrity(player.ActorNumber, SafeNickname(player), Epoch);
                _players.Add(player.ActorNumber, item);
            }
            else item.Nickname = SafeNickname(player);
            return item;
        }
        internal HostPlayerIntegrity Get(int actorNumber)
        {
            HostPlayerIntegrity item;
            return _players.TryGetValue(actorNumber, out item) ? item : null;
        }
        internal void RemoveExcept(HashSet<int> actors)
        {
            // The keys are copied with ToList first, because removing from a Dictionary while
            // enumerating its Keys throws.
            foreach (int actorNumber in _players.Keys.ToList()) if (!actors.Contains(actorNumber)) _players.Remove(actorNumber);
        }
        /// <summary>
        /// Increments before returning, so after Reset the calls yield 1, 2, 3, and Sequence always
        /// holds the last value issued.
        /// </summary>
        internal int NextSequence() { Sequence++; return Sequence; }
        internal IntegrityWire.SnapshotData ToSnapshot()
        {
            IntegrityWire.SnapshotData data = new IntegrityWire.SnapshotData { Epoch = Epoch, Sequence = Sequence };
            foreach (HostPlayerIntegrity row in Players)
            {
                // Counts come from the Differences list on each call. For example, two Missing and
                // one Extra difference give MissingCount 2, ExtraCount 1, and zero for the other
                // two.
                int missing = row.Differences.Count(x => x.Type == IntegrityDifferenceType.Missing);
                int extra = row.Differences.Count(x => x.Type == IntegrityDifferenceType.Extra);
                int version = row.Differences.Count(x => x.Type == IntegrityDifferenceType.VersionMismatch);
                int content = row.Differences.Count(x => x.Type == IntegrityDifferenceType.ContentMismatch);
                // The snapshot gets its own List of differences, so later additions to or removals
                // from the row's list do not change it.
                data.Players.Add(new IntegrityWire.SnapshotPlayerData
                {
                    ActorNumber = row.ActorNumber,
                    Nickname = row.Nickname,
                    State = row.State,
                    Summary = row.Summary,
                    MissingCount = missing,
                    ExtraCount = extra,
                    VersionCount = version,
                    ContentCount = content,
                    Differences = new List<IntegrityDifference>(row.Differences)
                });
            }
            return data;
        }
        /// <summary>
        /// A null or empty nickname becomes "Actor " plus the number, so actor 7 gives "Actor 7".
        /// The result is then cut to MessageCodes.MaxNicknameLength characters.
        /// </summary>
        internal static string SafeNickname(Player player)
        {
            string value = player.NickName;
            if (string.IsNullOrEmpty(value)) value = "Actor " + player.ActorNumber;
            return value.Length > MessageCodes.MaxNicknameLength ? value.Substring(0, MessageCodes.MaxNicknameLength) : value;
        }
    }
}
