/*
 * Runs the serving side. The clamped config is loaded and stored, and the "renravo" channel routes
 * hello, want and received packets to this class and to the TerrainTileSender. The
 * TerrainTileService is built only when the server reaches its RunGame phase and is disposed at
 * Shutdown; until then, or when building fails, the system reports unavailable with a reason.
 * Finished and refused tiles come back through callbacks and go either to the
 * TerrainTileLocalSource, for the server's own requests, or to the sender for a player. A 50 ms
 * tick samples the game process's CPU, feeds it to the service, and lets the sender place ready
 * data within a per-tick byte budget, while the greeted set records who has said hello so that
 * status changes reach them.
 */
namespace RenraVo.Tiles;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RenraVo.TiledNoise;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

public sealed partial class TerrainTileSystem
{
    private ICoreServerAPI? sapi;
    private IServerNetworkChannel? serverChannel;
    private long serverTickListener;

    /// <summary>The game process on this machine, whose CPU the service is paced by.</summary>
    private Process? process;

    /// <summary>
    /// Tick and CPU baselines: lastTick gives the interval handed to UpdateLoad, and the other two
    /// hold the time and the process CPU of the last CPU sample.
    /// </summary>
    private long lastTick;
    private long lastCpuSample;
    private double lastCpuMilliseconds;
    /// <summary>The game process's CPU over the last sample, as a percentage of all the cores there are.</summary>
    private double cpuPercent;
    /// <summary>
    /// Zero until a summary is logged, so the first summary can come on the first tick with work in
    /// hand.
    /// </summary>
    private long lastStatsLog;
    private TerrainTileTickGuard? serverTick;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        ServerInstance = this;
        // The server stores the clamped config, so renravo.json holds values in range after the
        // start.
        config = LoadConfig(api, store: true);

        serverChannel = api.Network.RegisterChannel("renravo")
            .RegisterMessageType<TerrainTileHello>().RegisterMessageType<TerrainTileStatus>()
            .RegisterMessageType<TerrainTileWant>().RegisterMessageType<TerrainTileProgress>()
            .RegisterMessageType<TerrainTileData>().RegisterMessageType<TerrainTileRefused>()
            .RegisterMessageType<TerrainTileReceived>()
            .SetMessageHandler<TerrainTileHello>(OnHello)
            .SetMessageHandler<TerrainTileWant>(OnWant)
            .SetMessageHandler<TerrainTileReceived>((player, received) => sender!.OnReceived(player.PlayerUID, received));

        // All three send delegates go through SendTo, which drops a message for a player who is
        // gone or offline.
        sender = new TerrainTileSender(
            (uid, data) => SendTo(uid, data),
            (uid, refused) => SendTo(uid, refused),
            (uid, progress) => SendTo(uid, progress),
            Log);
        local = new TerrainTileLocalSource(() => UnavailableReason, Log);
        // On the server, RequestTile and CancelTile go through the local source, which sees the
        // service only once TryStartService has set it.
        requests = local.Requests;

        serverTick = new TerrainTileTickGuard("the terrain tile service's tick", message => api.Logger.Error("{0}", LogPrefix + message), Log);

        // The service is built only at the RunGame phase, and StopService runs at Shutdown.
        api.Event.ServerRunPhase(EnumServerRunPhase.RunGame, StartService);
        api.Event.ServerRunPhase(EnumServerRunPhase.Shutdown, StopService);
        api.Event.PlayerDisconnect += OnPlayerDisconnect;
        serverTickListener = api.Event.RegisterGameTickListener(OnServerTick, 50);
    }

    /// <summary>Starting is refused if the terrain is not one the sampler knows, which is a failure of this system and of nothing else.</summary>
    private void StartService()
    {
        // Whatever TryStartService throws, even after the service was built, leaves no service
        // behind and the server running; the reason keeps only the base exception's message, while
        // the log gets the whole exception.
        try { TryStartService(); }
        catch (Exception exception)
        {
            service?.Dispose();
            service = null;
            local!.Service = null;
            SetUnavailable("The terrain tile service failed to start: " + exception.GetBaseException().Message);
            sapi!.Logger.Error("{0}", LogPrefix + "the terrain tile service failed to start; the server runs on without it: " + exception);
        }
    }

    private void TryStartService()
    {
        var api = sapi!;
        var mod = TerrainSamplerMod.Instance;
        if (mod?.GenTerra == null) { SetUnavailable("The terrain sampler did not start."); return; }
        if (!mod.GenTerra.IsReady)
        {
            SetUnavailable("This world's terrain is not one the sampler knows: only worlds of the standard type can be sampled.");
            api.Logger.Notification("{0}", LogPrefix + "terrain tile service off: " + UnavailableReason);
            return;
        }

        TerrainColumnSample SampleAt(int x, int z) => mod.SampleColumnOrThrow(new WorldMapCoordinate(x, z));
        string identity;
        // The identity comes from the world, the mod, the config's CacheRevision and the sampler's
        // first samples; if those samples throw, the service is not started.
        try { identity = TerrainTileWorldIdentity.For(api, mod, config.CacheRevision, SampleAt); }
        catch (Exception exception)
        {
            SetUnavailable("The sampler failed its first samples: " + exception.GetBaseException().Message);
            api.Logger.Error("{0}", LogPrefix + "terrain tile service off, the sampler failed its first samples: " + exception);
            return;
        }

        TerrainTileDiskCache? disk = null;
        // A size of zero or less runs the service with no disk cache.
        if (config.DiskCacheMegabytes > 0)
        {
            var cachesFolder = api.GetOrCreateDataPath(Path.Combine("ModData", "renravo", "worlds"));
            // Each world caches under its own folder, named by SafeFolderName from the savegame
            // identifier; the parent worlds folder is passed too.
            var folder = api.GetOrCreateDataPath(Path.Combine("ModData", "renravo", "worlds", SafeFolderName(api.World.SavegameIdentifier)));
            disk = new TerrainTileDiskCache(folder, identity, config.DiskCacheMegabytes, Log, cachesFolder, UnusedCacheDays);
        }

        // Workers come from the config's count if above zero, else one on a dedicated server, else
        // four fewer than the processors, kept from 1 to 4: 8 processors give 4, 6 give 2, and 4
        // or fewer give 1.
        var workers = config.Workers > 0 ? config.Workers : api.Server.IsDedicated ? 1 : Math.Clamp(Environment.ProcessorCount - 4, 1, 4);
        // With Watersheds loaded the service samples on the main thread, as the ready message
        // says.
        var sampleInline = mod.WatershedsLoaded;
        service = new TerrainTileService(api.WorldManager.MapSizeX, api.WorldManager.MapSizeZ, SampleAt, disk,
            new TerrainTileService.Settings(workers, config.MemoryCacheMegabytes, config.MaxWantedTiles, config.MaxDistancePerStep, config.MaxDistance, sampleInline, 4.0),
            owner => OwnerInfo(owner), (owner, key, data) => OnTileReady(owner, key, data), (owner, key, reason) => OnTileRefused(owner, key, reason),
            Log, null, sender);
        local!.Service = service;

        // Baselines taken now make the first CPU sample, about a second later, cover the time
        // since the start.
        process = Process.GetCurrentProcess();
        lastCpuMilliseconds = process.TotalProcessorTime.TotalMilliseconds;
        lastTick = lastCpuSample = Environment.TickCount64;
        // serviceIdentity must be set before SetAvailable, which copies it into Identity.
        serviceIdentity = identity;
        SetAvailable();
        api.Logger.Notification("{0}", LogPrefix + string.Create(CultureInfo.InvariantCulture, $"terrain tile service ready: {workers} worker(s){(sampleInline ? ", sampling on the main thread for Watersheds" : "")}, disk cache {(disk == null ? "off" : $"{config.DiskCacheMegabytes} MiB")}, network sampling {(config.NetworkSampling ? "on" : "off")}, identity {identity[..12]}."));
    }

    private void StopService()
    {
        // If the service never started there is nothing to stop, and the unavailable reason stays
        // as it was.
        if (service == null) return;
        service.Dispose();
        service = null;
        local!.Service = null;
        // Pending requests are failed with this reason before availability is dropped.
        requests?.FailAll("The server is stopping.");
        process?.Dispose();
        process = null;
        SetUnavailable("The server is stopping.");
    }

    /// <summary>Who may ask for tiles, and by how much: the server itself unlimited, a connected player whose settings permit it, and nobody else.</summary>
    private TerrainTileOwner OwnerInfo(string owner)
    {
        // The server's own owner is allowed before the NetworkSampling check, so local requests
        // work with network sampling off.
        if (owner == TerrainTileLocalSource.Owner) return TerrainTileOwner.Unlimited;
        if (!config.NetworkSampling) return TerrainTileOwner.Denied("This server does not serve terrain tiles to clients: NetworkSampling is off in renravo.json.");
        if (sapi!.World.PlayerByUid(owner) is not IServerPlayer player) return TerrainTileOwner.Denied("Not connected.");
        // An empty or blank RequiredPrivilege lets any connected player ask.
        if (!string.IsNullOrWhiteSpace(config.RequiredPrivilege) && !player.HasPrivilege(config.RequiredPrivilege))
            return TerrainTileOwner.Denied($"Terrain tiles on this server need the '{config.RequiredPrivilege}' privilege.");
        /* Where the player is now: a request carries no position of its own */
        var position = player.Entity?.Pos ?? sapi.World.DefaultSpawnPosition;
        // With neither an entity nor a spawn position, the owner is placed at 0, 0.
        return new TerrainTileOwner(true, "", true, position?.X ?? 0, position?.Z ?? 0);
    }

    /// <summary>The server's own tiles go to its local requests, a client's to the sender's queue.</summary>
    private void OnTileReady(string owner, TerrainTileKey key, byte[] data)
    {
        if (owner == TerrainTileLocalSource.Owner) local!.Ready(key, data);
        else sender!.Enqueue(owner, key, data);
    }

    private void OnTileRefused(string owner, TerrainTileKey key, string reason)
    {
        if (owner == TerrainTileLocalSource.Owner) local!.Refused(key, reason);
        else sender!.Refuse(owner, key, reason);
    }

    private void OnHello(IServerPlayer player, TerrainTileHello hello)
    {
        // Only protocol 1 is served; a client speaking another gets an unavailable status that
        // names both numbers.
        var status = hello.Protocol != 1
            ? Status(false, $"This server speaks tile protocol 1, the client {hello.Protocol}. Use the same terrain sampler version on both.")
            : StatusFor(player);
        // HashSet.Add returns true only the first time, so each player is logged once until a
        // disconnect removes them from greeted.
        if (greeted.Add(player.PlayerUID))
            Log(status.Available ? $"{player.PlayerName} asked for terrain tiles: serving them." : $"{player.PlayerName} asked for terrain tiles: not serving them: {status.Reason}");
        sender!.Touch(player.PlayerUID);
        serverChannel!.SendPacket(status, player);
    }

    private TerrainTileStatus StatusFor(IServerPlayer player)
    {
        // With no service, or while unavailable, the answer carries the system's reason before the
        // player's own permission is checked.
        if (service == null || !Available) return Status(false, UnavailableReason);
        var owner = OwnerInfo(player.PlayerUID);
        return Status(owner.Allowed, owner.DeniedReason);
    }

    /// <summary>What the server answers a client with: whether it serves it, why not, and the limits it asks within.</summary>
    private TerrainTileStatus Status(bool available, string reason) => new()
    {
        Available = available, Reason = reason,
        Identity = available ? Identity : "",
        MaxWantedTiles = config.MaxWantedTiles,
        MaxDistancePerStep = config.MaxDistancePerStep,
        MaxDistance = config.MaxDistance
    };

    /// <summary>Follows the service's failure every tick, and tells every greeted client that is still connected when availability changes.</summary>
    private void FollowService(TerrainTileService current)
    {
        // Only a change between failed and running goes further; a tick with no change returns
        // before any packet is sent.
        var failed = current.FailureReason;
        if (failed != null && Available) SetUnavailable(failed);
        else if (failed == null && !Available) SetAvailable();
        else return;

        // Iterates a copy of greeted and skips players who are gone or offline.
        foreach (var uid in greeted.ToArray())
            if (sapi!.World.PlayerByUid(uid) is IServerPlayer to && to.ConnectionState != EnumClientState.Offline)
                serverChannel!.SendPacket(StatusFor(to), to);
    }

    /// <summary>
    /// The sender gets the service as it is now, null when stopped, together with the current
    /// unavailable reason.
    /// </summary>
    private void OnWant(IServerPlayer player, TerrainTileWant want) => sender!.OnWant(player.PlayerUID, want, service, UnavailableReason);

    private void OnPlayerDisconnect(IServerPlayer player)
    {
        // A disconnect clears the player from greeted, from the service's owners and from the
        // sender, so a reconnect is greeted anew.
        greeted.Remove(player.PlayerUID);
        service?.DropOwner(player.PlayerUID);
        sender?.Remove(player.PlayerUID);
    }

    private void SendTo<T>(string uid, T message)
    {
        if (sapi?.World.PlayerByUid(uid) is not IServerPlayer to || to.ConnectionState == EnumClientState.Offline) return;
        serverChannel?.SendPacket(message, to);
    }

    /// <summary>Paces the service, reports to its own owner, lets the sender place what is ready, and logs a summary now and then while anything is in hand.</summary>
    private void OnServerTick(float dt)
    {
        var now = Environment.TickCount64;
        // Milliseconds since the previous tick, passed to the service with the CPU load.
        var interval = now - lastTick;
        lastTick = now;

        // The local source ticks outside the guard, before the service.
        local!.Tick();
        if (process != null && now - lastCpuSample >= 1000)
        {
            process.Refresh();
            var total = process.TotalProcessorTime.TotalMilliseconds;
            // CPU milliseconds used, over wall milliseconds times processors, clamped to 0 to 100:
            // 500 ms of CPU in 1000 ms on 4 processors gives 500 * 100 / 4000 = 12.5%.
            cpuPercent = Math.Clamp((total - lastCpuMilliseconds) * 100.0 / ((now - lastCpuSample) * (double)Environment.ProcessorCount), 0, 100);
            lastCpuMilliseconds = total;
            lastCpuSample = now;
        }
        // The service is read once, so the whole tick, sender included, works on the same instance
        // or on none.
        var current = service;
        serverTick!.Run(() =>
        {
            if (current != null)
            {
                current.UpdateLoad(cpuPercent, interval);
                current.Tick();
                FollowService(current);
            }
            // The byte budget is the config's kilobytes times 1024, so 64 gives 65536 bytes a
            // tick; with no service, the sender is told that nothing is wanted, running or
            // waiting.
            sender!.Tick(config.TransferKilobytesPerTick * 1024, now, uid => current?.WantedBy(uid) ?? 0, current?.Running ?? 0, current?.Waiting ?? 0);
        });
        // A summary is logged at most once a minute, and only while the service is running or
        // holding tiles or a client is known; lastStatsLog moves only when one is logged.
        if (current != null && config.LogTileStats && now - lastStatsLog >= 60_000)
        {
            if (current.Running > 0 || current.Waiting > 0 || sender!.Clients > 0)
            {
                lastStatsLog = now;
                Log("tile stats: " + Describe().Replace('\n', ' '));
            }
        }
    }

    /// <summary>Asks the server itself for the square at the caller's feet, answered against the service like any other consumer's.</summary>
    internal TextCommandResult ServerFetch(TextCommandCallingArgs args)
    {
        var api = sapi!;
        var caller = args.Caller.Player as IServerPlayer;
        var position = args.Caller.Player?.Entity?.Pos ?? api.World.DefaultSpawnPosition;
        // The widest radius is that of the square that fits within MaxWantedTiles, at most 16.
        var widest = Math.Min(16, TerrainTileConfig.SquareRadiusWithin(config.MaxWantedTiles));
        return Fetch((int)args[0], (int)args[1], widest, position, () =>
        {
            // Fetch calls this only after its Available check, and on the server SetAvailable is
            // reached only with a service set.
            var current = service!;
            var madeBefore = current.Generated;
            var bytesBefore = current.GeneratedBytes;
            var diskBefore = current.DiskHits;
            var memoryBefore = current.MemoryHits;
            var sampleBefore = current.GenerateMilliseconds;
            return () =>
            {
                var made = current.Generated - madeBefore;
                // Sampling time and bytes are averaged over the tiles made; with none made, both
                // print 0.
                return string.Create(CultureInfo.InvariantCulture, $"{made} made ({(made > 0 ? (current.GenerateMilliseconds - sampleBefore) / made : 0):0} ms each to sample), " +
                       $"{current.DiskHits - diskBefore} from disk, {current.MemoryHits - memoryBefore} from memory; {(made > 0 ? (current.GeneratedBytes - bytesBefore) / 1024.0 / made : 0):0.0} KiB a tile made");
            };
        }, message =>
        {
            // Each report goes to the server log and, when a player asked, to that player's chat
            // as a notification.
            Log(message);
            /* A chat command's own output returns before the square does; the server's log, which the notification also ends up in, is the answer when it is done */
            caller?.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
        }, "; the server log says when they are done");
    }

    public string Describe()
    {
        // Without a service, only the reason is given.
        if (service == null) return "The terrain tile service is not running: " + UnavailableReason;
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"Terrain tiles, identity {serviceIdentity[..12]}, network sampling {(config.NetworkSampling ? "on" : "off")}, game process at {cpuPercent:0}% CPU.\n");
        text.Append(service.Describe());
        text.Append(CultureInfo.InvariantCulture, $"\nSent: {sender!.TilesSent} tiles, {sender.BytesSent / 1048576.0:0.0} MiB, and {sender.TilesRefused} refusals in {sender.RefusalsSent} message(s), to {sender.Clients} client(s) seen.");
        return text.ToString();
    }
}
