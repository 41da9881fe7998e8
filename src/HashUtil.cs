using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ModSyncChecker {
    public static class HashUtil {
        /// <summary>
        /// The "sha256:" prefix keeps full hashes distinct from the size-only, mvid and metadata
        /// content ids.
        /// </summary>
        internal static string ComputeFileHash(string path) {
            using (FileStream stream = File.OpenRead(path)) {
                using (SHA256 sha = SHA256.Create()) {
                    return "sha256:" + ToHex(sha.ComputeHash(stream));
                }
            }
        }

        /// <summary>
        /// Covers Guid, Version and ContentHash in the order given; Name is excluded. NUL between
        /// fields and a newline between entries keep field boundaries apart. Callers must pass a
        /// fixed order.
        /// </summary>
        internal static string ComputeFingerprint(System.Collections.Generic.IEnumerable<ModManifestEntry> entries) {
            var builder = new StringBuilder();
            foreach (ModManifestEntry entry in entries) {
                builder.Append(entry.Guid ?? string.Empty);
                builder.Append('\0');
                builder.Append(entry.Version ?? string.Empty);
                builder.Append('\0');
                builder.Append(entry.ContentHash ?? string.Empty);
                builder.Append('\n');
            }
            using (SHA256 sha = SHA256.Create()) {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString())));
            }
        }

        /// <summary>
        /// Copies into buffer the entries that a session report's fingerprint covers, sorted by
        /// Fingerprint ignoring case, as ModManifest.TryCreate sorts by GUID. Null entries and
        /// entries with no fingerprint are left out, and with skipRepeats so are later repeats of a
        /// fingerprint. Returns how many were copied.
        /// </summary>
        internal static int SelectFingerprintEntries(ModIntegrityEntry[] entries, ModIntegrityEntry[] buffer, bool skipRepeats) {
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            int count = 0;
            foreach (ModIntegrityEntry entry in entries
                .Where(x => x != null && !string.IsNullOrEmpty(x.Fingerprint))
                .OrderBy(x => x.Fingerprint, System.StringComparer.OrdinalIgnoreCase)) {
                if (skipRepeats && !seen.Add(entry.Fingerprint)) continue;
                buffer[count++] = entry;
            }
            return count;
        }

        /// <summary>
        /// Hashes the first count entries as ComputeFingerprint joins its fields: Fingerprint and
        /// Version, NUL between fields and a newline after each entry.
        /// </summary>
        internal static byte[] Compute(ModIntegrityEntry[] entries, int count) {
            var builder = new StringBuilder();
            for (int i = 0; i < count; i++) {
                builder.Append(entries[i].Fingerprint ?? string.Empty);
                builder.Append('\0');
                builder.Append(entries[i].Version ?? string.Empty);
                builder.Append('\n');
            }
            using (SHA256 sha = SHA256.Create()) {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
            }
        }

        internal static string ComputeTextHash(string value) {
            using (SHA256 sha = SHA256.Create()) {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)));
            }
        }

        internal static string ToHex(byte[] bytes) {
            var builder = new StringBuilder(bytes.Length * 2);
            // Two lowercase hex digits per byte, so a 32-byte SHA256 gives 64 characters.
            for (int i = 0; i < bytes.Length; i++) builder.Append(bytes[i].ToString("x2"));
            return builder.ToString();
        }
    }
}
