using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenraVo.Tiles;

/// <summary>
/// Tile requests made of a source: requests for the same tile share one asking, and every requester is told
/// once, when the tile arrives or is refused.
/// </summary>
internal sealed class TerrainTileRequests
{
	private sealed record Entry(TerrainTileKey Key, int Priority, Action<TerrainTile> Ready, Action<string> Refused);

	private readonly ITerrainTileSource source;
	private readonly Action<string>? log;
	private long nextHandle;
	private readonly Dictionary<long, Entry> requests = new();
	private readonly Dictionary<TerrainTileKey, HashSet<long>> byKey = new();

	// What this asked of the source for each tile, and so whether a new request needs to ask at all. Once
	// the source answers or refuses a tile, it is removed again.
	private readonly Dictionary<TerrainTileKey, int> asked = new();

	// Refusals are set down here and acted on by Tick.
	private readonly List<(TerrainTileKey key, long[] handles, string reason)> refusals = new();

	/// <param name="source">Where tiles come from.</param>
	/// <param name="log">Where to say something when a requester's callback throws.</param>
	public TerrainTileRequests(ITerrainTileSource source, Action<string>? log = null)
	{
		this.source = source;
		this.log = log;
	}

	public int Pending => requests.Count;

	/// <summary>Asks for a tile, and says what to do with the answer.</summary>
	public long Request(TerrainTileKey key, int priority, Action<TerrainTile> ready, Action<string> refused)
	{
		// Handles start at 1 and are never reused, so a stale handle passed to Cancel finds
		// nothing and does nothing.
		var handle = ++nextHandle;
		requests[handle] = new Entry(key, priority, ready, refused);
		if (!byKey.TryGetValue(key, out var handles)) byKey[key] = handles = new HashSet<long>();
		handles.Add(handle);

		// A lower number is more urgent. If a tile was asked at 5, a new request at 3 asks again
		// at 3, and one at 7 shares the earlier asking.
		if (!asked.TryGetValue(key, out var level) || priority < level)
		{
			// The handle is registered and asked is recorded before Want. A refusal returned here
			// therefore also reaches this request on the next Tick.
			asked[key] = priority;
			var refusal = source.Want(key, priority);
			if (refusal != null) FailLater(key, refusal);
		}

		return handle;
	}

	/// <summary>
	/// Lets <paramref name="key"/> be asked for again, and refuses everybody waiting on it once <see cref="Tick"/>
	/// next runs. A refusal of a tile nobody is waiting on is ignored.
	/// </summary>
	public void FailLater(TerrainTileKey key, string reason)
	{
		asked.Remove(key);
		// Handles are copied now, so requests made after this refusal are not refused by it.
		if (byKey.TryGetValue(key, out var handles)) refusals.Add((key, handles.ToArray(), reason));
	}

	/// <summary>Refuses whatever has been refused since this was last run.</summary>
	public void Tick()
	{
		if (refusals.Count == 0) return;

		// Callbacks may request or refuse again. Copying and clearing first sends those to the
		// next Tick instead of changing the list mid-loop.
		var set = refusals.ToArray();
		refusals.Clear();
		foreach (var (key, handles, reason) in set)
		{
			foreach (var handle in handles)
			{
				if (!requests.Remove(handle, out var request)) continue;

				// Every live handle is in byKey under its key, so this lookup cannot miss.
				var sharers = byKey[key];
				sharers.Remove(handle);
				if (sharers.Count == 0)
				{
					byKey.Remove(key);
					asked.Remove(key);
				}
				Refuse(request, reason);
			}
		}
	}

	/// <summary>Gives up on one request. Taking back the tile as well, if nothing else wanted it.</summary>
	public void Cancel(long handle)
	{
		if (!requests.Remove(handle, out var request)) return;

		var sharers = byKey[request.Key];
		sharers.Remove(handle);
		// Only the last sharer's cancel drops the tile from the source.
		if (sharers.Count > 0) return;

		byKey.Remove(request.Key);
		asked.Remove(request.Key);
		source.Drop(request.Key);
	}

	/// <summary>Hands a tile to everybody waiting on it. They are removed first, so letting go again is safe.</summary>
	public void Complete(TerrainTile tile)
	{
		foreach (var request in Take(tile.Key))
		{
			try { request.Ready(tile); }
			catch (Exception exception) { log?.Invoke($"a consumer's tile callback threw: {exception}"); }
		}
	}

	public void Fail(TerrainTileKey key, string reason)
	{
		foreach (var request in Take(key)) Refuse(request, reason);
	}

	private void Refuse(Entry request, string reason)
	{
		try { request.Refused?.Invoke(reason); }
		catch (Exception exception) { log?.Invoke($"a consumer's refusal callback threw: {exception}"); }
	}

	public void FailAll(string reason)
	{
		// The keys are copied because Fail removes keys from byKey.
		foreach (var key in byKey.Keys.ToArray()) Fail(key, reason);
	}

	private List<Entry> Take(TerrainTileKey key)
	{
		// The answer to this asking has now come back, whatever it was, so the next asking for this tile
		// goes to the source again.
		asked.Remove(key);

		if (!byKey.Remove(key, out var handles)) return new List<Entry>();

		var taken = new List<Entry>(handles.Count);
		foreach (var handle in handles)
		{
			if (!requests.Remove(handle, out var request)) continue;

			taken.Add(request);
		}

		return taken;
	}
}

/// <summary>
/// Asks tiles of the local tile service, decodes what it hands over off the calling thread, and hands the
/// results or refusals to the waiting requests on the next <see cref="Tick"/>.
/// </summary>
internal sealed class TerrainTileLocalSource : ITerrainTileSource
{
	/// <summary>The owner the local requests are made under with the service.</summary>
	public const string Owner = "\x01server";

	private readonly Func<string> unavailableReason;
	private readonly ConcurrentQueue<TerrainTile> decoded = new();
	private readonly ConcurrentQueue<(TerrainTileKey key, string reason)> unreadable = new();

	/// <param name="unavailableReason">Why tiles cannot be provided while there is no service.</param>
	public TerrainTileLocalSource(Func<string> unavailableReason, Action<string>? log = null)
	{
		this.unavailableReason = unavailableReason;
		Requests = new TerrainTileRequests(this, log);
	}

	public TerrainTileRequests Requests { get; }

	/// <summary>The service tiles are asked of; while it is null, every asking is refused.</summary>
	public TerrainTileService? Service { get; set; }

	public string? Want(TerrainTileKey key, int priority)
	{
		if (Service == null) return unavailableReason();

		Service.Want(Owner, key, priority);
		return null;
	}

	public void Drop(TerrainTileKey key) => Service?.Drop(Owner, key);

	public void Ready(TerrainTileKey key, byte[] data)
	{
		// What the service hands over is encoded; it is decoded on another thread and handed out by Tick.
		_ = Task.Run(() =>
		{
			try { decoded.Enqueue(TerrainTileCodec.Decode(data, key)); }
			catch (Exception exception) { unreadable.Enqueue((key, "The tile could not be read: " + exception.Message)); }
		});
	}

	/// <summary>
	/// This goes through FailLater so refusal callbacks run on the next Tick rather than within
	/// this call.
	/// </summary>
	public void Refused(TerrainTileKey key, string reason) => Requests.FailLater(key, reason);

	public void Tick()
	{
		// TerrainTileRequests has no locks. The pool thread touches only the two concurrent
		// queues, and everything is handed over here on the caller's thread.
		Requests.Tick();

		while (unreadable.TryDequeue(out var refused)) Requests.Fail(refused.key, refused.reason);
		while (decoded.TryDequeue(out var tile)) Requests.Complete(tile);
	}
}
