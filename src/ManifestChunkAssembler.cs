/*
 * Collects manifest chunks until every index from 0 to ChunkCount-1 has arrived, then joins them
 * in index order and validates the result through ModManifest.TryCreate. The first chunk stored
 * fixes the epoch and chunk count, and later chunks must match both.
 */
using System.Collections.Generic;

namespace ModSyncChecker
{
    public sealed class ManifestChunkAssembler
    {
        private readonly Dictionary<int, List<ModManifestEntry>> _chunks =
            new Dictionary<int, List<ModManifestEntry>>();
        private long _epoch;
        private int _chunkCount;

        internal bool TryAdd(IntegrityWire.ManifestChunkData chunk, out ModManifest manifest, out string error)
        {
            manifest = null;
            error = null;
            if (chunk == null)
            {
                error = "chunk-null";
                return false;
            }

            // An empty dictionary means assembly is starting, so this chunk's header is adopted.
            if (_chunks.Count == 0)
            {
                _epoch = chunk.Epoch;
                _chunkCount = chunk.ChunkCount;
            }

            if (_epoch != chunk.Epoch || _chunkCount != chunk.ChunkCount)
            {
                error = "chunk-header-mismatch";
                return false;
            }
            // A repeated index keeps the first copy and is not an error. Returning true with a
            // null manifest means more chunks are still awaited.
            if (!_chunks.ContainsKey(chunk.ChunkIndex))
                _chunks.Add(chunk.ChunkIndex, chunk.Entries);
            if (_chunks.Count != _chunkCount)
                return true;

            List<ModManifestEntry> combined = new List<ModManifestEntry>();
            for (int i = 0; i < _chunkCount; i++)
            {
                List<ModManifestEntry> chunkEntries;
                if (!_chunks.TryGetValue(i, out chunkEntries))
                {
                    error = "chunk-missing";
                    return false;
                }
                combined.AddRange(chunkEntries);
                // Size is checked as each chunk is appended, so an oversized set stops early with
                // manifest-too-large.
                if (combined.Count > MessageCodes.MaxManifestEntries)
                {
                    error = "manifest-too-large";
                    return false;
                }
            }
            if (!ModManifest.TryCreate(combined, out manifest, out error))
                return false;
            return true;
        }
    }
}
