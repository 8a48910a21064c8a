/*
 * Declares the protobuf-net messages of the tile exchange: a hello, a status carrying the server's
 * grid shape and limits, want lists of additions and drops, progress counts, receipt notices, tile
 * data with a byte payload, and refusals. Tile lists travel as parallel packed arrays. The helper
 * methods rebuild TerrainTileKey lists from them, reading up to the shortest array and at most
 * 4096 entries.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace RenraVo.Tiles;

[ProtoContract]
public sealed class TerrainTileHello
{
	[ProtoMember(1)] public int Protocol { get; set; } = 1;
}

[ProtoContract]
public sealed class TerrainTileStatus
{
	[ProtoMember(1)] public int Protocol { get; set; } = 1;
	[ProtoMember(2)] public bool Available { get; set; }
	[ProtoMember(3)] public string Reason { get; set; } = "";

	// Identifies one run of the server.
	[ProtoMember(4)] public string Identity { get; set; } = "";

	/// <summary>
	/// These defaults match TerrainTileKey's constants, so a status built without setting them
	/// reports this build's grid.
	/// </summary>
	[ProtoMember(5)] public int Cells { get; set; } = TerrainTileKey.Cells;
	[ProtoMember(6)] public int MinStep { get; set; } = TerrainTileKey.MinStep;
	[ProtoMember(7)] public int MaxStep { get; set; } = TerrainTileKey.MaxStep;
	[ProtoMember(8)] public int MaxWantedTiles { get; set; }
	[ProtoMember(9)] public int MaxDistancePerStep { get; set; }
	[ProtoMember(10)] public int MaxDistance { get; set; }
}

/// <summary>
/// What the client wants and what it no longer wants. The counts are held up against the parallel arrays they
/// sit beside, and no more than 4096 entries are read from one message.
/// </summary>
[ProtoContract]
public sealed class TerrainTileWant
{
	// Reset replaces everything wanted so far.
	[ProtoMember(1)] public bool Reset { get; set; }
	[ProtoMember(2, IsPacked = true)] public int[]? AddStep { get; set; }
	[ProtoMember(3, IsPacked = true)] public int[]? AddX { get; set; }
	[ProtoMember(4, IsPacked = true)] public int[]? AddZ { get; set; }
	[ProtoMember(5, IsPacked = true)] public int[]? AddPriority { get; set; }
	[ProtoMember(6, IsPacked = true)] public int[]? DropStep { get; set; }
	[ProtoMember(7, IsPacked = true)] public int[]? DropX { get; set; }
	[ProtoMember(8, IsPacked = true)] public int[]? DropZ { get; set; }

	/// <summary>
	/// The usable count is the shortest of the four arrays, and a null array counts as zero:
	/// lengths 5, 5, 3 and 5 give 3, and the extra entries are never read.
	/// </summary>
	internal int AddCount => Math.Min(Math.Min(AddStep?.Length ?? 0, AddX?.Length ?? 0), Math.Min(AddZ?.Length ?? 0, AddPriority?.Length ?? 0));
	internal int DropCount => Math.Min(DropStep?.Length ?? 0, Math.Min(DropX?.Length ?? 0, DropZ?.Length ?? 0));

	internal List<(TerrainTileKey key, int priority)> Adds()
	{
		var n = Math.Min(AddCount, 4096);
		var seen = new HashSet<TerrainTileKey>();
		var adds = new List<(TerrainTileKey, int)>();
		for (var i = 0; i < n; i++)
		{
			// Keys are built exactly as sent; nothing here checks the step or the map bounds.
			var key = new TerrainTileKey(AddStep![i], AddX![i], AddZ![i]);
			// A repeated key keeps the priority of its first appearance: (1,0,0) with priority 5
			// and then with priority 2 yields one entry, priority 5.
			if (seen.Add(key)) adds.Add((key, AddPriority![i]));
		}
		return adds;
	}

	internal List<TerrainTileKey> Drops()
	{
		// Unlike Adds, repeated drops are kept as they come.
		var n = Math.Min(DropCount, 4096);
		var drops = new List<TerrainTileKey>(n);
		for (var i = 0; i < n; i++) drops.Add(new TerrainTileKey(DropStep![i], DropX![i], DropZ![i]));
		return drops;
	}
}

/// <summary>How much of the client's window has been asked of the server but not answered yet.</summary>
[ProtoContract]
public sealed class TerrainTileProgress
{
	[ProtoMember(1)] public int Wanted { get; set; }
	[ProtoMember(2)] public int Sending { get; set; }
	[ProtoMember(3)] public int Making { get; set; }
	[ProtoMember(4)] public int Waiting { get; set; }
}

/// <summary>The client tells the server a tile arrived.</summary>
[ProtoContract]
public sealed class TerrainTileReceived
{
	[ProtoMember(1)] public int Step { get; set; }
	[ProtoMember(2)] public int TileX { get; set; }
	[ProtoMember(3)] public int TileZ { get; set; }
}

[ProtoContract]
public sealed class TerrainTileData
{
	[ProtoMember(1)] public int Step { get; set; }
	[ProtoMember(2)] public int TileX { get; set; }
	[ProtoMember(3)] public int TileZ { get; set; }
	[ProtoMember(4)] public int Total { get; set; }
	[ProtoMember(5)] public int Offset { get; set; }
	[ProtoMember(6)] public byte[]? Data { get; set; }
}

/// <summary>Tiles the server could not provide, with why.</summary>
[ProtoContract]
public sealed class TerrainTileRefused
{
	[ProtoMember(1, IsPacked = true)] public int[]? Step { get; set; }
	/// <summary>
	/// ZigZag encoding keeps negative tile indices short; a plain varint spends ten bytes on any
	/// negative int.
	/// </summary>
	[ProtoMember(2, IsPacked = true, DataFormat = DataFormat.ZigZag)] public int[]? TileX { get; set; }
	[ProtoMember(3, IsPacked = true, DataFormat = DataFormat.ZigZag)] public int[]? TileZ { get; set; }
	[ProtoMember(4)] public string Reason { get; set; } = "";

	internal int Count => Math.Min(Step?.Length ?? 0, Math.Min(TileX?.Length ?? 0, TileZ?.Length ?? 0));

	internal static TerrainTileRefused For(IReadOnlyList<TerrainTileKey> keys, string reason)
	{
		// The three arrays are sized to keys.Count, and an empty list gives three empty arrays.
		// For writes every key, while Keys reads back at most 4096 of them.
		var refused = new TerrainTileRefused { Step = new int[keys.Count], TileX = new int[keys.Count], TileZ = new int[keys.Count], Reason = reason };
		for (var i = 0; i < keys.Count; i++)
		{
			refused.Step![i] = keys[i].Step;
			refused.TileX![i] = keys[i].TileX;
			refused.TileZ![i] = keys[i].TileZ;
		}
		return refused;
	}

	internal List<TerrainTileKey> Keys()
	{
		var n = Math.Min(Count, 4096);
		var keys = new List<TerrainTileKey>(n);
		for (var i = 0; i < n; i++) keys.Add(new TerrainTileKey(Step![i], TileX![i], TileZ![i]));
		return keys;
	}
}
