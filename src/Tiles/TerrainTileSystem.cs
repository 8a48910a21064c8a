using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using RenraVo.TiledNoise;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace RenraVo.Tiles;

/// <summary>The terrain tile system, the one object mods talk to.</summary>
/// <remarks>
/// On a server or a single player world it serves tiles: it owns the <see cref="TerrainTileService"/> and, when clients are
/// connected, the <see cref="TerrainTileSender"/>. On a client it asks for them: the <see cref="TerrainTileClientCore"/> it
/// holds checks the server's identity and protocol, keeps whole data in memory and, when the client has a cache policy, on
/// disk. Which side this instance runs on is fixed when it starts and does not change.
/// </remarks>
public sealed partial class TerrainTileSystem : ModSystem
{
    /// <summary>Asking on the client's tick is catching it, not letting fifty packet readers go.</summary>
    private TerrainTileTickGuard? clientTick;
    private ICoreClientAPI? capi;
    private IClientNetworkChannel? clientChannel;
    private TerrainTileClientCore? client;
    private long clientTickListener;

    public static TerrainTileSystem? ServerInstance { get; private set; }

    public static TerrainTileSystem? ClientInstance { get; private set; }

    /// <summary>Cells a tile covers a side, the same at every step.</summary>
    public static int TileCells => TerrainTileKey.Cells;

    /// <summary>Samples a tile carries a side: a column per tile corner, so every tile meets its neighbours'.</summary>
    public static int TileSamples => TerrainTileKey.SamplesPerSide;

    /// <summary>Whether tiles can be got here: always on the server, and on a client once a server has answered.</summary>
    public bool Available { get; private set; }

    /// <summary>The identity of the tiles here; what a cache or a cached heightmap's source identity stores.</summary>
    public string Identity { get; private set; } = "";

    /// <summary>Why tiles cannot be got here, which a consumer shows its player rather than failing.</summary>
    public string UnavailableReason { get; private set; } = "The terrain tile service has not started.";

    private const string LogPrefix = "RenraVo: ";
    /// <summary>
    /// Handed to both disk caches: the server's cache for this world and the client's cache of a
    /// remote server's tiles.
    /// </summary>
    private const int UnusedCacheDays = 90;

    private TerrainTileConfig config = new();
    private TerrainTileRequests? requests;
    private string serviceIdentity = "";

    public event Action? AvailabilityChanged;

    public override bool ShouldLoad(EnumAppSide side) => true;

    /// <summary>
    /// A low order: Vintage Story starts systems in ascending order, so ServerInstance and
    /// ClientInstance are set before mods with a later order start.
    /// </summary>
    public override double ExecuteOrder() => 0.02;

    /// <summary>The index a cell coordinate falls into at a step: tiles overlap by one sample, so there is exactly one.</summary>
    public static int TileIndexOf(int step, int world) => (int)Math.Floor(world / (double)(TerrainTileKey.Cells * step));

    /* On every side: which side this one is, it finds out only when it starts */

    /// <summary>Asks for the tile at these indices: found in memory and disk or generated at once, otherwise handed asynchronously.</summary>
    /// <remarks>
    /// The callback runs where the tile is found: at once if it is in memory or generated, later otherwise, and exactly once unless
    /// it is cancelled. Several requests for one tile ask but once. While the identity is unknown the callbacks are held until it is,
    /// so on a client a consumer may call this at any time.
    /// </remarks>
    public long RequestTile(int step, int tileX, int tileZ, int priority, Action<TerrainTile> ready, Action<string>? refused)
    {
        ArgumentNullException.ThrowIfNull(ready);
        // requests is set only in StartServerSide or StartClientSide, so a call before either
        // fails here rather than later.
        var tiles = requests ?? throw new InvalidOperationException("This terrain tile system has not started on either side: ask TerrainTileSystem.ServerInstance or ClientInstance.");
        return tiles.Request(new TerrainTileKey(step, tileX, tileZ), priority, ready, refused);
    }

    /// <summary>Stops asking for a tile; the handle comes from RequestTile, and taking it away twice is nothing.</summary>
    public void CancelTile(long handle) => requests?.Cancel(handle);

    /// <summary>Asks for the square of tiles round a position and reports once every one has come or been refused; the radius is clamped to the widest allowed here.</summary>
    private TextCommandResult Fetch(int step, int radius, int widest, EntityPos position, Func<Func<string>> sources, Action<string> report, string whereToLook)
    {
        // Checked before availability, so a bad step is reported even while tiles are unavailable.
        if (!TerrainTileKey.IsValidStep(step)) return TextCommandResult.Error("The step is a power of two from 1 to 64.");
        if (!Available) return TextCommandResult.Error("Terrain tiles are unavailable: " + UnavailableReason);

        var asked = radius;
        // A negative radius becomes 0, which is one tile. A radius above the widest is cut: 20
        // with a widest of 8 asks for 17 × 17 = 289 tiles.
        radius = Math.Clamp(radius, 0, widest);
        var centre = TerrainTileKey.Containing(step, (int)position.X, (int)position.Z);
        // Counters are read before the first request, because a tile in memory answers inside
        // RequestTile and must count in this fetch's difference.
        var since = sources();
        // Radius 1 gives 3 × 3 = 9 tiles; radius 0 gives 1.
        var total = (2 * radius + 1) * (2 * radius + 1);

        var ready = 0;
        var refused = 0;
        var firstRefusal = "";
        var centreHeights = "";
        var timer = Stopwatch.StartNew();
        // Fires when the answers reach total, so it fires once if every tile is answered exactly
        // once. It may fire inside the loop below, before Fetch returns its own message.
        void ReportIfDone()
        {
            if (ready + refused == total)
                report(string.Create(CultureInfo.InvariantCulture, $"Terrain tiles at step {step} round {centre.TileX}, {centre.TileZ}: {ready} of {total} in {timer.ElapsedMilliseconds} ms; {since()}{(refused > 0 ? $"; {refused} refused: {firstRefusal}" : "")}.{centreHeights}"));
        }
        void Reported(string reason)
        {
            refused++;
            if (firstRefusal.Length == 0) firstRefusal = reason;
            ReportIfDone();
        }

        for (var dz = -radius; dz <= radius; dz++)
            for (var dx = -radius; dx <= radius; dx++)
            {
                var isCentre = dx == 0 && dz == 0;
                // The priority is the squared distance from the centre: 0 for the centre tile, 1
                // for its edge neighbours, 2 for the corners of a radius-1 square.
                RequestTile(step, centre.TileX + dx, centre.TileZ + dz, dx * dx + dz * dz, tile =>
                {
                    ready++;
                    if (isCentre) centreHeights = string.Create(CultureInfo.InvariantCulture, $" The centre tile's heights run {tile.Height.Min()} to {tile.Height.Max()}.");
                    ReportIfDone();
                }, Reported);
            }

        // Noted only when the radius was cut down; a negative radius raised to 0 is not mentioned.
        var clamped = radius < asked ? string.Create(CultureInfo.InvariantCulture, $", radius {radius}, the widest here") : "";
        return TextCommandResult.Success(string.Create(CultureInfo.InvariantCulture, $"Asked for {total} tile(s) at step {step} round {centre.TileX}, {centre.TileZ}{clamped}{whereToLook}."));
    }

    private void SetAvailable()
    {
        Available = true;
        UnavailableReason = "";
        Identity = serviceIdentity;
        RaiseAvailabilityChanged();
    }

    private void SetUnavailable(string reason)
    {
        // Consumers hear only of a loss of availability. A new reason while already unavailable
        // replaces the old one silently.
        var wasAvailable = Available;
        Available = false;
        UnavailableReason = reason;
        Identity = "";
        if (wasAvailable) RaiseAvailabilityChanged();
    }

    private void RaiseAvailabilityChanged()
    {
        // A consumer's handler that throws is logged and swallowed, so it cannot stop the tick or
        // the start that changed availability.
        try { AvailabilityChanged?.Invoke(); }
        catch (Exception exception) { Log($"a consumer's availability handler threw: {exception}"); }
    }

    private void Log(string message) => (sapi ?? (ICoreAPI?)capi)?.Logger.Notification("{0}", LogPrefix + message);

    private static TerrainTileConfig LoadConfig(ICoreAPI api, bool store)
    {
        TerrainTileConfig loaded;
        // LoadModConfig gives null when the file is missing, and then the defaults are used.
        try { loaded = api.LoadModConfig<TerrainTileConfig>(TerrainTileConfig.FileName) ?? new TerrainTileConfig(); }
        catch (Exception exception)
        {
            api.Logger.Warning("{0}", LogPrefix + TerrainTileConfig.FileName + " could not be read, so the defaults are used: " + exception.Message);
            loaded = new TerrainTileConfig();
            // A file that exists but cannot be read is not overwritten with the defaults.
            store = false;
        }
        // Clamped before storing, so only values in range are written back.
        loaded.Clamp();
        if (store) api.StoreModConfig(loaded, TerrainTileConfig.FileName);
        return loaded;
    }

    private static string SafeFolderName(string savegame)
    {
        // A name of up to 64 ASCII letters, digits, '-' and '_' is used as it stands. Any other
        // name, null included, becomes the first 32 characters of its hash, so every savegame gets
        // a plain folder name.
        if (!string.IsNullOrEmpty(savegame) && savegame.Length <= 64 && savegame.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
            return savegame;
        return TerrainTileIdentity.Hash(writer => writer.Write(savegame ?? ""))[..32];
    }

    public override void Dispose()
    {
        if (sapi != null)
        {
            sapi.Event.UnregisterGameTickListener(serverTickListener);
            sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
            StopService();
            // Cleared only if the static still points here, so a newer system's instance is not
            // dropped.
            if (ServerInstance == this) ServerInstance = null;
        }
        if (capi != null)
        {
            capi.Event.UnregisterGameTickListener(clientTickListener);
            client?.Dispose();
            if (ClientInstance == this) ClientInstance = null;
        }
        // Consumers' handlers are dropped so this system no longer holds them.
        AvailabilityChanged = null;
        base.Dispose();
    }

    private readonly HashSet<string> greeted = new(StringComparer.Ordinal);
    private TerrainTileLocalSource? local;
    private TerrainTileService? service;
    private TerrainTileSender? sender;
}
