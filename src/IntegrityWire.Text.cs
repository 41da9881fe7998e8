/*
 * Serializes integrity data as pipe-separated text lines: host snapshots as a plain string, and
 * client session reports as UTF-8 text compressed with Deflate. Each message begins with a header
 * line holding Signature, WireVersion, a kind letter (S or R) and counts, followed by one line per
 * record. Text fields pass through Escape so that '|', '\n', '\r' and '%' cannot break line or
 * field splitting, and Unescape reverses this on read. Both parsers reject a message whose header,
 * field counts or declared record counts disagree with its body. The report parser also recomputes
 * the fingerprint through HashUtil and compares it with the header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ModSyncChecker
{
    static partial class IntegrityWire
    {
        /// <summary>
        /// The parsers compare the header's second field with this value as text, so a message
        /// carrying any other version is rejected.
        /// </summary>
        internal const byte WireVersion = 2;
        internal const string Signature = "MSC_INT";
        /// <summary>
        /// Limit on the decompressed report size, 8 * 1024 * 1024 = 8,388,608 bytes, enforced in
        /// DecompressUtf8.
        /// </summary>
        private const int MaxReportBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Fingerprint and EntryCount carry the header values; Entries holds the body lines in
        /// their order.
        /// </summary>
        internal sealed class SessionReportData
        {
            internal long Epoch;
            internal int ActorNumber;
            internal string Fingerprint;
            internal int EntryCount;
            internal List<ModIntegrityEntry> Entries = new List<ModIntegrityEntry>();
        }

        /// <summary>
        /// Writes a six-field header, then for each player one nine-field line followed by that
        /// player's five-field difference lines. Numbers use the invariant culture so the
        /// invariant-culture TryParse calls read them back, and a null Differences list is written
        /// as count 0.
        /// </summary>
        internal static string BuildSnapshot(SnapshotData data)
        {
            if (data == null) throw new ArgumentNullException("data");
            StringBuilder text = new StringBuilder();
            text.Append(Signature).Append('|').Append(WireVersion).Append('|')
                .Append("S|")
                .Append(data.Epoch.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(data.Sequence.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(data.Players.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');

            for (int i = 0; i < data.Players.Count; i++)
            {
                SnapshotPlayerData p = data.Players[i];
                text.Append(p.ActorNumber.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(Escape(p.Nickname)).Append('|')
                    .Append(Escape(p.State.ToWireString())).Append('|')
                    .Append(Escape(p.Summary)).Append('|')
                    .Append(p.MissingCount.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(p.ExtraCount.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(p.VersionCount.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(p.ContentCount.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append((p.Differences == null ? 0 : p.Differences.Count).ToString(CultureInfo.InvariantCulture)).Append('\n');
                if (p.Differences != null)
                {
                    for (int j = 0; j < p.Differences.Count; j++)
                    {
                        IntegrityDifference d = p.Differences[j];
                        text.Append(Escape(d.Type.ToWireString())).Append('|')
                            .Append(Escape(d.Guid)).Append('|')
                            .Append(Escape(d.Name)).Append('|')
                            .Append(Escape(d.HostVersion)).Append('|')
                            .Append(Escape(d.ClientVersion)).Append('\n');
                    }
                }
            }

            return text.ToString();
        }

        internal static bool TryParseSnapshot(string text, out SnapshotData data)
        {
            data = null;
            string[] lines;
            string[] h;
            int count;
            SnapshotData value;
            int players;
            int i;
            int expected;
            string[] f;
            SnapshotPlayerData p;
            int j;

            // Split always returns at least one element, so lines[0] exists once text is
            // non-empty.
            if (string.IsNullOrEmpty(text)) return false;
            lines = text.Split('\n');
            h = Fields(lines[0]);
            if (h.Length != 6 || h[0] != Signature || h[1] != WireVersion.ToString(CultureInfo.InvariantCulture) || h[2] != "S")
                return false;

            // The player count is capped at 128; epoch and sequence are parsed only after this
            // check passes.
            if (!int.TryParse(h[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 0 || count > 128)
                return false;
            value = new SnapshotData();
            if (!long.TryParse(h[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out value.Epoch)) return false;
            if (!int.TryParse(h[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out value.Sequence)) return false;
            players = 0;
            i = 1;
            while (i < lines.Length && lines[i].Length == 0) i++;
            while (players < count && i < lines.Length)
            {
                if (lines[i].Length == 0) break;
                f = Fields(lines[i++]);
                if (f.Length != 9) return false;
                p = new SnapshotPlayerData { Nickname = Unescape(f[1]) };
                // The four per-type counts are parsed but not compared with the difference lines
                // that follow.
                if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.ActorNumber) || !PlayerIntegrityStateExtensions.TryParse(Unescape(f[2]), out p.State)
                    || !int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.MissingCount) || !int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.ExtraCount)
                    || !int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.VersionCount) || !int.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.ContentCount))
                    return false;
                p.Summary = Unescape(f[3]);
                // Each player may declare between 0 and 256 differences.
                if (!int.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out expected) || expected < 0 || expected > 256)
                    return false;
                p.Differences = new List<IntegrityDifference>();
                for (j = 0; j < expected && i < lines.Length; j++)
                {
                    // A blank line between difference lines does not use up a slot: j is
                    // decremented before the loop's j++, so the same index is tried again.
                    if (lines[i].Length == 0)
                    {
                        j--;
                        i++;
                        continue;
                    }
                    IntegrityDifference d = new IntegrityDifference();
                    f = Fields(lines[i++]);
                    if (f.Length != 5 || !IntegrityDifferenceExtensions.TryParse(Unescape(f[0]), out d.Type))
                        return false;
                    d.Guid = Unescape(f[1]);
                    d.Name = Unescape(f[2]);
                    d.HostVersion = Unescape(f[3]);
                    d.ClientVersion = Unescape(f[4]);
                    p.Differences.Add(d);
                }
                // Fails when input ran out before all declared difference lines were read.
                if (p.Differences.Count != expected) return false;
                value.Players.Add(p);
                players++;
            }
            if (players != count) return false;
            // Only blank lines may follow the last record; the builder's final '\n' leaves exactly
            // one empty element here.
            while (i < lines.Length)
            {
                if (lines[i++].Length != 0) return false;
            }
            data = value;
            return true;
        }

        /// <summary>
        /// Header carries 8 fields. EntryCount is sent separately from the number of entry lines,
        /// and the parser checks it against the value HashUtil.SelectFingerprintEntries derives
        /// from those lines.
        /// </summary>
        internal static byte[] BuildSessionReport(SessionReportData data)
        {
            // Entry lines hold fingerprint, name and version. The whole text is compressed with
            // CompressUtf8, so the receiver must read it with TryParseSessionReport rather than as
            // a plain string.
            if (data == null) throw new ArgumentNullException("data");
            StringBuilder text = new StringBuilder();
            text.Append(Signature).Append('|').Append(WireVersion).Append('|')
                .Append("R|")
                .Append(data.Epoch.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(data.ActorNumber.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(Escape(data.Fingerprint)).Append('|')
                .Append(data.EntryCount.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append((data.Entries == null ? 0 : data.Entries.Count).ToString(CultureInfo.InvariantCulture)).Append('\n');
            if (data.Entries != null)
            {
                for (int i = 0; i < data.Entries.Count; i++)
                {
                    ModIntegrityEntry e = data.Entries[i];
                    text.Append(Escape(e.Fingerprint)).Append('|')
                        .Append(Escape(e.Name)).Append('|')
                        .Append(Escape(e.Version)).Append('\n');
                }
            }
            return CompressUtf8(text.ToString());
        }

        internal static bool TryParseSessionReport(byte[] bytes, out SessionReportData data)
        {
            data = null;
            string[] lines;
            string[] h;
            SessionReportData value;
            string fingerprint;
            int count;
            int entryCount;
            int i;
            int entryIndex;
            string[] f;
            ModIntegrityEntry entry;
            string decoded;

            // DecompressUtf8 returns null when output would pass MaxReportBytes; corrupt deflate
            // data and invalid UTF-8 throw, and fail the parse the same way.
            if (bytes == null) return false;
            try { decoded = DecompressUtf8(bytes); }
            catch (InvalidDataException) { return false; }
            catch (DecoderFallbackException) { return false; }
            if (decoded == null) return false;
            lines = decoded.Split('\n');
            if (lines.Length == 0) return false;
            h = Fields(lines[0]);
            // The header must have exactly eight fields and kind R.
            if (h.Length != 8 || h[0] != Signature || h[1] != WireVersion.ToString(CultureInfo.InvariantCulture) || h[2] != "R")
                return false;

            value = new SessionReportData();
            if (!long.TryParse(h[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out value.Epoch)
                || !int.TryParse(h[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out value.ActorNumber)) return false;
            fingerprint = Unescape(h[5]);
            // entryCount is not range-checked here; the comparison with SelectFingerprintEntries'
            // result below decides it.
            if (!int.TryParse(h[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out entryCount)
                || !int.TryParse(h[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                || count < 0 || count > 2048) return false;
            i = 1;
            // A blank line inside the entry block stops reading early, which then fails the count
            // comparison below. Entry lines are capped at 2048.
            for (entryIndex = 0; entryIndex < count && i < lines.Length; entryIndex++)
            {
                if (lines[i].Length == 0) break;
                f = Fields(lines[i++]);
                entry = new ModIntegrityEntry();
                // Any field count other than three rejects the whole report.
                if (f.Length == 3)
                {
                    entry.Fingerprint = Unescape(f[0]);
                    entry.Name = Unescape(f[1]);
                    entry.Version = Unescape(f[2]);
                }
                else
                    return false;
                value.Entries.Add(entry);
            }
            if (value.Entries.Count != count) return false;
            while (i < lines.Length)
            {
                if (lines[i++].Length != 0) return false;
            }
            // SelectFingerprintEntries writes into covered and returns a count. That count must
            // equal the header's EntryCount, and the hex of HashUtil.Compute over those entries
            // must equal the header fingerprint, ignoring letter case.
            ModIntegrityEntry[] covered = new ModIntegrityEntry[value.Entries.Count];
            int coveredCount = HashUtil.SelectFingerprintEntries(value.Entries.ToArray(), covered, true);
            if (coveredCount != entryCount || !string.Equals(HashUtil.ToHex(HashUtil.Compute(covered, coveredCount)), fingerprint, StringComparison.OrdinalIgnoreCase))
                return false;
            // data is set only on full success; every failure path returns with it still null.
            data = value;
            return true;
        }

        /// <summary>
        /// Percent-escapes the four characters that would break framing; for example "a|b%" becomes
        /// "a%7Cb%25". Null is written as an empty string, so null and empty cannot be told apart
        /// after a round trip.
        /// </summary>
        private static string Escape(string value)
        {
            if (value == null) return string.Empty;
            StringBuilder builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '%') builder.Append("%25");
                else if (c == '|') builder.Append("%7C");
                else if (c == '\n') builder.Append("%0A");
                else if (c == '\r') builder.Append("%0D");
                else builder.Append(c);
            }
            return builder.ToString();
        }

        private static string Unescape(string value)
        {
            if (value == null) return string.Empty;
            StringBuilder builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // A '%' with fewer than two characters after it is copied literally; otherwise the
                // three-character code is checked.
                if (c != '%' || i + 2 >= value.Length)
                {
                    builder.Append(c);
                    continue;
                }
                string code = value.Substring(i, 3);
                if (code == "%25") builder.Append('%');
                else if (code == "%7C") builder.Append('|');
                else if (code == "%0A") builder.Append('\n');
                else if (code == "%0D") builder.Append('\r');
                else { builder.Append(c); continue; }
                i += 2;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Escaped fields contain no raw '|', so the number of parts equals the number of fields
        /// written.
        /// </summary>
        private static string[] Fields(string text)
        {
            return text.Split('|');
        }

        private static byte[] CompressUtf8(string text)
        {
            // No byte-order mark, and invalid characters throw; DecompressUtf8 decodes with the
            // same settings.
            UTF8Encoding utf8 = new UTF8Encoding(false, true);
            byte[] source = utf8.GetBytes(text);
            // leaveOpen is true so that closing the DeflateStream, which flushes its last block,
            // leaves the MemoryStream readable for ToArray.
            using (MemoryStream output = new MemoryStream())
            using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress, true))
            {
                deflate.Write(source, 0, source.Length);
                // Close must come before ToArray, or the final compressed block is not yet in
                // output.
                deflate.Close();
                return output.ToArray();
            }
        }

        private static string DecompressUtf8(byte[] data)
        {
            using (var input = new MemoryStream(data))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[4096];
                int count;
                while ((count = deflate.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Size is checked before each write, so output never grows past
                    // MaxReportBytes; an over-large stream returns null instead of throwing.
                    if (output.Length + count > MaxReportBytes) return null;
                    output.Write(buffer, 0, count);
                }
                // The strict decoder throws DecoderFallbackException on invalid UTF-8, which
                // TryParseSessionReport catches.
                return new UTF8Encoding(false, true).GetString(output.ToArray());
            }
        }
    }
}
