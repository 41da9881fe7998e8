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
