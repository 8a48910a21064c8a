/*
 * Queues terrain tiles and refusals per client uid and paces their sending. Enqueue and Refuse
 * buffer work for a uid, and Tick walks the clients round-robin within a byte budget. For each
 * client it sends refusal batches first, then slices the current tile into chunks of at most 32768
 * bytes, with no more than QueueTiles finished tiles awaiting OnReceived. Withdraw and WithdrawAll
 * mark copies already in flight as dropped, so OnItsWay stops reporting them. After sending, Tick
 * reports progress every five seconds to each client with something wanted or pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraVo.Tiles;

internal sealed class TerrainTileSender : ITerrainTileQueue
{
    // Cap on refused keys awaiting packets. Past the cap further refusals are dropped
    // and logged once until the queue has drained.
    public const int MaxQueuedRefusals = 65536;
    // Tiles sent without acknowledgement. A window of two keeps a page on the wire
    // while the one before is acknowledged.
    public const int QueueTiles = 2;
    // Five seconds, to match the client's progress watchdog. A shorter interval costs
    // nothing on a working connection but fires spuriously over a slower one, restarting
    // the timeout while no tile moved.
    private const int ProgressMilliseconds = 5000;

    /// <summary>
    /// All output leaves through these callbacks, each given the client uid and the message built
    /// here.
    /// </summary>
    private readonly Action<string, TerrainTileData> sendData;
    private readonly Action<string, TerrainTileRefused> sendRefused;
    private readonly Action<string, TerrainTileProgress> sendProgress;
    private readonly Action<string>? log;
    private readonly Dictionary<string, Client> clients = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the same uids as clients, in the order they were first seen; Tick takes turns over
    /// this list.
    /// </summary>
    private readonly List<string> order = new();
    /// <summary>
    /// Index into order where the next turn starts; Tick reduces it modulo order.Count before use,
    /// so removals cannot leave it out of range.
    /// </summary>
    private int cursor;

    public TerrainTileSender(
        Action<string, TerrainTileData> sendData,
        Action<string, TerrainTileRefused> sendRefused,
        Action<string, TerrainTileProgress> sendProgress,
        Action<string>? log = null)
    {
        this.sendData = sendData;
        this.sendRefused = sendRefused;
        this.sendProgress = sendProgress;
        this.log = log;
    }

    public long BytesSent { get; private set; }
    public long TilesSent { get; private set; }
    public long TilesRefused { get; private set; }
    public long RefusalsSent { get; private set; }
    public int Clients => clients.Count;

    public int RefusalsQueued(string uid)
        => clients.TryGetValue(uid, out var client) ? client.RefusalCount : 0;

    /// <summary>
    /// Counts queued tiles, the tile being chunked and finished tiles not yet acknowledged; for
    /// example, 3 queued, one current and 1 unacknowledged give 5.
    /// </summary>
    public int Sending(string uid)
        => clients.TryGetValue(uid, out var client)
            ? client.Queue.Count + (client.Current.HasValue ? 1 : 0) + client.Unacknowledged.Count
            : 0;

    public void OnReceived(string uid, TerrainTileReceived received)
    {
        var key = new TerrainTileKey(received.Step, received.TileX, received.TileZ);
        // Unknown clients and keys not awaiting acknowledgement are ignored. Remove takes out one
        // matching entry, so a key sent twice stays pending until both copies are acknowledged.
        if (!clients.TryGetValue(uid, out var client) || !client.Unacknowledged.Remove(key)
            || client.Current?.Key == key || client.Unacknowledged.Contains(key)) return;
        // A copy may be on the wire while the other is still buffered, so receipt of the
        // first does not settle whether the second is wanted.
        client.DroppedInFlight.Remove(key);
    }

    public void Enqueue(string uid, TerrainTileKey key, byte[] data)
    {
        var client = ClientFor(uid);
        // A key already waiting keeps its first data. Once dequeued into Current, the same key can
        // be queued again, which is why Unacknowledged can hold duplicates.
        if (!client.Queued.ContainsKey(key))
            client.Queued[key] = client.Queue.AddLast((key, data));
    }

    public void Refuse(string uid, TerrainTileKey key, string reason)
    {
        var client = ClientFor(uid);
        // RefusalCount counts distinct keys per batch across all batches. At the cap the message
        // is logged once, and RefusalsDropped stays set until SendRefusals brings the count back
        // to zero.
        if (client.RefusalCount >= MaxQueuedRefusals)
        {
            if (!client.RefusalsDropped)
                log?.Invoke($"client {uid} has {MaxQueuedRefusals} refused tiles waiting to be told; dropping the rest.");
            client.RefusalsDropped = true;
            return;
        }
        // Each new reason appends a batch to the send queue. Later refusals with that reason join
        // the same batch while it is still queued, even if part of it has already gone.
        if (!client.RefusalsByReason.TryGetValue(reason, out var batch))
        {
            batch = new Refusals(reason);
            client.RefusalsByReason[reason] = batch;
            client.Refusals.Enqueue(batch);
        }
        if (batch.Set.Add(key))
        {
            batch.Keys.Add(key);
            client.RefusalCount++;
        }
    }

    public void OnWant(string uid, TerrainTileWant want, TerrainTileService? service, string unavailableReason)
    {
        // Registers the client either way, so it gets turns and progress reports in Tick.
        Touch(uid);
        if (service != null)
        {
            service.Apply(uid, want);
            return;
        }
        // Without the captured service there is nothing to discard and nothing to ask, but
        // every addition still has to be answered. Silence here would never settle on the
        // client, which would then report the wait as timing out instead of explaining it.
        foreach (var (key, _) in want.Adds())
            Refuse(uid, key, unavailableReason);
    }

    public void Touch(string uid)
        => ClientFor(uid);

    public void Remove(string uid)
    {
        // Drops everything held for the client. The cursor may then point at a different client,
        // which the modulo in Tick tolerates.
        if (clients.Remove(uid)) order.Remove(uid);
    }

    /// <summary>
    /// Counts only queued tiles, not the one being chunked or those awaiting acknowledgement.
    /// </summary>
    public int Count(string owner) => clients.TryGetValue(owner, out var client) ? client.Queue.Count : 0;

    // Without a record there is nothing held, so no bound to apply.
    public int Room(string owner)
        => clients.TryGetValue(owner, out var client) ? Math.Max(0, QueueTiles - client.Queue.Count) : int.MaxValue;

    public long BytesHeld(string uid)
    {
        if (!clients.TryGetValue(uid, out var client)) return 0;
        // The current tile counts in full, including the bytes already sent. Unacknowledged tiles
        // count nothing.
        return client.Queue.Sum(item => (long)item.Data.Length)
            + (client.Current is { Data: var data } ? data.Length : 0);
    }

    public bool OnItsWay(string owner, TerrainTileKey key)
    {
        if (!clients.TryGetValue(owner, out var client)) return false;
        if (client.Queued.ContainsKey(key)) return true;
        var started = client.Current?.Key == key || client.Unacknowledged.Contains(key);
        // A copy already sent or being sent counts as on its way unless it was withdrawn.
        return started && !client.DroppedInFlight.Contains(key);
    }

    public IReadOnlyList<TerrainTileKey> Keys(string owner)
    {
        if (!clients.TryGetValue(owner, out var client)) return Array.Empty<TerrainTileKey>();
        // A copy, so callers may withdraw while iterating.
        var keys = new List<TerrainTileKey>();
        // Lists only queued keys; the current tile and unacknowledged keys are not included.
        keys.AddRange(client.Queue.Select(item => item.Key));
        return keys.AsReadOnly();
    }

    public bool Withdraw(string owner, TerrainTileKey key)
    {
        if (!clients.TryGetValue(owner, out var client)) return false;
        // The current tile still finishes sending; only the mark records that it is no longer
        // wanted. The method returns true only when a queued copy was removed.
        if (client.Current?.Key == key || client.Unacknowledged.Contains(key))
            client.DroppedInFlight.Add(key);
        if (!client.Queued.Remove(key, out var node)) return false;
        client.Queue.Remove(node);
        return true;
    }

    public void WithdrawAll(string owner)
    {
        if (!clients.TryGetValue(owner, out var client)) return;
        client.Queue.Clear();
        client.Queued.Clear();
        // Current is left in place and keeps sending to completion, marked as dropped like the
        // unacknowledged keys.
        client.DroppedInFlight.UnionWith(client.Unacknowledged);
        if (client.Current is { } current) client.DroppedInFlight.Add(current.Key);
    }

    public void Tick(int budgetBytes, long now, Func<string, int> wanted, int making, int waiting)
    {
        var spent = 0;
        var idle = 0;
        // Stops when the budget is spent, or when every client in a row had nothing to send. The
        // budget is checked before each step, so the last step may pass it: with 40000 bytes, two
        // 32768-byte chunks go out.
        while (order.Count > 0 && idle < order.Count && spent < budgetBytes)
        {
            cursor %= order.Count;
            var client = clients[order[cursor]];
            // Refusals come before data for that client, one slice of a batch per turn.
            if (client.Refusals.Count > 0)
            {
                idle = 0;
                spent += SendRefusals(client);
                cursor++;
                continue;
            }
            if (client.Current == null)
            {
                // A client is idle when its window of QueueTiles unacknowledged tiles is full or
                // its queue is empty.
                if (client.Unacknowledged.Count >= QueueTiles || client.Queue.First is not { } head)
                {
                    idle++;
                    cursor++;
                    continue;
                }
                // Queue and Queued are updated together so the index never points at a removed
                // node.
                client.Queue.RemoveFirst();
                client.Queued.Remove(head.Value.Key);
                // A key left over from a previous copy would suppress this copy's own
                // withdraw or outdated reply, and the answer never arrives.
                client.DroppedInFlight.Remove(head.Value.Key);
                client.Current = head.Value;
            }
            idle = 0;
            var (key, data) = client.Current!.Value;
            // A 70000-byte tile goes out over three turns as 32768, 32768 and 4464 bytes.
            var length = Math.Min(32768, data.Length - client.Offset);
            sendData(client.Uid, new TerrainTileData
            {
                Step = key.Step,
                TileX = key.TileX,
                TileZ = key.TileZ,
                Total = data.Length,
                Offset = client.Offset,
                Data = data.AsSpan(client.Offset, length).ToArray()
            });
            client.Offset += length;
            spent += length;
            BytesSent += length;
            // Only a fully sent tile joins Unacknowledged and so counts against the window.
            if (client.Offset >= data.Length)
            {
                client.Current = null;
                client.Offset = 0;
                client.Unacknowledged.Add(key);
                TilesSent++;
            }
            cursor++;
        }
        // Iterates over a snapshot and looks each uid up again, so the wanted callback may remove
        // clients.
        foreach (var uid in order.ToArray())
        {
            if (!clients.TryGetValue(uid, out var client)) continue;
            var want = wanted(client.Uid);
            var sending = Sending(client.Uid);
            // Owed nothing and telling nothing: nothing for a button to be blocked behind.
            // LastProgress resets when something next becomes pending.
            if ((want == 0 && sending == 0) || client.LastProgress == long.MinValue) { client.LastProgress = now; continue; }
            // The first report comes five seconds after work became pending, then every five
            // seconds while it stays pending. The MinValue check above keeps this subtraction from
            // overflowing.
            if (now - client.LastProgress < ProgressMilliseconds) continue;
            client.LastProgress = now;
            sendProgress(client.Uid, new TerrainTileProgress { Wanted = want, Sending = sending, Making = making, Waiting = waiting });
        }
    }

    private int SendRefusals(Client client)
    {
        var batch = client.Refusals.Peek();
        // Sends at most 4096 keys from the oldest batch per call.
        var count = Math.Min(batch.Keys.Count, 4096);
        var sent = batch.Keys.GetRange(0, count);
        batch.Keys.RemoveRange(0, count);
        client.RefusalCount -= count;
        if (batch.Keys.Count == 0)
        {
            client.Refusals.Dequeue();
            // A later refusal with this reason starts a fresh batch at the back of the queue.
            client.RefusalsByReason.Remove(batch.Reason);
        }
        else
        {
            // Sent keys leave the set so that refusing one of them again queues it again.
            batch.Set.ExceptWith(sent);
        }
        if (client.RefusalCount == 0) client.RefusalsDropped = false;

        sendRefused(client.Uid, TerrainTileRefused.For(sent, batch.Reason));
        TilesRefused += count;
        RefusalsSent++;
        // Returns the cost charged against the Tick budget: a 10-character reason with 4096 keys
        // gives 16 + 30 + 49152 = 49198.
        return 16 + batch.Reason.Length * 3 + count * 12;
    }

    private Client ClientFor(string uid)
    {
        if (!clients.TryGetValue(uid, out var client))
        {
            client = new Client(uid);
            clients[uid] = client;
            // Every client is created here, so each mutating call registers an unknown uid and
            // appends it to the round-robin order.
            order.Add(uid);
        }
        return client;
    }

    private sealed class Client(string uid)
    {
        public readonly string Uid = uid;
        public readonly LinkedList<(TerrainTileKey Key, byte[] Data)> Queue = new();
        /// <summary>
        /// Maps each queued key to its list node, so Withdraw removes it without scanning the
        /// queue.
        /// </summary>
        public readonly Dictionary<TerrainTileKey, LinkedListNode<(TerrainTileKey Key, byte[] Data)>> Queued = new();
        public (TerrainTileKey Key, byte[] Data)? Current;
        /// <summary>
        /// Bytes of Current already sent; reset to zero when the tile finishes.
        /// </summary>
        public int Offset;
        // The same key queued twice, clamped to the same valid area, acknowledged once:
        // the count must not reach zero while one is still in the sender's set.
        public readonly List<TerrainTileKey> Unacknowledged = new();
        /// <summary>
        /// Keys whose in-flight copy was withdrawn; OnItsWay reports these as not coming.
        /// </summary>
        public readonly HashSet<TerrainTileKey> DroppedInFlight = new();
        /// <summary>
        /// MinValue means nothing has been pending since the last report, so no clock is running.
        /// </summary>
        public long LastProgress = long.MinValue;
        public readonly Queue<Refusals> Refusals = new();
        public readonly Dictionary<string, Refusals> RefusalsByReason = new(StringComparer.Ordinal);
        public int RefusalCount;
        public bool RefusalsDropped;
    }

    private sealed class Refusals(string reason)
    {
        public readonly string Reason = reason;
        public readonly List<TerrainTileKey> Keys = new();
        /// <summary>
        /// Keys keeps the order in which refusals arrived, and Set keeps each key from appearing
        /// twice.
        /// </summary>
        public readonly HashSet<TerrainTileKey> Set = new();
    }
}
