/*
 * Builds a validated, order-independent list of mod entries and turns one host/client difference
 * into a short text line. TryCreate drops null entries, sorts the rest by GUID ignoring case,
 * rejects more than 256 entries, empty GUIDs and GUIDs that repeat ignoring case, then hashes the
 * sorted list. The same mods loaded in a different order therefore give the same fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModSyncChecker {
    public sealed class IntegrityDifference {
        internal IntegrityDifferenceType Type;
        internal string Guid;
        internal string Name;
        internal string HostVersion;
        internal string ClientVersion;
        internal string HostHash;
        internal string ClientHash;

        /// <summary>
        /// Missing shows the host's version and Extra shows the client's, since only that side has
        /// the mod. Any type not matched above falls to the CONTENT_MISMATCH form.
        /// </summary>
        internal string ToShortString() {
            switch (Type) {
                case IntegrityDifferenceType.Missing:
                    return $"MISSING {Name} {HostVersion}";
                case IntegrityDifferenceType.Extra:
                    return $"EXTRA {Name} {ClientVersion}";
                case IntegrityDifferenceType.VersionMismatch:
                    return $"VERSION_MISMATCH {Name}: {HostVersion} -> {ClientVersion}";
                default:
                    return $"CONTENT_MISMATCH {Name} {HostVersion}";
            }
        }
    }

    public sealed class ModManifest {
        internal const int MaxEntries = 256;

        internal ModManifest(IReadOnlyList<ModManifestEntry> entries, string fingerprint) {
            Entries = entries;
            Fingerprint = fingerprint;
        }

        internal IReadOnlyList<ModManifestEntry> Entries { get; set; }

        internal string Fingerprint { get; set; }

        internal static bool TryCreate(IEnumerable<ModManifestEntry> source, out ModManifest manifest, out string error) {
            manifest = null;
            error = null;
            if (source == null) {
                error = "manifest-null";
                return false;
            }

            List<ModManifestEntry> entries = source.Where(x => x != null)
                .OrderBy(x => x.Guid, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The limit counts only non-null entries, so 257 real entries fail even if nulls were
            // also passed.
            if (entries.Count > MaxEntries) {
                error = "too-many-plugins";
                return false;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ModManifestEntry entry in entries) {
                if (string.IsNullOrEmpty(entry.Guid)) {
                    error = "empty-guid";
                    return false;
                }
                // Because the set ignores case, "Mod.A" and "mod.a" count as a duplicate and the
                // whole manifest is refused.
                if (!seen.Add(entry.Guid)) {
                    error = "duplicate-guid:" + entry.Guid;
                    return false;
                }
            }

            string fingerprint = HashUtil.ComputeFingerprint(entries);
            manifest = new ModManifest(entries.AsReadOnly(), fingerprint);
            return true;
        }

        /// <summary>
        /// This is a linear scan over at most 256 entries, and a null GUID finds nothing.
        /// </summary>
        internal ModManifestEntry Find(string guid) {
            if (guid == null) return null;
            return Entries.FirstOrDefault(x => string.Equals(x.Guid, guid, StringComparison.OrdinalIgnoreCase));
        }
    }
}
