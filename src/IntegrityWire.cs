/*
 * Encodes and decodes the integrity protocol's Photon events as positional object arrays, each
 * starting with the protocol version. Each Send method cuts strings with Limit, builds the array
 * and hands it to Raise, which sends reliably and turns an exception into a logged false. Each
 * TryRead method reverses one layout: it unwraps CustomData with TryPayload, checks the version
 * with IsProtocol, and converts numbers with TryInt or TryLong. It rejects the whole message on
 * any missing, mistyped or out-of-range field. ToAll, ToMaster and ToActor choose who receives the
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace ModSyncChecker
{
    public static partial class IntegrityWire
    {
        /// <summary>
        /// Decoded ManifestReport: the epoch it answers, the sender's fingerprint and its manifest
        /// entry count.
        /// </summary>
        internal sealed class ManifestReportData
        {
            public long Epoch;
            public string Fingerprint;
            public int EntryCount;
        }

        /// <summary>
        /// Decoded ProtocolHello, which unlike the report carries no epoch.
        /// </summary>
        internal sealed class ProtocolHelloData
        {
            public string Fingerprint;
            public int EntryCount;
        }

        /// <summary>
        /// One slice of a manifest; TryReadManifestChunk guarantees ChunkIndex lies in
        /// 0..ChunkCount-1.
        /// </summary>
        internal sealed class ManifestChunkData
        {
            public long Epoch;
            public int ChunkIndex;
            public int ChunkCount;
            public List<ModManifestEntry> Entries;
        }

        /// <summary>
        /// Players starts as an empty list, so TryReadSnapshot can add to it and the senders can
        /// read Count without a null check.
        /// </summary>
        internal sealed class SnapshotData
        {
            public long Epoch;
            public int Sequence;
            public List<SnapshotPlayerData> Players = new List<SnapshotPlayerData>();
        }

        /// <summary>
        /// The four counts travel separately from Differences. A snapshot that sends an empty
        /// difference list therefore still carries real per-type tallies.
        /// </summary>
        internal sealed class SnapshotPlayerData
        {
            public int ActorNumber;
            public string Nickname;
            public PlayerIntegrityState State;
            public string Summary;
            public int MissingCount;
            public int ExtraCount;
            public int VersionCount;
            public int ContentCount;
            public List<IntegrityDifference> Differences = new List<IntegrityDifference>();
        }

        /// <summary>
        /// Goes to the master client. The fingerprint is cut to MaxContentIdLength so it passes the
        /// length check in TryReadProtocolHello.
        /// </summary>
        internal static bool SendProtocolHello(string fingerprint, int entryCount)
        {
            return Raise(MessageCodes.ProtocolHello, new object[]{
                MessageCodes.ProtocolVersion,
                Limit(fingerprint, MessageCodes.MaxContentIdLength),
                entryCount
            }, ToMaster());
        }

        /// <summary>
        /// Layout is [version, epoch, hostFingerprint], sent to one actor. TryReadManifestRequest
        /// also accepts a two-element form without the fingerprint.
        /// </summary>
        internal static bool SendManifestRequest(int actorNumber, long epoch, string hostFingerprint)
        {
            return Raise(MessageCodes.ManifestRequest, new object[]{
                MessageCodes.ProtocolVersion,
                epoch,
                Limit(hostFingerprint, MessageCodes.MaxContentIdLength)
            }, ToActor(actorNumber));
        }

        /// <summary>
        /// Layout is [version, epoch, fingerprint, entryCount]. The reader rejects an entryCount
        /// below zero or above MaxManifestEntries.
        /// </summary>
        internal static bool SendManifestReport(int masterActor, long epoch, string fingerprint, int entryCount)
        {
            return Raise(MessageCodes.ManifestReport, new object[]{
                MessageCodes.ProtocolVersion,
                epoch,
                Limit(fingerprint, MessageCodes.MaxContentIdLength),
                entryCount
            }, ToActor(masterActor));
        }

        /// <summary>
        /// Each entry becomes a four-string array in guid, name, version, hash order, each cut to
        /// the limit the reader checks. Index and count are passed through as given. The caller
        /// must keep index in 0..count-1 and send at most MaxChunkEntries entries, or the receiver
        /// drops the chunk.
        /// </summary>
        internal static bool SendManifestChunk(
            int masterActor,
            long epoch,
            int index,
            int count,
            IList<ModManifestEntry> entries)
        {
            object[] wireEntries = new object[entries.Count];
            for (int i = 0; i < entries.Count; i++)
            {
                ModManifestEntry entry = entries[i];
                wireEntries[i] = new object[]{
                    Limit(entry.Guid, MessageCodes.MaxGuidLength),
                    Limit(entry.Name, MessageCodes.MaxNameLength),
                    Limit(entry.Version, MessageCodes.MaxVersionLength),
                    Limit(entry.ContentHash, MessageCodes.MaxContentIdLength)
                };
            }

            return Raise(MessageCodes.ManifestChunk, new object[]{
                MessageCodes.ProtocolVersion,
                epoch,
                index,
                count,
                wireEntries
            }, ToActor(masterActor));
        }

        /// <summary>
        /// Sends a summary: each player gets an empty difference array, but the four counts are
        /// appended at positions 5 to 8 so the reader takes them as sent. An actorNumber of zero or
        /// less broadcasts to all clients, including the sender; a positive one targets that actor.
        /// </summary>
        internal static bool SendSnapshot(SnapshotData snapshot, int actorNumber)
        {
            // Players beyond MaxSnapshotPlayers are dropped without notice, which keeps the array
            // within the length TryReadSnapshot accepts.
            int playerCount = Math.Min(snapshot.Players.Count, MessageCodes.MaxSnapshotPlayers);
            object[] players = new object[playerCount];
            for (int i = 0; i < playerCount; i++)
            {
                SnapshotPlayerData player = snapshot.Players[i];
                object[] differences = new object[0];
                players[i] = new object[]{
                    player.ActorNumber,
                    Limit(player.Nickname, MessageCodes.MaxNicknameLength),
                    PlayerIntegrityStateExtensions.ToWireString(player.State),
                    Limit(player.Summary, MessageCodes.MaxSummaryLength),
                    differences,
                    player.MissingCount,
                    player.ExtraCount,
                    player.VersionCount,
                    player.ContentCount
                };
            }

            object[] data = new object[]{
                MessageCodes.ProtocolVersion,
                snapshot.Epoch,
                snapshot.Sequence,
                players
            };
            RaiseEventOptions options = actorNumber > 0 ? ToActor(actorNumber) : ToAll();
            return Raise(MessageCodes.IntegritySnapshot, data, options);
        }

        internal static bool SendDetailRequest(long epoch, int requestedActorNumber)
        {
            return Raise(MessageCodes.IntegrityDetailRequest, new object[]{
                MessageCodes.ProtocolVersion,
                epoch,
                requestedActorNumber
            }, ToMaster());
        }

        /// <summary>
        /// Uses the same player layout as SendSnapshot but carries real differences, and it always
        /// goes to one actor. It sends the snapshot's own sequence, which MergeDetails accepts when
        /// it equals the client's current one.
        /// </summary>
        internal static bool SendDetailResponse(SnapshotData snapshot, int actorNumber)
        {
            int playerCount = Math.Min(snapshot.Players.Count, MessageCodes.MaxSnapshotPlayers);
            object[] players = new object[playerCount];

            for (int i = 0; i < playerCount; i++)
            {
                SnapshotPlayerData player = snapshot.Players[i];
                // Capping here matters because a difference array longer than
                // MaxSnapshotDifferencesPerPlayer would make the reader reject the whole message.
                int differenceCount = Math.Min(
                    player.Differences.Count,
                    MessageCodes.MaxSnapshotDifferencesPerPlayer);
                object[] differences = new object[differenceCount];
                for (int d = 0; d < differenceCount; d++)
                    differences[d] = ToWireDifference(player.Differences[d]);

                players[i] = new object[]{
                    player.ActorNumber,
                    Limit(player.Nickname, MessageCodes.MaxNicknameLength),
                    PlayerIntegrityStateExtensions.ToWireString(player.State),
                    Limit(player.Summary, MessageCodes.MaxSummaryLength),
                    differences,
                    player.MissingCount,
                    player.ExtraCount,
                    player.VersionCount,
                    player.ContentCount
                };
            }

            return Raise(MessageCodes.IntegrityDetailResponse, new object[]{
                MessageCodes.ProtocolVersion,
                snapshot.Epoch,
                snapshot.Sequence,
                players
            }, ToActor(actorNumber));
        }

        /// <summary>
        /// Expects [version, epoch, fingerprint, entryCount]; any extra trailing elements are
        /// ignored.
        /// </summary>
        internal static bool TryReadManifestReport(EventData photonEvent, out ManifestReportData report)
        {
            report = null;
            object[] data;
            if (!TryPayload(photonEvent, out data) || data.Length < 4 || !IsProtocol(data[0]))
                return false;
            long epoch;
            int entryCount;
            if (!TryLong(data[1], out epoch) || !TryInt(data[3], out entryCount))
                return false;
            if (entryCount < 0
                || entryCount > MessageCodes.MaxManifestEntries)
                return false;
            string fingerprint = data[2] as string;
            if (fingerprint == null || fingerprint.Length > MessageCodes.MaxContentIdLength)
                return false;
            report = new ManifestReportData{
                Epoch = epoch,
                Fingerprint = fingerprint,
                EntryCount = entryCount
            };
            return true;
        }

        /// <summary>
        /// Layout is [version, fingerprint, entryCount]. Because there is no epoch, the fields sit
        /// one position earlier than in the report.
        /// </summary>
        internal static bool TryReadProtocolHello(EventData photonEvent, out ProtocolHelloData hello)
        {
            hello = null;
            object[] data;
            if (!TryPayload(photonEvent, out data) || data.Length < 3 || !IsProtocol(data[0]))
                return false;
            string fingerprint = data[1] as string;
            int entryCount;
            if (fingerprint == null || fingerprint.Length > MessageCodes.MaxContentIdLength || !TryInt(data[2], out entryCount)
                || entryCount < 0
                || entryCount > MessageCodes.MaxManifestEntries)
                return false;
            hello = new ProtocolHelloData{Fingerprint = fingerprint, EntryCount = entryCount};
            return true;
        }

        /// <summary>
        /// C# requires both outs to be assigned on every return path. If the fingerprint check
        /// fails, epoch keeps the value already parsed even though false is returned.
        /// </summary>
        internal static bool TryReadManifestRequest(
            EventData photonEvent,
            out long epoch,
            out string hostFingerprint)
        {
            epoch = 0L;
            hostFingerprint = string.Empty;
            object[] data;
            if (!TryPayload(photonEvent, out data) || data.Length < 2 || !IsProtocol(data[0])
                || !TryLong(data[1], out epoch))
                return false;
            // The fingerprint is optional, so a two-element payload succeeds with hostFingerprint
            // left as string.Empty. A third element that is not a string, or is too long, fails
            // the request.
            if (data.Length >= 3)
            {
                hostFingerprint = data[2] as string;
                if (hostFingerprint == null || hostFingerprint.Length > MessageCodes.MaxContentIdLength)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the manifest request, the third element is required.
        /// </summary>
        internal static bool TryReadDetailRequest(
            EventData photonEvent,
            out long epoch,
            out int requestedActorNumber)
        {
            epoch = 0L;
            requestedActorNumber = 0;
            object[] data;
            if (!TryPayload(photonEvent, out data) || data.Length < 2 || !IsProtocol(data[0])
                || !TryLong(data[1], out epoch))
                return false;
            if (data.Length < 3 || !TryInt(data[2], out requestedActorNumber))
                return false;
            // The number can parse and still fail: only a positive actor number returns true, so
            // zero or a negative value is rejected.
            return requestedActorNumber > 0;
        }

        internal static bool TryReadManifestChunk(EventData photonEvent, out ManifestChunkData chunk)
        {
            chunk = null;
            object[] data;
            if (!TryPayload(photonEvent, out data) || data.Length < 5 || !IsProtocol(data[0]))
                return false;

            long epoch;
            int index;
            int count;
            if (!TryLong(data[1], out epoch)
                || !TryInt(data[2], out index)
                || !TryInt(data[3], out count))
                return false;
            // With count 3, index 0, 1 or 2 passes. Index 3, index -1, count 0 and any count above
            // MaxManifestChunks all fail.
            if (count < 1
                || count > MessageCodes.MaxManifestChunks
                || index < 0
                || index >= count)
                return false;

            // A chunk may hold zero entries, but one with more than MaxChunkEntries is rejected
            // before any entry is parsed.
            object[] wireEntries = data[4] as object[];
            if (wireEntries == null || wireEntries.Length > MessageCodes.MaxChunkEntries)
                return false;

            List<ModManifestEntry> entries = new List<ModManifestEntry>(wireEntries.Length);
            // A single malformed entry fails the whole chunk, and chunk stays null, so a partial
            // list is never returned.
            for (int i = 0; i < wireEntries.Length; i++)
            {
                object[] wire = wireEntries[i] as object[];
                if (wire == null || wire.Length < 4)
                    return false;
                string guid = wire[0] as string;
                string name = wire[1] as string;
                string version = wire[2] as string;
                string hash = wire[3] as string;
                if (guid == null || name == null || version == null || hash == null)
                    return false;
                if (guid.Length > MessageCodes.MaxGuidLength || name.Length > MessageCodes.MaxNameLength
                    || version.Length > MessageCodes.MaxVersionLength || hash.Length > MessageCodes.MaxContentIdLength)
                    return false;
                entries.Add(new ModManifestEntry(guid, name, version, hash));
            }

            chunk = new ManifestChunkData{
                Epoch = epoch,
                ChunkIndex = index,
                ChunkCount = count,
                Entries = entries
            };
            return true;
        }

        /// <summary>
        /// Reads both summary and detail payloads, which share one player shape: [actor, nickname,
        /// state, summary, differences], optionally followed by four counts.
        /// </summary>
        internal static bool TryReadSnapshot(EventData photonEvent, out SnapshotData snapshot)
        {
            snapshot = null;
            object[] data;
            if (!TryPayload(photonEvent, out data) || data.Length < 4 || !IsProtocol(data[0]))
                return false;

            long epoch;
            int sequence;
            if (!TryLong(data[1], out epoch) || !TryInt(data[2], out sequence))
                return false;
            object[] wirePlayers = data[3] as object[];
            if (wirePlayers == null || wirePlayers.Length > MessageCodes.MaxSnapshotPlayers)
                return false;

            SnapshotData result = new SnapshotData{Epoch = epoch, Sequence = sequence};
            for (int i = 0; i < wirePlayers.Length; i++)
            {
                object[] wirePlayer = wirePlayers[i] as object[];
                // Five elements is the minimum, since the trailing counts are optional.
                if (wirePlayer == null || wirePlayer.Length < 5)
                    return false;
                int actorNumber;
                if (!TryInt(wirePlayer[0], out actorNumber))
                    return false;
                string nickname = wirePlayer[1] as string;
                string state = wirePlayer[2] as string;
                string summary = wirePlayer[3] as string;
                object[] wireDifferences = wirePlayer[4] as object[];
                if (nickname == null || state == null || summary == null || wireDifferences == null
                    || nickname.Length > MessageCodes.MaxNicknameLength
                    || summary.Length > MessageCodes.MaxSummaryLength
                    || !PlayerIntegrityStateExtensions.TryParse(state, out PlayerIntegrityState parsedState)
                    || wireDifferences.Length > MessageCodes.MaxSnapshotDifferencesPerPlayer)
                    return false;

                SnapshotPlayerData player = new SnapshotPlayerData{
                    ActorNumber = actorNumber,
                    Nickname = nickname,
                    State = parsedState,
                    Summary = summary
                };
                // With nine or more elements, the counts are taken as sent and must not be
                // negative. This is how a SendSnapshot payload with an empty difference list still
                // gives correct tallies.
                if (wirePlayer.Length >= 9)
                {
                    if (!TryInt(wirePlayer[5], out player.MissingCount)
                        || !TryInt(wirePlayer[6], out player.ExtraCount)
                        || !TryInt(wirePlayer[7], out player.VersionCount)
                        || !TryInt(wirePlayer[8], out player.ContentCount)
                        || player.MissingCount < 0
                        || player.ExtraCount < 0
                        || player.VersionCount < 0
                        || player.ContentCount < 0)
                        return false;
                }

                // Any malformed difference fails the whole snapshot, not just that player.
                for (int d = 0; d < wireDifferences.Length; d++)
                {
                    if (!TryReadDifference(wireDifferences[d], out IntegrityDifference difference))
                        return false;
                    player.Differences.Add(difference);
                }
                // Shorter payloads derive the counts from the differences. For example, Missing,
                // Missing, Extra gives MissingCount 2, ExtraCount 1, VersionCount 0 and
                // ContentCount 0.
                if (wirePlayer.Length < 9)
                {
                    player.MissingCount = player.Differences.Count(x => x.Type == IntegrityDifferenceType.Missing);
                    player.ExtraCount = player.Differences.Count(x => x.Type == IntegrityDifferenceType.Extra);
                    player.VersionCount = player.Differences.Count(x => x.Type == IntegrityDifferenceType.VersionMismatch);
                    player.ContentCount = player.Differences.Count(x => x.Type == IntegrityDifferenceType.ContentMismatch);
                }
                result.Players.Add(player);
            }

            snapshot = result;
            return true;
        }

        /// <summary>
        /// Seven elements: the wire type string, then guid, name, host and client versions, and
        /// host and client hashes, each cut to its limit.
        /// </summary>
        internal static object[] ToWireDifference(IntegrityDifference difference)
        {
            return new object[]{
                IntegrityDifferenceExtensions.ToWireString(difference.Type),
                Limit(difference.Guid, MessageCodes.MaxGuidLength),
                Limit(difference.Name, MessageCodes.MaxNameLength),
                Limit(difference.HostVersion, MessageCodes.MaxVersionLength),
                Limit(difference.ClientVersion, MessageCodes.MaxVersionLength),
                Limit(difference.HostHash, MessageCodes.MaxContentIdLength),
                Limit(difference.ClientHash, MessageCodes.MaxContentIdLength)
            };
        }

        /// <summary>
        /// Needs at least seven elements: a type string that IntegrityDifferenceExtensions.TryParse
        /// accepts, followed by six non-null strings in ToWireDifference's order.
        /// </summary>
        internal static bool TryReadDifference(object value, out IntegrityDifference difference)
        {
            difference = null;
            object[] data = value as object[];
            if (data == null || data.Length < 7)
                return false;
            if (!IntegrityDifferenceExtensions.TryParse(data[0] as string, out IntegrityDifferenceType type))
                return false;

            string guid = data[1] as string;
            string name = data[2] as string;
            string hostVersion = data[3] as string;
            string clientVersion = data[4] as string;
            string hostHash = data[5] as string;
            string clientHash = data[6] as string;
            if (guid == null || name == null || hostVersion == null || clientVersion == null
                || hostHash == null || clientHash == null)
                return false;

            difference = new IntegrityDifference{
                Type = type,
                Guid = guid,
                Name = name,
                HostVersion = hostVersion,
                ClientVersion = clientVersion,
                HostHash = hostHash,
                ClientHash = clientHash
            };
            return true;
        }

        internal static RaiseEventOptions ToAll()
        {
            return new RaiseEventOptions{Receivers = ReceiverGroup.All};
        }

        internal static RaiseEventOptions ToMaster()
        {
            return new RaiseEventOptions{Receivers = ReceiverGroup.MasterClient};
        }

        /// <summary>
        /// Targets exactly one actor through TargetActors. ToAll includes the local client, and
        /// ToMaster reaches only the master client.
        /// </summary>
        internal static RaiseEventOptions ToActor(int actorNumber)
        {
            return new RaiseEventOptions{TargetActors = new[]{actorNumber}};
        }

        /// <summary>
        /// Sends with reliable delivery, which Photon resends and keeps in order. Returns
        /// RaiseEvent's own result, or false after logging if it throws.
        /// </summary>
        internal static bool Raise(byte code, object[] payload, RaiseEventOptions options)
        {
            try
            {
                return PhotonNetwork.RaiseEvent(
                    code,
                    payload,
                    options,
                    SendOptions.SendReliable);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Photon event " + code + " failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Every message is an object array in CustomData, so a null event or any other payload
        /// type fails here.
        /// </summary>
        internal static bool TryPayload(EventData photonEvent, out object[] data)
        {
            data = photonEvent == null ? null : photonEvent.CustomData as object[];
            return data != null;
        }

        /// <summary>
        /// Every message reader calls this on element 0, so a peer with a different ProtocolVersion
        /// has all its messages rejected.
        /// </summary>
        internal static bool IsProtocol(object value)
        {
            int version;
            return TryInt(value, out version) && version == MessageCodes.ProtocolVersion;
        }

        /// <summary>
        /// Convert.ToInt32 accepts any convertible value, so bytes, longs and numeric strings all
        /// parse, and a null yields 0 with true. Overflow or a non-numeric value throws, which is
        /// caught and returns false.
        /// </summary>
        internal static bool TryInt(object value, out int result)
        {
            try
            {
                result = Convert.ToInt32(value);
                return true;
            }
            catch
            {
                result = 0;
                return false;
            }
        }

        /// <summary>
        /// Same as TryInt at 64 bits, used for epochs; a narrower integer also converts.
        /// </summary>
        internal static bool TryLong(object value, out long result)
        {
            try
            {
                result = Convert.ToInt64(value);
                return true;
            }
            catch
            {
                result = 0L;
                return false;
            }
        }

        /// <summary>
        /// Turns null into an empty string and cuts longer text to maxLength characters; with
        /// maxLength 4, "abcdef" becomes "abcd".
        /// </summary>
        internal static string Limit(string value, int maxLength)
        {
            if (value == null)
                return string.Empty;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
