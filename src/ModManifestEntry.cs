/*
 * Holds one loaded mod's GUID, name, version and content hash. The constructor turns null
 * arguments into empty strings, so a newly built entry holds no nulls. ShortHash gives a shortened
 * hash for display.
 */
using System;
using System.Security.Cryptography;

namespace ModSyncChecker
{
    // ------------------------------------------------------------------
    // Mod manifest entry: who is loaded + which bytes (content hash).
    // ------------------------------------------------------------------

    public sealed class ModManifestEntry
    {
        internal string Guid { get; set; }
        internal string Name { get; set; }
        internal string Version { get; set; }
        internal string ContentHash { get; set; }

        internal ModManifestEntry(string guid, string name, string version, string contentHash)
        {
            Guid = guid ?? string.Empty;
            Name = name ?? string.Empty;
            Version = version ?? string.Empty;
            ContentHash = contentHash ?? string.Empty;
        }

        internal string ShortHash
        {
            get
            {
                // A missing hash shows as "-". A 64-character hash shows only its first 16
                // characters, and a hash of 16 or fewer characters is returned whole.
                if (string.IsNullOrEmpty(ContentHash))
                    return "-";
                return ContentHash.Length > 16 ? ContentHash.Substring(0, 16) : ContentHash;
            }
        }

        public override string ToString()
        {
            return $"{Name} {Version} ({Guid})";
        }
    }
}
