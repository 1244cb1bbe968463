using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Selbevex.Services
{
    /// <summary>Per-service cache on local disk for the native studio.
    ///
    /// Listings are small and live a day, so anything a service fetched while the studio is open is still
    /// there after a restart, which is what lets the library browse with no network at all rather than
    /// failing until Freesound is reachable again.
    ///
    /// Audio is kept apart from listings and has its own budget and its own eviction. Playback already
    /// wrote converted WAVs here, and nothing ever removed them, so the directory would have grown without
    /// bound for as long as someone kept exploring.</summary>
    public sealed class DiskServiceCache : IServiceCache
    {
        /// <summary>Enough for a few thousand one-shots or a long session's worth of loops. Generous on
        /// purpose: this is the difference between What's hot opening instantly and re-fetching 36 previews.</summary>
        private const long DefaultBudgetBytes = 512L * 1024 * 1024;

        private readonly string root;
        private readonly string listingDir;
        private readonly string blobDir;
        private readonly string pinnedDir;
        private readonly IServiceHostEnvironment environment;

        public long BudgetBytes { get; set; } = DefaultBudgetBytes;

        public DiskServiceCache(string root, IServiceHostEnvironment environment)
        {
            this.root = root;
            this.environment = environment;
            listingDir = Path.Combine(root, "listings");
            blobDir = Path.Combine(root, "blobs");
            pinnedDir = Path.Combine(root, "library");
        }

        public string? GetListing(string key, TimeSpan ttl, bool allowStale)
        {
            // Keys go through the same sanitising as service ids, so two keys that differ only in
            // invalid file-name characters share a file and overwrite each other.
            var path = Path.Combine(listingDir, ServiceEnvironment.Sanitise(key) + ".json");
            try
            {
                if (!File.Exists(path)) return null;
                var stored = JsonSerializer.Deserialize<ListingEnvelope>(File.ReadAllText(path));
                if (stored == null || string.IsNullOrEmpty(stored.Json)) return null;
                // Written comes back as stored UTC, and the comparison has the same edges as the
                // memory cache: exactly ttl old still counts as fresh.
                return allowStale || DateTime.UtcNow - stored.Written <= ttl ? stored.Json : null;
            }
            catch (Exception ex) { environment.Log("[services] cache read failed for " + key + ": " + ex.Message); return null; }
        }

        public TimeSpan? ListingAge(string key)
        {
            var path = Path.Combine(listingDir, ServiceEnvironment.Sanitise(key) + ".json");
            try
            {
                if (!File.Exists(path)) return null;
                var stored = JsonSerializer.Deserialize<ListingEnvelope>(File.ReadAllText(path));
                return stored == null || string.IsNullOrEmpty(stored.Json) ? null : DateTime.UtcNow - stored.Written;
            }
            catch (Exception ex) { environment.Log("[services] cache age read failed for " + key + ": " + ex.Message); return null; }
        }

        public void PutListing(string key, string json)
        {
            try
            {
                Directory.CreateDirectory(listingDir);
                var path = Path.Combine(listingDir, ServiceEnvironment.Sanitise(key) + ".json");
                // An empty listing deletes the file instead of storing it, matching the readers,
                // which treat an empty Json as a miss.
                if (string.IsNullOrEmpty(json)) { File.Delete(path); return; }
                File.WriteAllText(path, JsonSerializer.Serialize(new ListingEnvelope { Written = DateTime.UtcNow, Json = json }));
            }
            catch (Exception ex) { environment.Log("[services] cache write failed for " + key + ": " + ex.Message); }
        }

        public byte[]? GetBlob(string key)
        {
            // A pinned item lives in its own directory so eviction cannot reach it, and reading it must
            // look there too, or pinning would save the bytes and then make them unplayable.
            var path = BlobPath(key);
            if (!File.Exists(path))
            {
                var pinned = PinnedPath(key);
                if (File.Exists(pinned)) path = pinned;
            }
            try
            {
                if (!File.Exists(path)) return null;
                // Marks the file as used, since Trim evicts by last access time; file systems that
                // do not record reads on their own would otherwise evict the most played files
                // first.
                File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
                return File.ReadAllBytes(path);
            }
            catch (Exception ex) { environment.Log("[services] blob read failed for " + key + ": " + ex.Message); return null; }
        }

        public void PutBlob(string key, byte[] bytes, bool pinned = false)
        {
            try
            {
                Directory.CreateDirectory(pinned ? pinnedDir : blobDir);
                // Writes the new place before deleting the old one, so a failure between the two
                // leaves a duplicate rather than a lost item.
                File.WriteAllBytes(pinned ? PinnedPath(key) : BlobPath(key), bytes);
                // Moving between pinned and not has to leave the item in exactly one place, or PinnedBytes
                // would disagree with what is actually on disk and Pin() would report failure repeatedly.
                var other = pinned ? BlobPath(key) : PinnedPath(key);
                if (File.Exists(other)) File.Delete(other);
                // Trim runs after every write, including a pinned one, because pinned bytes do not
                // count toward the budget and the evictable area may already be over it.
                Trim();
            }
            catch (Exception ex) { environment.Log("[services] blob write failed for " + key + ": " + ex.Message); }
        }

        public bool HasBlob(string key) => File.Exists(BlobPath(key)) || File.Exists(PinnedPath(key));

        /// <summary>The file itself, for whoever needs to stream rather than hold the whole thing. Null
        /// where there is no file behind the key, which for this cache is everywhere the bytes were never
        /// written down, so a caller can fall back to GetBlob without caring which fallback applies.
        ///
        /// Reading has to be allowed while the file is still being written at that moment, which is the
        /// whole game of the streaming path: the converter writes as it decodes on one side and Freesound
        /// is downloading on the other.</summary>
        public Stream? OpenBlob(string key)
        {
            // The pinned copy is tried first, the reverse of GetBlob, so if a key ever exists in
            // both places the two readers can return different files.
            foreach (var path in new[] { PinnedPath(key), BlobPath(key) })
            {
                try
                {
                    var info = new FileInfo(path);
                    // A zero-length file is skipped as not yet written, so a caller falls back the
                    // same way as when no file exists.
                    if (!info.Exists || info.Length == 0) continue;
                    File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
                    // ReadWrite and Delete sharing let the converter keep appending and let
                    // eviction or a pin move proceed while this stream is open.
                    return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.RandomAccess);
                }
                catch (Exception ex) { environment.Log("[services] blob open failed for " + key + ": " + ex.Message); }
            }
            return null;
        }

        /// <summary>Size in bytes, or 0 where there is no file. A converted WAV decodes while it is still
        /// being written, so a caller polling this needs 0 to mean "not ready yet" rather than empty.</summary>
        public long BlobSize(string key)
        {
            try
            {
                var pinned = new FileInfo(PinnedPath(key));
                if (pinned.Exists) return pinned.Length;
                var normal = new FileInfo(BlobPath(key));
                return normal.Exists ? normal.Length : 0;
            }
            catch (Exception ex)
            {
                environment.Log("[services] blob size failed for " + key + ": " + ex.Message);
                return 0;
            }
        }

        /// <summary>Move an existing item out of the evictable area. The bytes are already on disk, so
        /// moving a file is what "save this" has to mean here rather than downloading them again.</summary>
        public void Pin(string key)
        {
            try
            {
                var source = BlobPath(key);
                // Only an item already in the evictable area can be pinned; a missing key or an
                // already pinned one is a silent no-op.
                if (!File.Exists(source)) return;
                Directory.CreateDirectory(pinnedDir);
                File.Move(source, PinnedPath(key), overwrite: true);
            }
            catch (Exception ex) { environment.Log("[services] could not pin " + key + ": " + ex.Message); }
        }

        public long BlobBytes
        {
            get
            {
                // Includes pinned items as well as the evictable area.
                long Size(string directory)
                {
                    if (!Directory.Exists(directory)) return 0;
                    // Only the top level of each directory is counted, which matches where blobs
                    // are written; listings are not included.
                    return new DirectoryInfo(directory).EnumerateFiles().Sum(f => f.Length);
                }
                try { return Size(blobDir) + Size(pinnedDir); }
                catch (Exception) { return 0; }
            }
        }

        public void Clear()
        {
            // Removes listings, evictable audio and pinned items alike; ClearUnpinned is the
            // variant that keeps user-kept items.
            try { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); }
            catch (Exception ex) { environment.Log("[services] cache clear failed: " + ex.Message); }
        }

        /// <summary>Removes only what the service is allowed to remove itself. Pinned items live elsewhere
        /// entirely, so clearing that folder separately is what leaves them intact.</summary>
        public void ClearUnpinned()
        {
            foreach (var directory in new[] { listingDir, blobDir })
            {
                try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
                catch (Exception ex) { environment.Log("[services] cache clear failed: " + ex.Message); }
            }
        }

        private string BlobPath(string key) => Path.Combine(blobDir, ServiceEnvironment.Sanitise(key) + ".bin");
        private string PinnedPath(string key) => Path.Combine(pinnedDir, ServiceEnvironment.Sanitise(key) + ".bin");

        /// <summary>Least-recently-used eviction, so a pack that is being played never loses its loops to
        /// ones that were merely browsed past. Reading a blob sets its access time, which is what makes that
        /// work without separately tracking anything. Pinned items are never considered here, which is what
        /// makes pinning worth more than pretending it saved.</summary>
        private void Trim()
        {
            try
            {
                var directory = new DirectoryInfo(blobDir);
                if (!directory.Exists) return;
                var files = directory.EnumerateFiles().ToList();
                var total = files.Sum(f => f.Length);
                // Example: with the 512 MB budget and 530 MB in the blob directory, the
                // oldest-read files are deleted until the total is at or under 512 MB, so an 8 MB
                // and a 12 MB file go if they are the two oldest.
                if (total <= BudgetBytes) return;

                foreach (var file in files.OrderBy(f => f.LastAccessTimeUtc))
                {
                    if (total <= BudgetBytes) break;
                    var length = file.Length;
                    total -= length;
                    // Deleting a file another reader has open only succeeds because OpenBlob
                    // shares Delete; otherwise the exception ends the whole trim for this call.
                    file.Delete();
                    // The size is shown in whole megabytes rounded down, so a file under 1 MB logs
                    // as 0 MB.
                    environment.Log($"[services] cache evicted {file.Name} ({length / 1024 / 1024} MB)");
                }
            }
            catch (Exception ex) { environment.Log("[services] cache trim failed: " + ex.Message); }
        }

        private sealed class ListingEnvelope
        {
            public DateTime Written { get; set; }
            public string Json { get; set; } = "";
        }
    }
}
