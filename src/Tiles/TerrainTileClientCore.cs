using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RenraVo.Tiles;

// The client's whole terrain story. Every request runs in order: the session's memory first, then the
// local file, then the server when neither has it. Every tile that arrives whole is stored on disk and
// remembered.
//
// What the server has been told of sits in a short queue that goes out a bounded batch at a time, so a
// burst of asks never lands on the server as one message. The recent memory keeps the tiles of this
// very session.
//
// This core holds no reference to the VS client API; it talks through the callbacks it is given, and
// can therefore be run against a fake connection in the unit tests.
internal sealed class TerrainTileClientCore : ITerrainTileSource, IDisposable
{
    // The bytes of the tiles this session has already read that are remembered.
    private const long RecentLimit = 32L << 20;
    // How often the hello is repeated while the server has not answered.
    private const long HelloMilliseconds = 5_000;
    // How long a connection may go unanswered before this client concludes the server does not serve
    // tiles.
    private const long NoServerMilliseconds = 10_000;
    // How many tiles the server may hold for this client at once, on a server that never said otherwise.
    private const int DefaultMaxWanted = 1024;
    // The tile bodies being reassembled at once.
    private const int MaxAssemblies = 4;

    private const string NoServerReason =
        "This server does not serve terrain tiles: it does not run Allatix's Terrain Sampler 2.0.0 or later.";

    private readonly Action<TerrainTileWant> send;
    // Sent while the server has not yet answered this connection.
    private readonly Action? sendHello;
    // Reports that a tile arrived whole, so the server can free its send window for the next body. Null
    // where no server is listening for it, as in tests.
    private readonly Action<TerrainTileReceived>? sendReceived;
    private readonly Func<string, TerrainTileDiskCache> openDisk;
    private readonly Action<string>? log;
    // The decode and the disk write run where the caller says: off the game's thread in the real client,
    // inline in the tests.
    private readonly Action<Action> background;

    // Asks the server has been told of that it has not yet answered.
    private int onServer;

    // The viewer's own file of tiles. Null until the server has spoken. Replaced when the server's
    // identity changes.
    private TerrainTileDiskCache? disk;
    private string cacheIdentity = "";
    // Memory of the tiles this session has read, as their stored bytes, with when each was last used;
    // past the budget the earliest go.
    private readonly Dictionary<TerrainTileKey, (byte[] Data, long Arrived)> recent = new();
    private long recentBytes;
    private long serial;

    private long nextHello;
    private bool wasConnected;
    private bool disposed;
    private long firstTick = -1;

    // The asks not yet told to the server, most urgent first, ties broken by when they were made.
    private readonly SortedSet<(int Priority, long Serial, TerrainTileKey Key)> held
        = new(UrgentFirst);
    // What the server is to be told in the next message: new asks and changed priorities, and asks
    // withdrawn.
    private readonly Dictionary<TerrainTileKey, int> adds = new();
    private readonly HashSet<TerrainTileKey> drops = new();
    // Every tile currently wanted, and where it stands.
    private readonly Dictionary<TerrainTileKey, Pending> pending = new();

    // Results from the background work, drained on the client thread by Tick.
    private readonly ConcurrentQueue<(TerrainTileKey Key, byte[] Data)> diskReads = new();
    private readonly ConcurrentQueue<Decoded> decoded = new();

    public TerrainTileClientCore(
        Action<TerrainTileWant> send,
        Func<string, TerrainTileDiskCache> openDisk,
        Action<string>? log = null,
        Action? sendHello = null,
        Action<TerrainTileReceived>? sendReceived = null,
        Action<Action>? background = null)
    {
        this.send = send;
        this.sendHello = sendHello;
        this.sendReceived = sendReceived;
        this.openDisk = openDisk;
        this.log = log;
        // Without a background callback, the work runs on the thread pool.
        this.background = background ?? (static work => System.Threading.Tasks.Task.Run(work));
        Requests = new TerrainTileRequests(this, log);
    }

    /// <summary>The one way the rest of the code asks for a tile.</summary>
    public TerrainTileRequests Requests { get; }

    public bool Available { get; private set; }

    /// <summary>Why <see cref="Available"/> is false, whether it is about the configuration or the connection.</summary>
    public string UnavailableReason { get; private set; } = "Waiting for the server.";

    /// <summary>
    /// The cache identity the tiles are stored under. Empty while tiles are not available.
    /// </summary>
    public string Identity { get; private set; } = "";

    /// <summary>Fires on the game's thread, when a status says the server stopped or started serving tiles.</summary>
    public event Action? AvailabilityChanged;

    /// <summary>Fires on the game's thread whenever the server says something, including a repeat.</summary>
    public event Action? StatusReceived;

    public TerrainTileStatus? Status { get; private set; }
    public TerrainTileProgress? LastProgress { get; private set; }
    public long Received { get; private set; }
    public long ReceivedBytes { get; private set; }
    public long FromDisk { get; private set; }
    public long FromMemory { get; private set; }
    // Tiles the server refused. A refusal is final - asking again changes nothing.
    public long Refused { get; private set; }
    public int InFlight => pending.Count;

    /// <summary>Asks told of to the server that have not been resolved there: arrived or refused.</summary>
    public int OnServer => onServer;

    /// <summary>Asks waiting to be told of to the server.</summary>
    public int Held => held.Count;

    /// <summary>Tile bodies still being reassembled. Diagnostics only.</summary>
    public int Assembling => assemblies.Count;

    private sealed class Pending
    {
        public Stage Stage;

        public int Priority;

        // Whether the server has been told of it.
        public bool Sent;

        public long Serial;
    }

    private enum Stage
    {
        Disk,
        Server,
        Decoding,
    }

    /// <summary>A body that has started arriving, still short of its last byte.</summary>
    private sealed class Assembly(byte[] buffer, long started)
    {
        public readonly byte[] Buffer = buffer;
        public readonly long Started = started;
        public int Received;
    }

    private sealed record Decoded(TerrainTileKey Key, Pending? For, TerrainTile? Tile, string? Error, byte[]? Data);

    // Tiles whose bodies are reassembling. Capped: when a new body starts and the cap is reached, the
    // oldest is given up.
    private readonly Dictionary<TerrainTileKey, Assembly> assemblies = new();

    /// <summary>
    /// With no status, or one with MaxWantedTiles of zero or less, the limit is 1024.
    /// </summary>
    private int MaxWanted => Status is { MaxWantedTiles: > 0 } live ? live.MaxWantedTiles : DefaultMaxWanted;

    public TerrainTileDiskCache? Disk => disk;

    public string? Want(TerrainTileKey key, int priority)
    {
        if (!Available)
        {
            return UnavailableReason;
        }

        if (pending.TryGetValue(key, out var existing))
        {
            // A more urgent ask for a tile the server is to serve raises its priority.
            if (existing.Stage == Stage.Server && priority < existing.Priority)
            {
                // A second ask for a tile that is on disk or being decoded changes nothing; only a
                // server ask is re-ranked.
                if (existing.Sent)
                {
                    existing.Priority = priority;
                    // While the body is arriving, the new priority is kept locally and the server
                    // is not told of it.
                    if (!assemblies.ContainsKey(key))
                    {
                        adds[key] = priority;
                    }
                }
                else
                {
                    // The set finds an entry by its Priority and Serial, so it is removed before
                    // Priority changes and added back after. Changing Priority first would leave
                    // the old entry stranded in the set.
                    held.Remove(HeldEntry(key, existing));
                    existing.Priority = priority;
                    held.Add(HeldEntry(key, existing));
                }
            }
            return null;
        }

        var entry = new Pending { Priority = priority };
        pending[key] = entry;

        if (recent.TryGetValue(key, out var remembered))
        {
            FromMemory++;
            // The fresh serial marks the tile as just used, so Remember evicts it last.
            recent[key] = (remembered.Data, ++serial);
            entry.Stage = Stage.Decoding;
            DecodeLater(key, remembered.Data, store: false, entry);
        }
        else if (disk != null && disk.Contains(key)
            && disk.TryRead(key, data => diskReads.Enqueue((key, data))))
        {
            entry.Stage = Stage.Disk;
        }
        else
        {
            AskServer(key, entry);
        }
        return null;
    }

    public void Drop(TerrainTileKey key)
    {
        if (pending.Remove(key, out var entry))
        {
            Withdraw(key, entry);
        }
    }

    private void Withdraw(TerrainTileKey key, Pending entry)
    {
        if (entry.Stage != Stage.Server)
        {
            return;
        }

        if (entry.Sent)
        {
            // Any raise still waiting in adds is dropped with it, so the server is never sent an
            // add and a drop for one key in the same message.
            onServer--;
            adds.Remove(key);
            drops.Add(key);
        }
        else
        {
            held.Remove(HeldEntry(key, entry));
        }
        // Cleared so a later Withdraw or Answered on this entry cannot decrement onServer a second
        // time.
        entry.Sent = false;
    }

    private void AskServer(TerrainTileKey key, Pending entry)
    {
        entry.Stage = Stage.Server;
        entry.Sent = false;
        entry.Serial = ++serial;
        held.Add(HeldEntry(key, entry));
    }

    private void Answered(TerrainTileKey key, Pending entry)
    {
        if (entry.Sent)
        {
            onServer--;
        }
        else
        {
            held.Remove(HeldEntry(key, entry));
        }
        entry.Sent = false;
    }

    private static (int Priority, long Serial, TerrainTileKey Key) HeldEntry(TerrainTileKey key, Pending entry)
        => (entry.Priority, entry.Serial, key);

    public void OnStatus(TerrainTileStatus status)
    {
        Status = status;
        var available = status is
        {
            Protocol: 1,
            Available: true,
        }
            && TerrainTileIdentity.IsValid(status.Identity);

        var reason = status.Protocol != 1
            ? $"The server speaks tile protocol {status.Protocol}; this client speaks 1. Update the terrain sampler on both."
            : status.Available
                ? ""
                : status.Reason;

        // The same identity on a later status keeps both the disk cache and the memory.
        if (available && cacheIdentity != status.Identity)
        {
            // A new server: a new dataset, so none of what is on disk for it is usable.
            disk?.Dispose();
            disk = openDisk(status.Identity);
            cacheIdentity = status.Identity;
            recent.Clear();
            recentBytes = 0;
        }

        Identity = available ? status.Identity : "";
        SetAvailable(available, reason);
        StatusReceived?.Invoke();
    }

    public void OnDisconnected(string reason) => SetAvailable(false, reason);

    /// <summary>
    /// Sets the reason shown while tiles are not available; does nothing while they are.
    /// </summary>
    public void SetWaitingReason(string reason)
    {
        if (!Available)
        {
            UnavailableReason = reason;
        }
    }

    private void SetAvailable(bool available, string reason)
    {
        var changed = available != Available;
        Available = available;
        UnavailableReason = available ? "" : reason;

        if (!available)
        {
            // Everything in flight is forgotten. Decodes already running still report back; their
            // bytes are remembered, but no pending ask is found for them.
            pending.Clear();
            assemblies.Clear();
            held.Clear();
            adds.Clear();
            drops.Clear();
            // Reset along with held, adds and drops, so the counts start again from zero.
            onServer = 0;
            Requests.FailAll(reason);
        }

        if (changed)
        {
            AvailabilityChanged?.Invoke();
        }
    }

    public void OnData(TerrainTileData data)
    {
        var key = new TerrainTileKey(data.Step, data.TileX, data.TileZ);

        // The message's own checks first.
        if (data.Data == null || data.Total <= 0 || data.Total > 1 << 20
            || data.Offset < 0 || data.Offset + data.Data.Length > data.Total)
        {
            return;
        }

        // The last bytes of a body are reported to the server, whether this client still wants the tile
        // or not.
        if (data.Offset + data.Data.Length == data.Total)
        {
            // Reported before any check, even for a body discarded below: the report only frees the
            // server's send window, which holds each body it sent until its last bytes are reported.
            sendReceived?.Invoke(new TerrainTileReceived
            {
                Step = data.Step,
                TileX = data.TileX,
                TileZ = data.TileZ,
            });
        }

        // Reassembly. The first bytes of a body start it, and only for a tile asked of the server; every
        // later piece must follow on exactly where the last one ended.
        if (data.Offset == 0)
        {
            // A first piece for a tile not asked of the server also discards any partial body held
            // for it.
            if (!pending.TryGetValue(key, out var first) || first.Stage != Stage.Server)
            {
                assemblies.Remove(key);
                return;
            }
            // Restarting a body already being assembled replaces it and evicts nothing; only a new
            // key can push out the body with the smallest Started.
            if (!assemblies.ContainsKey(key) && assemblies.Count >= MaxAssemblies)
            {
                assemblies.Remove(assemblies.MinBy(pair => pair.Value.Started).Key);
            }
            assemblies[key] = new Assembly(new byte[data.Total], ++serial);
        }

        // A piece that skips ahead, repeats, or names a different total abandons the whole body; a
        // body is never resumed part way.
        if (!assemblies.TryGetValue(key, out var body) || body.Buffer.Length != data.Total
            || body.Received != data.Offset)
        {
            assemblies.Remove(key);
            return;
        }

        data.Data.CopyTo(body.Buffer, data.Offset);
        body.Received += data.Data.Length;
        if (body.Received < data.Total)
        {
            return;
        }

        assemblies.Remove(key);
        Received++;
        ReceivedBytes += data.Total;

        // The tile is whole: the server has answered, and it is decoded and stored on disk.
        Pending? entry = null;
        // The stage check keeps a tile that arrives after a drop, or after a disk read succeeded,
        // from touching the server counts. It is still decoded and stored with no owning ask.
        if (pending.TryGetValue(key, out var waiting) && waiting.Stage == Stage.Server)
        {
            Answered(key, waiting);
            waiting.Stage = Stage.Decoding;
            entry = waiting;
        }
        DecodeLater(key, body.Buffer, store: true, entry);
    }

    public void OnRefused(TerrainTileRefused refused)
    {
        foreach (var key in refused.Keys())
        {
            Refused++;
            // A refusal for a key that was never sent, or is no longer wanted, is counted and
            // otherwise ignored.
            if (pending.TryGetValue(key, out var entry) && entry.Stage == Stage.Server && entry.Sent)
            {
                // A refusal is final, so the request fails now rather than timing out.
                Answered(key, entry);
                pending.Remove(key);
                Requests.Fail(key, refused.Reason);
            }
        }
    }

    public void OnProgress(TerrainTileProgress progress) => LastProgress = progress;

    /// <summary>
    /// One tick with the connection's state. While connected and unanswered, the hello is repeated; a
    /// connection seen to close makes tiles unavailable; and a server that never answered is, after a
    /// while, given a reason. Then runs <see cref="Tick()"/>.
    /// </summary>
    public void Tick(bool connected, long now)
    {
        // The first tick is the start from which NoServerMilliseconds is measured.
        if (firstTick < 0)
        {
            firstTick = now;
        }

        if (connected)
        {
            wasConnected = true;
            // A hello goes out at once on the first connected tick, then every 5,000 ms until a
            // status arrives.
            if (Status == null && now >= nextHello)
            {
                nextHello = now + HelloMilliseconds;
                sendHello?.Invoke();
            }
        }
        else if (wasConnected)
        {
            wasConnected = false;
            // Cleared so the hello starts again on the next connection.
            Status = null;
            nextHello = 0;
            OnDisconnected("Disconnected from the server.");
        }
        else if (!Available && now - firstTick >= NoServerMilliseconds)
        {
            SetWaitingReason(NoServerReason);
        }

        Tick();
    }

    /// <summary>
    /// Drain the disk reads and the decoded tiles, complete the requests that are now settled, and tell
    /// the server what changed.
    /// </summary>
    public void Tick()
    {
        // After Dispose, ticks do nothing, and queued results are never drained.
        if (disposed)
        {
            return;
        }

        Requests.Tick();

        while (diskReads.TryDequeue(out var read))
        {
            if (pending.TryGetValue(read.Key, out var entry) && entry.Stage == Stage.Disk)
            {
                if (read.Data != null)
                {
                    FromDisk++;
                    entry.Stage = Stage.Decoding;
                    DecodeLater(read.Key, read.Data, store: false, entry);
                }
                else
                {
                    AskServer(read.Key, entry);
                }
            }
        }

        while (decoded.TryDequeue(out var work))
        {
            // Data is null after a failed decode, so damaged bytes never enter memory. Tiles read
            // from memory or disk pass here too, which marks them as recently used.
            if (work.Data != null)
            {
                Remember(work.Key, work.Data);
            }
            // A failure settles only the ask it was made for: if the tile was dropped and asked
            // for again meanwhile, the newer ask is left standing. A decoded tile settles any ask.
            if (pending.TryGetValue(work.Key, out var entry) && (work.Tile != null || ReferenceEquals(entry, work.For)))
            {
                // A decoded tile settles whatever now wants it; a failure only the ask it was made for.
                Withdraw(work.Key, entry);
                pending.Remove(work.Key);
                if (work.Tile != null)
                {
                    Requests.Complete(work.Tile);
                }
                else
                {
                    Requests.Fail(work.Key, work.Error ?? "The tile could not be read.");
                }
            }
        }

        SendWants();
    }

    // Tells the server of held asks, most urgent first, while fewer than MaxWanted are outstanding, then
    // sends what changed in batches of at most 4096 keys, the drops before the adds.
    private void SendWants()
    {
        if (Available)
        {
            // held.Min is the lowest priority number and, among equals, the oldest ask.
            while (onServer < MaxWanted && held.Count > 0)
            {
                var (urgency, _, key) = held.Min;
                held.Remove(held.Min);
                pending[key].Sent = true;
                onServer++;
                adds[key] = urgency;
            }
            if (adds.Count > 0 || drops.Count > 0)
            {
                // The adds go out most urgent first, across messages as well as within them.
                var added = adds.OrderBy(pair => pair.Value).ToArray();
                var dropped = drops.ToArray();
                adds.Clear();
                drops.Clear();

                var droppedAt = 0;
                var addedAt = 0;
                while (droppedAt < dropped.Length || addedAt < added.Length)
                {
                    var taken = dropped.Skip(droppedAt).Take(4096).ToArray();
                    droppedAt += taken.Length;
                    // Adds go out only once every drop has been sent, so the server frees slots
                    // before it receives new asks. With 5,000 drops and 3,000 adds, the first
                    // message carries 4,096 drops; the second carries 904 drops and all 3,000
                    // adds.
                    var named = droppedAt < dropped.Length
                        ? []
                        : added.Skip(addedAt).Take(4096).ToArray();
                    addedAt += named.Length;
                    send(new TerrainTileWant
                    {
                        AddStep = named.Select(pair => pair.Key.Step).ToArray(),
                        AddX = named.Select(pair => pair.Key.TileX).ToArray(),
                        AddZ = named.Select(pair => pair.Key.TileZ).ToArray(),
                        AddPriority = named.Select(pair => pair.Value).ToArray(),
                        DropStep = taken.Select(key => key.Step).ToArray(),
                        DropX = taken.Select(key => key.TileX).ToArray(),
                        DropZ = taken.Select(key => key.TileZ).ToArray(),
                    });
                }
            }
        }
    }

    // Decodes the bytes in the background, stores them on disk when asked, and reports back through
    // `decoded`.
    private void DecodeLater(TerrainTileKey key, byte[] data, bool store, Pending? entry)
    {
        // Bytes from memory or disk are not stored again; the cache is chosen now, when the work
        // is queued.
        var cache = store ? disk : null;
        background(() =>
        {
            try
            {
                // Decoding comes before Store, so bytes that fail to decode are never written to
                // disk.
                var tile = TerrainTileCodec.Decode(data, key);
                cache?.Store(key, data);
                decoded.Enqueue(new Decoded(key, entry, tile, null, data));
            }
            catch (Exception exception)
            {
                log?.Invoke($"tile {key} from the server could not be read: {exception.Message}");
                decoded.Enqueue(new Decoded(key, entry, null, "The tile arrived damaged: " + exception.Message, null));
            }
        });
    }

    // A bounded memory of what this session has read.
    private void Remember(TerrainTileKey key, byte[] data)
    {
        if (recent.Remove(key, out var old))
        {
            recentBytes -= old.Data.Length;
        }
        recent[key] = (data, ++serial);
        recentBytes += data.Length;

        if (recentBytes <= RecentLimit)
        {
            return;
        }
        // The least recently used tiles go first. The snapshot lets entries be removed while
        // iterating. RecentLimit is 32 << 20, which is 33,554,432 bytes.
        foreach (var oldest in recent.OrderBy(pair => pair.Value.Arrived).ToArray())
        {
            if (recentBytes <= RecentLimit)
            {
                break;
            }
            recent.Remove(oldest.Key);
            recentBytes -= oldest.Value.Data.Length;
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;

        disk?.Dispose();
        disk = null;
    }

    /// <summary>
    /// Lower numbers are more urgent. Entries are told apart by Priority and Serial alone; Serial
    /// comes from ++serial, so no two held entries compare equal.
    /// </summary>
    private static readonly Comparer<(int Priority, long Serial, TerrainTileKey Key)> UrgentFirst =
        Comparer<(int Priority, long Serial, TerrainTileKey Key)>.Create(static (a, b) =>
            a.Priority != b.Priority ? a.Priority.CompareTo(b.Priority) : a.Serial.CompareTo(b.Serial));
}
