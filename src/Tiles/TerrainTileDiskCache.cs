/*
 * Keeps encoded terrain tiles as files in one identity folder under a root, with a byte and
 * file-count quota that can be shared with sibling folders and with other roots under a common
 * parent. The constructor starts one background thread that first runs Initialise to scan, prune
 * and rebuild the index, then executes queued reads in order. TryRead and Store return early until
 * Ready is set. The accounting state (files, order, busy, bytes and the pending reservations)
 * changes only under indexLock. Files are deleted outside that lock, on paths marked busy so no
 * writer reuses them meanwhile. Store reserves space through Trim, writes, then settles the
 * reservation; Load failures and eviction both go through Forget and Delete.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace RenraVo.Tiles;

/// <summary>
/// A directory of verified tile files managed with LRU. Empty, damaged or oversized
/// files are whole-entry misses; reads stay on one background thread.
/// </summary>
internal sealed partial class TerrainTileDiskCache : IDisposable
{
    const string Extension = ".ats";
    /// <summary>
    /// Upper bound on counted files across the whole quota, checked by Fits alongside the byte
    /// limit; writes in flight count against it too.
    /// </summary>
    const int MaxFiles = 65536;
    /// <summary>
    /// Temporaries younger than this are assumed to be mid-write and are left alone by ScanFolder;
    /// older ones are deleted.
    /// </summary>
    static readonly TimeSpan AbandonedTemporary = TimeSpan.FromHours(1);
    /// <summary>
    /// Number of consecutive failed Stores that triggers TurnOff; a successful write resets the
    /// streak.
    /// </summary>
    internal const int FailedWritesBeforeOff = 5;
    readonly string root;
    readonly string directory;
    readonly string sharedParent;
    readonly TimeSpan unusedFor;
    readonly long limit;
    readonly Action<string> log;
    readonly Thread thread;
    readonly object indexLock = new();
    /// <summary>
    /// Readable tiles of this session's own folder with their sizes; Contains and TryRead consult
    /// only this, and TurnOff empties it.
    /// </summary>
    readonly ConcurrentDictionary<TerrainTileKey, long> index = new();
    /// <summary>
    /// Every file counted toward the quota, in this folder and in scanned sibling folders, keyed
    /// case-insensitively by path with its size and its node in order.
    /// </summary>
    readonly Dictionary<string, (long Size, LinkedListNode<string> Node)> files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Recency list: First is the least recently used and is evicted first by Trim, Last the most
    /// recent.
    /// </summary>
    readonly LinkedList<string> order = new();
    /// <summary>
    /// Paths currently being written by Store or queued for deletion; Trim skips them, and Load
    /// leaves their index entries alone.
    /// </summary>
    readonly HashSet<string> busy = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read jobs for the background thread, at most 256 waiting; TryRead fails rather than blocks
    /// when it is full.
    /// </summary>
    readonly BlockingCollection<Action> reads = new(256);
    /// <summary>
    /// Bytes of settled files; pendingBytes and pendingFiles hold the reservations of writes in
    /// flight, so concurrent Stores cannot together overshoot the limit.
    /// </summary>
    long bytes;
    long pendingBytes;
    int pendingFiles;
    volatile bool ready;
    volatile bool disabled;
    int failedWrites;
    /// <summary>
    /// Set once by ReportFailure, so only the first failure of the cache's lifetime is logged.
    /// </summary>
    int reportedFailure;
    int disposed;

    public TerrainTileDiskCache(string root, string identity, int megabytes, Action<string> log = null,
        string sharedParent = null, int unusedDays = 0)
    {
        if (!TerrainTileIdentity.IsValid(identity)) {
            throw new ArgumentException("Invalid cache identity.", nameof(identity));
        }
        // Trimming the separator lets root be compared as a string with the folder names
        // EnumerateDirectories returns in OtherRoots.
        this.root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        directory = Path.Combine(this.root, identity);
        this.sharedParent = sharedParent == null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(sharedParent));
        // Zero means folders never expire by age in Scan.
        unusedFor = unusedDays > 0 ? TimeSpan.FromDays(unusedDays) : TimeSpan.Zero;
        // Clamped to 1..65536 and multiplied in long arithmetic, so 65536 gives 68,719,476,736
        // bytes without int overflow; zero or negative becomes a 1 MiB quota.
        limit = Math.Clamp(megabytes, 1, 65536) * 1024L * 1024L;
        this.log = log;
        thread = new Thread(Run) { IsBackground = true, Name = "Terrain Sampler tile disk cache" };
        thread.Start();
    }

    public bool Ready => ready;
    public bool Disabled => disabled;
    public int Count => index.Count;
    public long Bytes => Interlocked.Read(ref bytes);
    public string Folder => directory;

    /// <summary>Called after the bytes are durable and before the file becomes a cache entry.</summary>
    internal Action<TerrainTileKey> WriteFlushed { get; set; }

    public bool Contains(TerrainTileKey key) => !disabled && index.ContainsKey(key);
    string PathFor(TerrainTileKey key) => Path.Combine(directory, $"{key.Step}_{key.TileX}_{key.TileZ}{Extension}");

    bool IsOwnFolder(string folder) => string.Equals(folder, directory, StringComparison.OrdinalIgnoreCase);

    void Run()
    {
        Initialise();
        // Ends when Dispose calls CompleteAdding and the reads already queued have run.
        foreach (Action read in reads.GetConsumingEnumerable()) {
            read();
        }
    }

    /// <summary>
    /// Removes folders its tiles have not been used for while rebuilding this play
    /// session's index. A folder whose files have been used recently survives, so
    /// unrelated saves sharing the directory leave one another alone; its own
    /// folder always does and counts towards the shared limit either way.
    /// </summary>
    void Initialise()
    {
        try {
            Directory.CreateDirectory(directory);
            DateTime now = DateTime.UtcNow;
            var found = new List<(string Path, long Size, DateTime Written)>();
            (int Folders, long Bytes) removed = Scan(root, now, found);
            // A sibling root that cannot be scanned is skipped; only a failure in this session's
            // own folder disables the cache.
            foreach (string other in OtherRoots()) {
                try {
                    (int Folders, long Bytes) n = Scan(other, now, found);
                    removed = (removed.Folders + n.Folders, removed.Bytes + n.Bytes);
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                }
            }
            
            List<(string, long)> doomed = [];

            lock (indexLock) {
                // Oldest first, so Touch appends in age order and the LRU list starts with the
                // longest-unwritten file; Load refreshes write times, so reads count as use.
                found.Sort((a, b) => a.Written.CompareTo(b.Written));
                foreach ((string path, long size, DateTime _) in found) {
                    Touch(path, size);
                    // Only own-folder files with a parseable name and more than a header's bytes
                    // are indexed; other files, including sibling folders and undeletable
                    // temporaries, only consume quota and become eviction candidates.
                    if (string.Equals(Path.GetDirectoryName(path), directory, StringComparison.OrdinalIgnoreCase)
                        && TryKey(path, out TerrainTileKey key) && size > TerrainTileCodec.HeaderBytes) {
                        index[key] = size;
                    }
                }
                // A needed size of zero evicts only until the scanned files fit the byte and file
                // limits, as when they exceed the configured quota.
                Trim(0, doomed);
            }
            // Deletion runs after the lock is released; the paths stay busy until then.
            Delete(doomed);
            string also = sharedParent == null ? "" : ", the quota shared with every cache under " + sharedParent;
            log?.Invoke($"tile disk cache ready: {Count} tiles, {Bytes / 1048576.0:0.0} MiB in {directory}{also}");
            if (removed.Folders > 0) log?.Invoke($"tile disk cache removed {removed.Folders} folder{(removed.Folders == 1 ? "" : "s")} unused for {unusedFor.TotalDays:0} days: {removed.Bytes / 1048576.0:0.0} MiB");
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Any IO failure while scanning the own folder disables the cache for the session;
            // ready is still set in finally, so callers see Disabled instead of waiting.
            disabled = true;
            index.Clear();
            ReportFailure(ex);
        } finally {
            ready = true;
        }
    }

    List<string> OtherRoots()
    {
        var roots = new List<string>();
        if (sharedParent == null) return roots;
        try {
            foreach (string folder in Directory.EnumerateDirectories(sharedParent)) {
                // Every other directory under the shared parent is scanned as a root of its own
                // identity folders; this session's root is excluded because it was scanned first.
                if (!string.Equals(folder, root, StringComparison.OrdinalIgnoreCase)) {
                    roots.Add(folder);
                }
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
        return roots;
    }

    /// <summary>
    /// Puts every tile in a root on the list to be indexed and prunes the
    /// identifier folders nothing has used for the configured time. Another folder
    /// goes only when all of it is stale; this play session's folder is always
    /// accounted and never removed.
    /// </summary>
    (int Folders, long Bytes) Scan(string root, DateTime now, List<(string Path, long Size, DateTime Written)> found)
    {
        bool own = string.Equals(root, this.root, StringComparison.OrdinalIgnoreCase);
        var removed = (Folders: 0, Bytes: 0L);
        foreach (string folder in IdentityFolders(root, own)) {
            bool mine = string.Equals(folder, directory, StringComparison.OrdinalIgnoreCase);
            List<(string Path, long Size, DateTime Written)> tiles;
            DateTime used;
            try {
                tiles = ScanFolder(folder, now, out used);
            } catch (Exception ex) when (!mine && ex is IOException or UnauthorizedAccessException) {
                continue;
            }
            // Example: with 30 days configured, a foreign folder last used 31 days ago is removed,
            // while one used 29 days ago is kept and counted.
            if (mine || unusedFor == TimeSpan.Zero || now - used < unusedFor) {
                found.AddRange(tiles);
                continue;
            }
            long size = RemoveFolder(folder, tiles, found);
            removed = (removed.Folders + 1, removed.Bytes + size);
        }
        // A root emptied of folders is removed too; the delete is not recursive, so a root still
        // holding anything survives the swallowed error.
        if (!own && removed.Folders > 0) {
            try { Directory.Delete(root); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }
        }
        return removed;
    }

    /// <summary>
    /// Measures every tile in its identifier folder, deleting the provisional
    /// names left behind when a process stopped between the flush and the move
    /// once they are an hour old, and finds when anything in it was last used.
    /// </summary>
    static List<(string Path, long Size, DateTime Written)> ScanFolder(string folder, DateTime now, out DateTime used)
    {
        // The folder's write time is only a fallback for a folder without measurable tiles; the
        // first measured tile replaces it.
        used = Directory.GetLastWriteTimeUtc(folder);
        var abandoned = DateTime.MinValue;
        var tiles = new List<(string Path, long Size, DateTime Written)>();
        // Matches the provisional names Store builds from the tile path plus a guid and .tmp.
        foreach (string path in Directory.EnumerateFiles(folder, "*" + Extension + "*.tmp")) {
            // A file that vanished between listing and measuring is skipped.
            if (!TryMeasure(path, out long size, out DateTime written)) {
                continue;
            }
            if (now - written < AbandonedTemporary) {
                // A recent temporary may still be written; it only marks the folder as used.
                abandoned = written > abandoned ? written : abandoned;
                continue;
            }
            try {
                File.Delete(path);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // Locked against deleting now; offering it to the shared quota later.
                tiles.Add((path, size, written));
            }
        }
        bool counted = false;
        foreach (string path in Directory.EnumerateFiles(folder, "*" + Extension)) {
            if (!TryMeasure(path, out long size, out DateTime written)) {
                continue;
            }
            used = !counted || written > used ? written : used;
            counted = true;
            tiles.Add((path, size, written));
        }
        // A recent temporary makes the folder count as used within the last hour, so with an
        // expiry of at least a day a folder being written is not pruned.
        used = abandoned > used ? abandoned : used;
        return tiles;
    }

    internal static bool TryMeasure(string path, out long size, out DateTime written)
    {
        try {
            var info = new FileInfo(path);
            size = info.Length;
            written = info.LastWriteTimeUtc;
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            size = 0;
            written = default;
            return false;
        }
    }

    /// <summary>
    /// Deletes every tile before deleting the folder; tiles that cannot be
    /// deleted stay in the quota.
    /// </summary>
    static long RemoveFolder(string folder, List<(string Path, long Size, DateTime Written)> tiles, List<(string Path, long Size, DateTime Written)> found)
    {
        long removed = 0;
        foreach ((string path, long size, DateTime written) in tiles) {
            try {
                File.Delete(path);
                removed += size;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // An undeletable tile moves to found so it still counts toward the quota and can
                // be evicted later.
                found.Add((path, size, written));
            }
        }
        try {
            // Not recursive: a folder with files left in it stays.
            Directory.Delete(folder);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
        return removed;
    }

    static bool TryKey(string path, out TerrainTileKey key)
    {
        key = default;
        // Example: 4_12_7.ats gives step 4, x 12, z 7; a temporary 4_12_7.ats.<guid>.tmp leaves
        // 7.ats.<guid> as the third part, which does not parse, so temporaries never become keys.
        string[] parts = Path.GetFileNameWithoutExtension(path).Split('_');
        if (parts.Length != 3 || !int.TryParse(parts[0], out int step) || !int.TryParse(parts[1], out int x)
            || !int.TryParse(parts[2], out int z) || !TerrainTileKey.IsValidStep(step) || x < 0 || z < 0) {
            return false;
        }
        key = new TerrainTileKey(step, x, z);
        return true;
    }

    public bool TryRead(TerrainTileKey key, Action<byte[]> done)
    {
        if (!ready || disabled || !index.ContainsKey(key)) {
            return false;
        }
        try {
            // The callback runs on the cache thread and receives the verified bytes, or null when
            // Load rejected or lost the file; a full queue returns false instead of blocking.
            return reads.TryAdd(() => done(Load(key)));
        } catch (InvalidOperationException) {
            return false;
        }
    }

    byte[] Load(TerrainTileKey key)
    {
        string path = PathFor(key);
        try {
            byte[] encoded = ReadFile(path);
            if (!TerrainTileCodec.Verify(encoded, key)) {
                throw new InvalidDataException(path + " is damaged or names another tile.");
            }
            lock (indexLock) {
                // A successful read moves the entry to the most recently used end.
                if (files.TryGetValue(path, out (long, LinkedListNode<string>) entry)) {
                    order.Remove(entry.Item2);
                    order.AddLast(entry.Item2);
                }
            }
            try {
                // The refreshed write time is what marks the folder as used for age-based pruning,
                // and orders the file later on the next Initialise.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }
            return encoded;
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) {
            var doomed = new List<(string Path, long Size)>();
            lock (indexLock) {
                // A Store or a deletion owns the path and may have caused this failure, so the
                // entry is left for that operation to settle.
                if (busy.Contains(path)) {
                    return null;
                }
                index.TryRemove(key, out _);
                if (Forget(path, out long size)) {
                    busy.Add(path);
                    doomed.Add((path, size));
                }
            }
            Delete(doomed);
            // A missing file, such as one removed by another process, is an expected miss and is
            // not reported.
            if (ex is not (FileNotFoundException or DirectoryNotFoundException)) {
                ReportFailure(ex);
            }
            return null;
        }
    }

    byte[] ReadFile(string path)
    {
        // FileShare.Delete lets the file be deleted while open; a buffer size of one disables
        // FileStream's own buffering for this single whole-file read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1);
        // A file larger than the whole quota can never be a valid entry, so it is treated like
        // damage instead of allocating its length.
        if (stream.Length > limit) {
            throw new InvalidDataException(path + " is larger than the whole cache.");
        }
        var content = new byte[stream.Length];
        stream.ReadExactly(content);
        return content;
    }

    /// <summary>
    /// Flushes a tile to a process private temporary and moves it into
    /// place, so writers for the identifier folder shared by every world using
    /// the same source and template do not compete for one temporary name.
    /// </summary>
    public void Store(TerrainTileKey key, byte[] encoded)
    {
        // Oversize tiles and writes before Initialise or after Dispose are dropped silently.
        if (!ready || disabled || Volatile.Read(ref disposed) != 0 || encoded.Length > limit) {
            return;
        }
        string path = PathFor(key);
        var doomed = new List<(string Path, long Size)>();
        bool reserved;
        lock (indexLock) {
            // A busy path means another Store or a deletion owns it; this tile is dropped rather
            // than waiting.
            if (disabled || !busy.Add(path)) {
                return;
            }
            long replaced = files.TryGetValue(path, out (long Size, LinkedListNode<string> Node) found) ? found.Size : 0;
            // Only growth is needed: replacing a 300,000 byte tile with 500,000 bytes needs
            // 200,000; the old file's path is busy, so Trim cannot evict it.
            reserved = Trim(encoded.Length - replaced, doomed);
            if (reserved) {
                // The full new size is reserved until the move settles, while the old size stays
                // in bytes until Touch swaps it.
                pendingBytes += encoded.Length;
                pendingFiles++;
            } else {
                busy.Remove(path);
            }
        }
        Delete(doomed);
        if (!reserved) {
            return;
        }
        // A guid per call keeps concurrent writers, including other processes sharing the folder,
        // on distinct temporaries.
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        Exception writeError = null;
        try {
            using (var output = CreateTemporary(temporary)) {
                output.Write(encoded);
                // Flush(true) forces the bytes to disk before the move, so WriteFlushed and the
                // move only see a fully written temporary.
                output.Flush(true);
            }
            WriteFlushed?.Invoke(key);
            MoveIntoPlace(temporary, path);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            writeError = ex;
            try {
                File.Delete(temporary);
            } catch (Exception remove) when (remove is IOException or UnauthorizedAccessException) {
            }
        }
        lock (indexLock) {
            busy.Remove(path);
            pendingBytes -= encoded.Length;
            pendingFiles--;
            // On success the file becomes most recently used and, unless the cache was turned off
            // meanwhile, readable; quota accounting continues even when off.
            if (writeError == null) {
                Touch(path, encoded.Length);
                if (!disabled) {
                    index[key] = encoded.Length;
                }
                failedWrites = 0;
            } else if (++failedWrites >= FailedWritesBeforeOff) {
                TurnOff($"{failedWrites} writes in a row failed, the last with: {writeError.Message}");
            }
        }
        if (writeError != null) {
            ReportFailure(writeError);
        }
    }

    FileStream CreateTemporary(string temporary)
    {
        try {
            return new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        } catch (DirectoryNotFoundException) {
            Directory.CreateDirectory(directory);
            return new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
    }

    static void MoveIntoPlace(string temporary, string path)
    {
        try {
            File.Move(temporary, path, true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            && File.Exists(temporary) && File.Exists(path)) {
            // Replacing failed while both files exist: remove the old tile and move again.
            File.Delete(path);
            // A second failure propagates to Store, which deletes the temporary and counts the
            // failure.
            File.Move(temporary, path, true);
        }
    }

    /// <summary>Removes oldest entries until the candidate fits; caller holds <c>indexLock</c>.</summary>
    bool Trim(long needed, List<(string Path, long Size)> doomed)
    {
        LinkedListNode<string> node = order.First;
        // Walks from the least recently used end, skipping busy paths; Forget drops accounting at
        // once, while Delete removes the file later outside the lock.
        while (node != null && !Fits(needed)) {
            LinkedListNode<string> next = node.Next;
            string path = node.Value;
            if (!busy.Contains(path) && Forget(path, out long size)) {
                busy.Add(path);
                doomed.Add((path, size));
            }
            node = next;
        }
        // False when busy or pending entries alone keep the quota full.
        return Fits(needed);
    }

    /// <summary>
    /// Example: limit 1,048,576, bytes 900,000, pendingBytes 100,000 and needed 60,000 total
    /// 1,060,000, so another eviction is needed.
    /// </summary>
    bool Fits(long needed) => bytes + pendingBytes + needed <= limit
        && files.Count + pendingFiles < MaxFiles;

    void Touch(string path, long size)
    {
        // An existing entry keeps its node but moves to the end, with the old size swapped for the
        // new.
        if (files.TryGetValue(path, out (long Size, LinkedListNode<string> Node) old)) {
            bytes -= old.Size;
            order.Remove(old.Node);
            order.AddLast(old.Node);
            files[path] = (size, old.Node);
        } else {
            files[path] = (size, order.AddLast(path));
        }
        bytes += size;
    }

    bool Forget(string path, out long size)
    {
        size = 0;
        if (!files.Remove(path, out (long Size, LinkedListNode<string> Node) old)) {
            return false;
        }
        order.Remove(old.Node);
        bytes -= old.Size;
        size = old.Size;
        // Only own-folder paths have index keys; files of sibling folders only leave the quota.
        if (string.Equals(Path.GetDirectoryName(path), directory, StringComparison.OrdinalIgnoreCase)
            && TryKey(path, out TerrainTileKey key)) {
            index.TryRemove(key, out _);
        }
        return true;
    }

    /// <summary>
    /// Deletes doomed files and puts survivors of a failed delete back in the quota;
    /// a state betrayed by other processes is repaired by the next scan.
    /// </summary>
    void Delete(List<(string Path, long Size)> doomed)
    {
        if (doomed.Count == 0) {
            return;
        }
        List<(string, long)> survivors = null;
        foreach ((string path, long size) in doomed) {
            try {
                // A file that still exists after a failed delete is a survivor; one already gone
                // needs nothing more.
                File.Delete(path);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && File.Exists(path)) {
                (survivors ??= []).Add((path, size));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }
        }
        lock (indexLock) {
            foreach ((string path, _) in doomed) {
                busy.Remove(path);
            }
            if (survivors == null) {
                return;
            }
            foreach ((string path, long size) in survivors) {
                if (!files.ContainsKey(path)) {
                    // Survivors are counted again at the front, so they are the first eviction
                    // candidates, but they are not indexed again and stay unreadable; a path
                    // stored again meanwhile keeps its new entry.
                    files[path] = (size, order.AddFirst(path));
                    bytes += size;
                }
            }
        }
    }

    void TurnOff(string why)
    {
        // Returns early when already off, so the log line appears once; clearing index makes every
        // Contains and TryRead miss.
        if (disabled) {
            return;
        }
        disabled = true;
        index.Clear();
        log?.Invoke($"tile disk cache off: {why}. Tiles will be sampled again rather than read from or written to {directory}.");
    }

    void ReportFailure(Exception ex)
    {
        if (Interlocked.Exchange(ref reportedFailure, 1) == 0) {
            log?.Invoke("tile disk cache could not use a file; affected tiles will be sampled again: " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) {
            return;
        }
        // Completing first lets the reads already queued run before the thread is joined; the
        // queue is disposed only after its consumer has stopped.
        reads.CompleteAdding();
        thread.Join();
        reads.Dispose();
    }
}
