using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace RenraVo.Tiles;

/// <summary>
/// Keeps the tiles that connections have said they want and hands each to whoever asked for it:
/// from memory, else read from the disk cache, else generated on workers or on the game thread.
/// Every piece of state here belongs to the game thread; a worker only fills one tile, and a read
/// only copies bytes, and each hands its answer back through a queue that the next
/// <see cref="Tick"/> drains.
///
/// After <see cref="BrokenAfterFailures"/> tiles in a row have failed, the sampler is tried on
/// the column it last worked on; if that fails too, tiles are refused until the same column
/// samples again, which is checked every <see cref="RetryMilliseconds"/>. Each kind of failure
/// is logged once and then only counted; once there are more than thirty-two kinds, the rest are
/// counted by type alone.
/// </summary>
internal sealed class TerrainTileService : IDisposable
{
    public sealed record Settings(int Workers, int MemoryCacheMegabytes, int MaxWantedTiles, int MaxDistancePerStep, int MaxDistance = 32768,
                                  bool SampleOnMainThread = false, double MainThreadBudgetMilliseconds = 4.0);

    /// <summary>
    /// How many tiles in a row have to fail before the sampler is thought to have broken, unless
    /// it still works on the column it last worked on.
    /// </summary>
    public const int BrokenAfterFailures = 8;

    /// <summary>
    /// How long a broken sampler waits between checks; also the gap between summaries of
    /// repeated failures and between notes that tiles failed while the sampler still works.
    /// </summary>
    public const long RetryMilliseconds = 60000L;

    private readonly int mapSizeX;
    private readonly int mapSizeZ;
    private readonly Func<int, int, TerrainColumnSample> sample;
    private readonly TerrainTileDiskCache? disk;
    private readonly Settings settings;
    private readonly Func<string, TerrainTileOwner> owners;
    private readonly Action<string, TerrainTileKey, byte[]> ready;
    private readonly Action<string, TerrainTileKey, string> refused;
    private readonly Action<string>? log;
    private readonly Func<long> clock;
    private readonly ITerrainTileQueue? queue;
    private readonly long memoryLimit;
    private readonly TerrainTileWorkers workers;
    /// <summary>
    /// Filled by a worker; the finished job, or the exception that escaped its sampling, waits
    /// here until the next <see cref="Tick"/> collects it.
    /// </summary>
    private readonly ConcurrentQueue<TerrainTileJob> finished = new();
    /// <summary>
    /// The job being sampled on the game thread when <see cref="Settings.SampleOnMainThread"/>
    /// is set, or null; <see cref="Tick"/> advances it a few milliseconds at a time.
    /// </summary>
    private TerrainTileJob? mainThreadJob;

    public long Generated { get; private set; }
    public long GeneratedBytes { get; private set; }
    public long MemoryHits { get; private set; }
    public long DiskHits { get; private set; }
    public long Failures { get; private set; }
    public long Refusals { get; private set; }
    /// <summary>Milliseconds spent sampling, totalled over <see cref="Generated"/> tiles; divide one by the other for the mean, <see cref="Describe"/> does.</summary>
    public double GenerateMilliseconds { get; private set; }
    public int Running => running;
    /// <summary>Why tiles are not served at the moment, if they are not; nulled once the sampler works again.</summary>
    public string? FailureReason { get; private set; }

    private readonly Dictionary<TerrainTileKey, Entry> entries = [];
    private readonly Dictionary<string, HashSet<TerrainTileKey>> wanted = new(StringComparer.Ordinal);
    /// <summary>The connections in the order they were first wanted something, which is the order they are fed in.</summary>
    private readonly List<string> ownerOrder = [];
    private readonly ConcurrentQueue<(TerrainTileKey Key, byte[]? Data)> reads = new();

    /// <summary>Each distinct thing a sample threw, with how many times it was not logged; the key is the type and message, and once there are more than 32 kinds the rest are only counted.</summary>
    private readonly Dictionary<string, int> failureRepeats = new(StringComparer.Ordinal);
    private const int MaxFailureKinds = 32;

    private int running;
    private int ownerCursor;
    private int feedCursor;
    private long memoryBytes;
    private long serial;
    private long nextOwnerCheck;
    private long nextFailureSummary;
    private long nextCheck;
    private long nextAreaNote;
    /// <summary>The origin of the last tile that was made; a sampler that looks broken is checked against this.</summary>
    private (int X, int Z) goodColumn;
    private int failuresInARow;

    /// <summary>Zero while a running job should take as many cores as it can; set by <see cref="UpdateLoad"/> when the rest of the server looks busy.</summary>
    private volatile int throttle;

    private bool disposed;

    public TerrainTileService(int mapSizeX, int mapSizeZ, Func<int, int, TerrainColumnSample> sample,
                              TerrainTileDiskCache? disk, Settings settings, Func<string, TerrainTileOwner> owners,
                              Action<string, TerrainTileKey, byte[]> ready, Action<string, TerrainTileKey, string> refused,
                              Action<string>? log = null, Func<long>? clock = null, ITerrainTileQueue? queue = null)
    {
        this.mapSizeX = mapSizeX;
        this.mapSizeZ = mapSizeZ;
        this.sample = sample;
        this.disk = disk;
        this.settings = settings;
        this.owners = owners;
        this.ready = ready;
        this.refused = refused;
        this.log = log;
        this.clock = clock ?? (() => Environment.TickCount64);
        this.queue = queue;
        // Clamped to 1..4096 MiB before being turned into bytes, so 0 gives 1 MiB and 256 gives
        // 268435456 bytes.
        memoryLimit = Math.Clamp(settings.MemoryCacheMegabytes, 1, 4096) * 1024L * 1024L;
        // Until a tile has been made, a sampler that looks broken is checked at the centre of the
        // map.
        goodColumn = (mapSizeX / 2, mapSizeZ / 2);
        workers = new TerrainTileWorkers(settings.Workers, RunJob);
    }

    /// <summary>Whether the disk cache has been indexed and can be read.</summary>
    private bool DiskReadable => disk is { Ready: true, Disabled: false };

    /// <summary>Whether the disk cache is still being indexed; until then nothing is generated that the cache might already hold.</summary>
    private bool DiskIndexing => disk is { Ready: false };

    /// <summary>How many more tiles one owner may have reading or generating at once.</summary>
    private int RoomFor(string owner) => queue?.Room(owner) ?? int.MaxValue;

    /// <summary>
    /// Wants the tile to be handed to <paramref name="owner"/> — immediately if it is already in
    /// memory, otherwise when it has been read from disk or generated. Lower priorities are
    /// served first.
    /// </summary>
    public void Want(string owner, TerrainTileKey key, int priority)
    {
        if (!disposed) Want(owner, key, priority, owners(owner));
    }

    private void Want(string owner, TerrainTileKey key, int priority, TerrainTileOwner info)
    {
        // While the sampler counts as broken, every want is refused with the same reason, ahead of
        // any other check.
        if (FailureReason != null) { Refuse(owner, key, FailureReason); return; }
        if (!key.IsValid(mapSizeX, mapSizeZ)) { Refuse(owner, key, "That tile is outside the world, or its step is not a power of two from 1 to 64."); return; }
        if (!info.Allowed) { Refuse(owner, key, info.DeniedReason); return; }
        if (info.Limited && TooFar(key, info)) { Refuse(owner, key, TooFarReason(key)); return; }
        // A connection enters ownerOrder at the same moment as wanted, and DropOwner removes it
        // from both; Feed, Break and CheckOwners rely on every name in ownerOrder having a set.
        if (!wanted.TryGetValue(owner, out var set)) { set = []; wanted[owner] = set; ownerOrder.Add(owner); }
        if (!set.Contains(key))
        {
            // Something the queue already promised this connection needs nothing more.
            if (queue?.OnItsWay(owner, key) ?? false) return;
            // The limit counts this connection's wanted set plus whatever its queue still holds. A
            // key already in the set only has its priority updated and is never refused here.
            if (set.Count + (queue?.Count(owner) ?? 0) >= settings.MaxWantedTiles)
            {
                Refuse(owner, key, $"More than {settings.MaxWantedTiles} tiles wanted at once.");
                return;
            }
        }
        if (!entries.TryGetValue(key, out var entry)) { entry = new Entry(key); entries[key] = entry; }
        entry.Wanted[owner] = priority;
        set.Add(key);
        // A memory hit goes out at once only while the connection has room; otherwise it waits in
        // the set for a later feed.
        if (entry.Data != null && RoomFor(owner) > 0) { MemoryHits++; Touch(entry); HandOver(owner, entry); }
        // Anything waiting, read, or on its way is handed out by the next Tick's feed.
    }

    /// <summary>Stops wanting one tile, and frees it if nothing wants it any more.</summary>
    public void Drop(string owner, TerrainTileKey key)
    {
        queue?.Withdraw(owner, key);
        if (wanted.TryGetValue(owner, out var set)) set.Remove(key);
        if (entries.TryGetValue(key, out var entry)) { entry.Wanted.Remove(owner); Forget(entry); }
    }

    /// <summary>Used when a connection closes; what was only wanted by it is no longer generated.</summary>
    public void DropOwner(string owner)
    {
        queue?.WithdrawAll(owner);
        if (!wanted.Remove(owner, out var set)) return;
        ownerOrder.Remove(owner);
        foreach (var key in set)
            if (entries.TryGetValue(key, out var entry)) { entry.Wanted.Remove(owner); Forget(entry); }
    }

    /// <summary>Applies one owner's declared drops and wants.</summary>
    public void Apply(string owner, TerrainTileWant want)
    {
        if (disposed) return;
        // A reset clears everything the connection wanted before this message's drops and adds are
        // applied.
        if (want.Reset) DropOwner(owner);
        foreach (var drop in want.Drops()) Drop(owner, drop);
        var adds = want.Adds();
        if (adds.Count == 0) return;
        var info = owners(owner); // one lookup for the whole list, not one for every tile in it
        foreach (var (key, priority) in adds) Want(owner, key, priority, info);
    }

    /// <summary>Called from the server's thread; the workers read the value while they sample, so it is a volatile field.</summary>
    public void UpdateLoad(double processCpuPercent, long tickIntervalMilliseconds)
        => throttle = processCpuPercent >= 75 ? 20 : tickIntervalMilliseconds > 100 ? 10 : 0;

    public int MemoryTiles => entries.Values.Count(e => e.Data != null);
    public long MemoryBytes => memoryBytes;
    public int Owners => wanted.Count;
    public int Waiting => entries.Values.Count(e => e.Wanted.Count > 0 && e.Data == null && !e.Reading && !e.Generating);
    public int WantedBy(string owner) => wanted.TryGetValue(owner, out var set) ? set.Count : 0;

    /// <summary>Called from the game thread; samples there only a few milliseconds at a time, and only when so configured.</summary>
    public void Tick()
    {
        if (disposed) return;

        while (reads.TryDequeue(out var read))
            if (entries.TryGetValue(read.Key, out var entry))
            {
                entry.Reading = false;
                if (read.Data != null) { DiskHits++; Keep(entry, read.Data!); Deliver(entry); }
                else Forget(entry);
            }

        while (finished.TryDequeue(out var job))
            Finish(job);

        // A tile taken on the game thread only advances here, so a tick can end mid-sample
        // and the next one picks up where this left off.
        if (mainThreadJob != null)
            AdvanceMainThreadJob();

        var now = clock();
        // Connections are rechecked for permission and distance every two seconds.
        if (now >= nextOwnerCheck) { nextOwnerCheck = now + 2000; CheckOwners(); }
        if (now >= nextFailureSummary) { nextFailureSummary = now + RetryMilliseconds; SumUpFailures(); }
        Feed();
        StartJobs(now);
        Trim();
    }

    /// <summary>
    /// Collects a job a worker finished, or a job sampled on the game thread whose sampling failed.
    /// </summary>
    private void Finish(TerrainTileJob job)
    {
        // This runs before the entry lookup, so a job whose entry has since gone still frees its
        // worker slot.
        running--;
        if (!entries.TryGetValue(job.Key, out var entry)) return;
        entry.Generating = false;
        if (job.Error == null && job.Result != null)
        {
            Generated++;
            GeneratedBytes += job.Result.Length;
            GenerateMilliseconds += job.SampleMilliseconds;
            failuresInARow = 0;
            goodColumn = (job.Key.OriginX, job.Key.OriginZ);
            // Recovering before the tile is kept means FailureReason is already null when Deliver
            // hands it out.
            if (FailureReason != null) Recover();
            Keep(entry, job.Result);
            Deliver(entry);
            return;
        }
        // A job cancelled on the way out isn't a failure: keep no half-finished tile.
        if (job.Error is OperationCanceledException) { Forget(entry); return; }
        Failures++;
        failuresInARow++;
        LogFailure(job.Key, job.Error);
        var message = job.Error?.GetBaseException().Message ?? "no error given";
        // A failed tile is refused to everyone who wanted it; after BrokenAfterFailures in a row
        // the sampler is tried on the column it last worked on.
        var reason = "The terrain sampler failed on this tile: " + message;
        // A copy is walked so the loop stays valid if a refusal callback changes what is wanted.
        foreach (var owner in entry.Wanted.Keys.ToArray())
        {
            if (wanted.TryGetValue(owner, out var set)) set.Remove(job.Key);
            Refuse(owner, job.Key, reason);
        }
        entry.Wanted.Clear();
        Forget(entry);
        // Once broken, further failures trigger no new check; otherwise the counter starts again,
        // so the next check comes after another eight failures in a row.
        if (failuresInARow < BrokenAfterFailures || FailureReason != null) return;
        failuresInARow = 0;
        // This samples synchronously on the calling thread.
        var looked = CheckSampler();
        if (looked != null) Break(looked);
        else if (clock() >= nextAreaNote)
        {
            // Said at most once every RetryMilliseconds.
            nextAreaNote = clock() + RetryMilliseconds;
            log?.Invoke($"{BrokenAfterFailures} tiles in a row failed, but the sampler still works at {goodColumn.X}, {goodColumn.Z}, so only those tiles are refused.");
        }
    }

    /// <summary>
    /// Samples the column the sampler last worked on again; null if that still works, otherwise
    /// the message of what it threw.
    /// </summary>
    private string? CheckSampler()
    {
        try { sample(goodColumn.X, goodColumn.Z); return null; }
        catch (Exception oops) { return oops.GetBaseException().Message; }
    }

    /// <summary>
    /// Logs a failure, but not a second time: a bug in the generator would otherwise say the same
    /// thing in the log over and over. The first of each kind names the tile and carries the full
    /// exception; a kind is the type and message of <see cref="Exception.GetBaseException"/>, or
    /// the type alone once there are <see cref="MaxFailureKinds"/> kinds. Repeats are counted and
    /// reported by <see cref="SumUpFailures"/>.
    /// </summary>
    private void LogFailure(TerrainTileKey key, Exception? error)
    {
        var kind = error?.GetBaseException();
        var signature = kind == null ? "no error given" : $"{kind.GetType().FullName}: {kind.Message}";
        // Past 32 kinds, a new message no longer gets its own entry: it is counted under its
        // exception type, or under "no error given" when there is none.
        if (!failureRepeats.ContainsKey(signature) && failureRepeats.Count >= MaxFailureKinds) signature = kind?.GetType().FullName ?? signature;
        if (failureRepeats.TryGetValue(signature, out var again)) { failureRepeats[signature] = again + 1; return; }
        // Zero means logged once with no repeats since; SumUpFailures reports only counts above
        // zero.
        failureRepeats[signature] = 0;
        log?.Invoke($"could not make {key}, and will count rather than log this failure if it comes again: {error}");
    }

    private void SumUpFailures()
    {
        // A copy is walked because each count is reset inside the loop.
        foreach (var (signature, count) in failureRepeats.Where(pair => pair.Value > 0).ToArray())
        {
            log?.Invoke($"the same failure {count} more time(s) since it was last logged: {signature}");
            failureRepeats[signature] = 0;
        }
    }

    private void Break(string message)
    {
        FailureReason = $"The terrain sampler failed on {BrokenAfterFailures} tiles in a row and on a column it sampled before " +
            $"({message}), so tiles are refused until it works again; the server checks every minute.";
        log?.Invoke("terrain tiles unavailable: " + FailureReason);
        // Everything still wanted is refused with the reason.
        foreach (var owner in ownerOrder.ToArray())
            foreach (var key in wanted[owner].ToArray()) RefuseWanted(owner, key, FailureReason);
        nextCheck = clock() + RetryMilliseconds;
    }

    private void Recover()
    {
        FailureReason = null;
        failuresInARow = 0;
        SumUpFailures();
        failureRepeats.Clear();
        log?.Invoke("the terrain sampler works again: serving tiles.");
    }

    /// <summary>
    /// Samples the game-thread job for up to <see cref="Settings.MainThreadBudgetMilliseconds"/>.
    /// </summary>
    private void AdvanceMainThreadJob()
    {
        var job = mainThreadJob!;
        // On the game thread the throttle is always zero; the budget alone limits how long one
        // tick samples.
        try { job.Sample(sample, mapSizeX, mapSizeZ, settings.MainThreadBudgetMilliseconds, () => 0, workers.Token); }
        catch (Exception oops) { job.Error = oops; }
        if (job.Sampled || job.Error != null)
        {
            mainThreadJob = null;
            // A failed sample goes straight to Finish; a finished one is encoded on a worker.
            if (job.Error != null) finished.Enqueue(job);
            else workers.Submit(job);
        }
    }

    /// <summary>Refuses what is wanted by a connection that is no longer allowed tiles, or whose tiles are now too far away.</summary>
    private void CheckOwners()
    {
        foreach (var owner in ownerOrder.ToArray())
        {
            var info = owners(owner);
            // Keys the queue holds for the connection are rechecked as well, not only those still
            // waiting here.
            if (!info.Allowed || info.Limited) foreach (var key in wanted[owner].Concat(queue?.Keys(owner) ?? []).ToArray())
                if (!info.Allowed) RefuseWanted(owner, key, info.DeniedReason);
                else if (TooFar(key, info)) RefuseWanted(owner, key, TooFarReason(key));
        }
    }

    private void RefuseWanted(string owner, TerrainTileKey key, string reason)
    {
        Drop(owner, key);
        Refuse(owner, key, reason);
    }

    /// <summary>
    /// Hands out what can now be answered: tiles already in memory, tiles known to be on disk,
    /// and tiles that have to be generated again. Connections are served in turn, each by its
    /// own priorities and only as far as its room allows; the connection served first is rotated
    /// on each pass, and the free workers are shared out among the connections one at a time.
    /// </summary>
    private void Feed()
    {
        var cacheReady = DiskReadable;
        var diskBusy = false;
        var count = ownerOrder.Count;
        var generate = new Dictionary<string, Queue<Entry>>(StringComparer.Ordinal);

        for (var round = 0; round < count; round++)
        {
            // With three connections and feedCursor 1, this pass serves them in the order 1, 2, 0.
            var owner = ownerOrder[(feedCursor + round) % count];
            var set = wanted[owner];
            var room = RoomFor(owner);
            if (room <= 0 || set.Count == 0) continue;
            var queued = new Queue<Entry>();
            // The set is copied before sorting because HandOver removes keys from it during the
            // loop. Lower priority numbers come first.
            foreach (var entry in set.Select(key => entries[key]).ToArray().OrderBy(entry => entry.Wanted[owner]))
            {
                if (room <= 0) break;
                if (entry.Data != null) { Touch(entry); HandOver(owner, entry); room--; }
                else if (entry.Reading || entry.Generating) room--;
                else if (cacheReady && disk!.Contains(entry.Key)) { if (!diskBusy && TryRead(entry)) room--; else diskBusy = true; }
                // A tile pushed out of memory, or any tile while the disk cache cannot be read, is generated here.
                else if (entry.Evicted || !cacheReady) { if (!DiskIndexing) { queued.Enqueue(entry); room--; } }
            }
            if (queued.Count > 0) generate[owner] = queued;
        }
        // The connection served first moves on by one each tick.
        feedCursor = count > 0 ? (feedCursor + 1) % count : 0;

        var workersFree = FreeWorkers();
        while (workersFree > 0 && generate.Count > 0)
        {
            // generate is only non-empty when count is above zero, so this never divides by zero.
            // Each turn starts at most one job for one connection.
            ownerCursor %= count;
            var owner = ownerOrder[ownerCursor++];
            if (!generate.TryGetValue(owner, out var queued)) continue;
            Entry? next = null;
            while (next == null && queued.TryDequeue(out var entry)) if (!entry.Generating) next = entry;
            if (queued.Count == 0) generate.Remove(owner);
            if (next == null) continue;
            Start(next);
            workersFree--;
        }
    }

    private bool TryRead(Entry entry)
    {
        // State is checked again because it may have changed since the caller looked.
        if (disk is not { Ready: true } || entry.Reading || entry.Generating || !disk.Contains(entry.Key)) return false;
        var key = entry.Key;
        // The callback may run on another thread, so it only enqueues; Tick applies the result.
        // False means the disk declined the read, and the entry is left as it was.
        if (!disk.TryRead(key, data => reads.Enqueue((key, data)))) return false;
        entry.Reading = true;
        return true;
    }

    /// <summary>How many more jobs may start: the idle workers, or, when sampling on the game thread, one while no job is sampling there and fewer than two are running.</summary>
    private int FreeWorkers()
    {
        if (!settings.SampleOnMainThread) return workers.Count - running;
        // For example, with one job being encoded on a worker, one more may start sampling on the
        // game thread; with two running, none may.
        return mainThreadJob == null && running < 2 ? 1 : 0;
    }

    private void StartJobs(long now)
    {
        // While indexing, a broken sampler is not rechecked either.
        if (DiskIndexing) return; // nothing is generated that the cache might still turn out to hold
        if (FailureReason != null)
        {
            if (now >= nextCheck)
            {
                nextCheck = now + RetryMilliseconds;
                if (CheckSampler() == null) Recover();
            }
            return;
        }
        // When the disk cache cannot be read, Feed queues the tiles for generation instead.
        if (!DiskReadable) return;
        var free = FreeWorkers();
        // free is checked before it is decremented, so exactly the free count of jobs can start.
        while (free-- > 0 && TryPickCold(out var entry))
            Start(entry);
    }

    /// <summary>
    /// Samples the tile on the game thread when <see cref="Settings.SampleOnMainThread"/> is set;
    /// otherwise hands it to a worker.
    /// </summary>
    private void Start(Entry entry)
    {
        entry.Generating = true;
        var job = new TerrainTileJob(entry.Key);
        running++;
        if (settings.SampleOnMainThread)
        {
            mainThreadJob = job;
            return;
        }
        workers.Submit(job);
    }

    /// <summary>The disk check is per tile, and done at pick time rather than when the tile was wanted.</summary>
    private bool TryPickCold(out Entry? picked)
    {
        picked = null;
        for (var tried = 0; tried < ownerOrder.Count; tried++)
        {
            // The search resumes after the connection picked last time, so cold tiles are shared
            // out in turn.
            ownerCursor %= ownerOrder.Count;
            var owner = ownerOrder[ownerCursor++];
            var best = int.MaxValue;
            foreach (var key in wanted[owner])
            {
                var entry = entries[key];
                // Evicted tiles are left to Feed, which generates them without a disk check.
                if (entry.Data != null || entry.Reading || entry.Generating || entry.Evicted) continue;
                // Tiles the disk holds are left to Feed, which reads them instead.
                if (disk?.Contains(key) ?? false) continue;
                var priority = entry.Wanted[owner];
                if (picked == null || priority < best) { picked = entry; best = priority; }
            }
            // This returns the connection's lowest-numbered tile, or moves on to the next
            // connection if it has none.
            if (picked != null) return true;
        }
        return false;
    }

    private void RunJob(TerrainTileJob job, CancellationToken token)
    {
        try
        {
            // A job sampled on the game thread arrives sampled and is only encoded and stored here.
            if (!job.Sampled) job.Sample(sample, mapSizeX, mapSizeZ, double.PositiveInfinity, () => throttle, token);
            var bytes = TerrainTileCodec.Encode(job.Tile);
            // The tile is stored on disk before the job is marked done.
            disk?.Store(job.Key, bytes);
            job.Result = bytes;
        }
        catch (Exception oops) { job.Error = oops; }
        // Every job is enqueued, failed or not, so Finish always sees it and decrements running.
        finished.Enqueue(job);
    }

    private void Keep(Entry entry, byte[] data)
    {
        if (entry.Data == null) memoryBytes += data.Length;
        entry.Data = data;
        entry.Evicted = false;
        Touch(entry);
    }

    /// <summary>
    /// serial only grows, so a smaller Used means the tile was used longer ago.
    /// </summary>
    private void Touch(Entry entry) => entry.Used = ++serial;

    private void Deliver(Entry entry)
    {
        Touch(entry);
        // Handed to every owner that still has room; the rest get it from a later feed.
        foreach (var owner in entry.Wanted.Keys.ToArray())
            if (RoomFor(owner) > 0) HandOver(owner, entry);
    }

    private void HandOver(string owner, Entry entry)
    {
        if (wanted.TryGetValue(owner, out var set)) set.Remove(entry.Key);
        entry.Wanted.Remove(owner);
        ready(owner, entry.Key, entry.Data!);
    }

    private void Refuse(string owner, TerrainTileKey key, string reason)
    {
        Refusals++;
        refused(owner, key, reason);
    }

    /// <summary>Removes an entry that nobody wants and that holds no data and is neither being read nor generated.</summary>
    private void Forget(Entry entry)
    {
        // Any one of these conditions keeps the entry.
        if (entry.Wanted.Count > 0 || entry.Data != null || entry.Reading || entry.Generating) return;
        entries.Remove(entry.Key);
    }

    /// <summary>
    /// Evicts tiles from memory until it is under the limit: what nothing wants any more first,
    /// then oldest-used first. A tile that is still wanted is marked <see cref="Entry.Evicted"/>,
    /// so the feed generates it again.
    /// </summary>
    private void Trim()
    {
        if (memoryBytes <= memoryLimit) return;
        foreach (var entry in entries.Values.Where(e => e.Data != null)
                                            .OrderBy(e => e.Wanted.Count > 0).ThenBy(e => e.Used).ToArray())
        {
            if (memoryBytes <= memoryLimit) break;
            memoryBytes -= entry.Data!.Length;
            entry.Data = null;
            // A tile that is still wanted is marked, so Feed generates it again instead of leaving
            // it to the cold pick, which skips evicted tiles.
            entry.Evicted = entry.Wanted.Count > 0;
            Forget(entry);
        }
    }

    /// <summary>How far from the player a tile at <paramref name="key"/>'s step may be.</summary>
    private long DistanceLimit(TerrainTileKey key) => Math.Min((long)settings.MaxDistancePerStep * key.Step, settings.MaxDistance);

    private bool TooFar(TerrainTileKey key, TerrainTileOwner info)
    {
        // The limit is squared as a double so it is compared with the squared distance.
        double limit = DistanceLimit(key);
        return key.DistanceSquaredTo(info.X, info.Z) > limit * limit;
    }

    private string TooFarReason(TerrainTileKey key)
        => $"Tiles at step {key.Step} are only served when their centre is within {DistanceLimit(key)} blocks of the player.";

    /// <summary>A summary of what has been served and what is held now, for a status command.</summary>
    public string Describe()
    {
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"Tiles made {Generated}");
        // For example, three tiles sampled in 90 ms in total show as 30 ms each.
        if (Generated > 0) text.Append(CultureInfo.InvariantCulture, $" ({GenerateMilliseconds / Generated:0} ms each to sample, {GeneratedBytes / 1024.0 / Generated:0.0} KiB each)");
        text.Append(CultureInfo.InvariantCulture, $", from memory {MemoryHits}, from disk {DiskHits}, failed {Failures}, refused {Refusals}.\n");
        if (FailureReason != null) text.Append(CultureInfo.InvariantCulture, $"Off: {FailureReason}\n");
        text.Append(CultureInfo.InvariantCulture, $"Now: {running} being made on {workers.Count} worker(s), {Waiting} waiting, {Owners} owner(s) wanting tiles.\n");
        text.Append(CultureInfo.InvariantCulture, $"Memory: {MemoryTiles} tiles, {memoryBytes / 1_048_576.0:0.0} of {memoryLimit / 1_048_576} MiB.");
        if (disk is { Disabled: true }) text.Append("\nDisk: off after an error.");
        else if (disk != null) text.Append(CultureInfo.InvariantCulture, $"\nDisk: {disk.Count} tiles, {disk.Bytes / 1_048_576.0:0.0} MiB{(disk.Ready ? "" : ", still indexing")}.");
        return text.ToString();
    }

    private sealed class Entry(TerrainTileKey key)
    {
        public readonly TerrainTileKey Key = key;
        public byte[]? Data;
        public long Used;
        public bool Reading;
        public bool Generating;
        public bool Evicted;
        public readonly Dictionary<string, int> Wanted = new(StringComparer.Ordinal);
    }

    public void Dispose()
    {
        if (disposed) return;
        // The flag is set first, so calls to Want, Apply and Tick that come later do nothing.
        disposed = true;
        // The workers are disposed before the disk cache that RunJob stores into.
        workers.Dispose();
        disk?.Dispose();
        entries.Clear();
        wanted.Clear();
        ownerOrder.Clear();
    }
}
