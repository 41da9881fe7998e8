/*
 * Holds the plugin's identity constants, the event codes and size limits shared by the sync
 * protocol, and enums naming kinds of mod difference and per-player check states.
 */
using System;

namespace ModSyncChecker
{
    public static class PluginInfo
    {
        internal const string Guid = "com.codex.modsyncchecker";
        internal const string Name = "MOD同步检查器";
        internal const string Version = "1.2.21";
    }

    /// <summary>
    /// The byte codes tag Photon events, and the Max limits cap lengths and counts; for instance,
    /// AddExtraDllDir cuts ids, names and versions to MaxGuidLength, MaxNameLength and
    /// MaxVersionLength.
    /// </summary>
    public static class MessageCodes
    {
        internal const byte ProtocolHello = 180;
        internal const byte ManifestRequest = 181;
        internal const byte ManifestReport = 182;
        internal const byte ManifestChunk = 183;
        internal const byte IntegritySnapshot = 184;
        internal const byte IntegrityDetailRequest = 185;
        internal const byte IntegrityDetailResponse = 186;

        /// <summary>
        /// ProtocolVersion is sent as the first payload element of both the manifest request and
        /// the force-kick event.
        /// </summary>
        internal const int ProtocolVersion = 2;

        internal const int MaxManifestEntries = 256;
        internal const int MaxChunkEntries = 10;
        internal const int MaxManifestChunks = 32;
        internal const int MaxSnapshotPlayers = 64;
        internal const int MaxSnapshotDifferencesPerPlayer = 32;
        internal const int MaxGuidLength = 128;
        internal const int MaxNameLength = 256;
        internal const int MaxVersionLength = 64;
        internal const int MaxContentIdLength = 160;
        internal const int MaxNicknameLength = 64;
        internal const int MaxSummaryLength = 512;
    }

    public enum IntegrityDifferenceType
    {
        Missing = 0,
        Extra = 1,
        VersionMismatch = 2,
        ContentMismatch = 3,
    }
    public enum PlayerIntegrityState
    {
        Pending = 0, Match = 1, Missing = 2, Extra = 3,
        VersionMismatch = 4, ContentMismatch = 5, MixedMismatch = 6, Unavailable = 7,
    }
}
