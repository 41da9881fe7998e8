/*
 * Compares a host mod manifest with a client manifest and returns their differences as a list.
 * Entries are matched by GUID, ignoring case. A host entry with no client match is Missing. A
 * matched pair with a different version is a VersionMismatch. A pair with equal versions but
 * different content hashes is a ContentMismatch. Client entries with no host match are reported as
 * Extra after all host-side results, each part following its manifest's entry order.
 */
using System;

namespace ModSyncChecker
{
    public static class ModManifestComparer
    {
        internal static System.Collections.Generic.List<IntegrityDifference> Compare(ModManifest host, ModManifest client)
        {
            var result = new System.Collections.Generic.List<IntegrityDifference>();
            // If either manifest is null, the result is the same empty list that two matching
            // manifests would give.
            if (host == null || client == null)
                return result;

            // With duplicate GUIDs, the last entry wins in each lookup, but the host loop below
            // still visits every host entry, so duplicates each get compared.
            var clientByGuid = new System.Collections.Generic.Dictionary<string, ModManifestEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in client.Entries)
                clientByGuid[e.Guid] = e;

            var hostByGuid = new System.Collections.Generic.Dictionary<string, ModManifestEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in host.Entries)
                hostByGuid[h.Guid] = h;

            foreach (var h in host.Entries)
            {
                ModManifestEntry c;
                if (!clientByGuid.TryGetValue(h.Guid, out c))
                {
                    result.Add(new IntegrityDifference
                    {
                        Type = IntegrityDifferenceType.Missing,
                        Guid = h.Guid,
                        Name = h.Name,
                        HostVersion = h.Version,
                        HostHash = h.ContentHash
                    });
                    continue;
                }

                // Versions are compared exactly, so "V1" and "v1" differ. The continue keeps each
                // host entry to one difference, with version checked before hash.
                if (!string.Equals(h.Version, c.Version, StringComparison.Ordinal))
                {
                    result.Add(new IntegrityDifference
                    {
                        Type = IntegrityDifferenceType.VersionMismatch,
                        Guid = h.Guid,
                        Name = h.Name,
                        HostVersion = h.Version,
                        ClientVersion = c.Version,
                        HostHash = h.ContentHash,
                        ClientHash = c.ContentHash
                    });
                    continue;
                }

                // The hash comparison ignores case, so the same hex hash in upper or lower case
                // counts as equal.
                if (!string.Equals(h.ContentHash, c.ContentHash, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(new IntegrityDifference
                    {
                        Type = IntegrityDifferenceType.ContentMismatch,
                        Guid = h.Guid,
                        Name = h.Name,
                        HostVersion = h.Version,
                        ClientVersion = c.Version,
                        HostHash = h.ContentHash,
                        ClientHash = c.ContentHash
                    });
                }
            }

            // A client GUID is checked against the host lookup, so a client duplicate of a host
            // GUID is never reported as Extra.
            foreach (var c in client.Entries)
            {
                if (!hostByGuid.ContainsKey(c.Guid))
                {
                    result.Add(new IntegrityDifference
                    {
                        Type = IntegrityDifferenceType.Extra,
                        Guid = c.Guid,
                        Name = c.Name,
                        ClientVersion = c.Version,
                        ClientHash = c.ContentHash
                    });
                }
            }

            return result;
        }
    }
}
