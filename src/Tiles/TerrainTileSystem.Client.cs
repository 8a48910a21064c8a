/*
 * Sets up the client side of the terrain tile system. A TerrainTileClientCore does the work, given
 * delegates that send want, hello and received packets over the "renravo" channel, open a disk
 * cache for a server identity, and log. Server packets reach the core through the channel's
 * handlers, and a guarded 50 ms tick drives it. After each tick, status and availability change,
 * the core's Available, UnavailableReason and Identity are copied into this system's properties,
 * so consumers read them here. Two chat commands report the core's counters and fetch a square of
 * tiles.
 */
namespace RenraVo.Tiles;

using System.Text;
using System;
using System.Globalization;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

public sealed partial class TerrainTileSystem
{
    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        ClientInstance = this;
        // The client clamps its copy of renravo.json but never writes it back; only the server
        // stores the clamped values.
        config = LoadConfig(api, store: false);

        // The core is built before the channel exists, so each send goes through clientChannel?.
        // and is dropped while the channel is still null.
        client = new TerrainTileClientCore(
            want => clientChannel?.SendPacket(want),
            OpenClientDisk,
            Log,
            () => clientChannel?.SendPacket(new TerrainTileHello()),
            received => clientChannel?.SendPacket(received),
            null);

        /* Subscribed before anything can arrive */
        client.AvailabilityChanged += OnClientAvailabilityChanged;
        client.StatusReceived += OnClientStatus;

        // From here on, RequestTile and CancelTile on this instance go to the core's request list.
        requests = client.Requests;
        UnavailableReason = client.UnavailableReason;

        clientTick = new TerrainTileTickGuard("the terrain tile client's tick", message => api.Logger.Error("{0}", LogPrefix + message), Log);

        // The channel name and the seven message types, registered in the same order, match the
        // server's registration, so both sides agree on the channel's messages.
        clientChannel = api.Network.RegisterChannel("renravo")
            .RegisterMessageType<TerrainTileHello>().RegisterMessageType<TerrainTileStatus>()
            .RegisterMessageType<TerrainTileWant>().RegisterMessageType<TerrainTileProgress>()
            .RegisterMessageType<TerrainTileData>().RegisterMessageType<TerrainTileRefused>()
            .RegisterMessageType<TerrainTileReceived>()
            .SetMessageHandler<TerrainTileStatus>(client.OnStatus)
            .SetMessageHandler<TerrainTileProgress>(client.OnProgress)
            .SetMessageHandler<TerrainTileData>(client.OnData)
            .SetMessageHandler<TerrainTileRefused>(client.OnRefused);

        clientTickListener = api.Event.RegisterGameTickListener(OnClientTick, 50);
        RegisterClientCommands(api);
    }

    /// <summary>Sends newly wanted tiles, closes the square the player has left and times out waiting, then mirrors the core's state for the accessors and events below.</summary>
    private void OnClientTick(float dt) => clientTick!.Run(ClientTick);

    private void ClientTick()
    {
        // The core gets the channel's connection state and Environment.TickCount64, a millisecond
        // clock that does not jump with the wall clock.
        client!.Tick(clientChannel!.Connected, Environment.TickCount64);
        MirrorClient();
    }

    /// <summary>
    /// Copies the core's state into the public properties; every tick and both core events call it,
    /// so consumers read that state without touching the core.
    /// </summary>
    private void MirrorClient()
    {
        var core = client!;
        Available = core.Available;
        UnavailableReason = core.UnavailableReason;
        Identity = core.Identity;
    }

    private void OnClientAvailabilityChanged()
    {
        // Mirroring first lets availability handlers read the new Available and Identity.
        MirrorClient();
        RaiseAvailabilityChanged();
    }

    private void OnClientStatus()
    {
        var core = client!;
        MirrorClient();
        // Identity[..12] needs at least twelve characters whenever the core reports Available, or
        // the slice throws.
        capi?.Logger.Notification("{0}", LogPrefix + (core.Available
            ? $"the server serves terrain tiles, identity {core.Identity[..12]}."
            : "the server does not serve terrain tiles: " + core.UnavailableReason));
    }

    private TerrainTileDiskCache? OpenClientDisk(string identity)
    {
        var api = capi!;
        // A single player client uses the server's cache on the same machine, and a size of zero
        // or less turns the client cache off; either way the core gets null.
        if (api.IsSinglePlayer || config.ClientDiskCacheMegabytes <= 0) return null;
        try
        {
            var folder = api.GetOrCreateDataPath(Path.Combine("ModData", "renravo", "remote"));
            return new TerrainTileDiskCache(folder, identity, config.ClientDiskCacheMegabytes, Log, null, UnusedCacheDays);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Disk and permission errors only cost the client its cache; any other exception
            // propagates to the caller.
            Log($"no client tile cache: {exception.Message}");
            return null;
        }
    }

    private void RegisterClientCommands(ICoreClientAPI api) => api.ChatCommands.Create("terrainsampler")
        .WithDescription("Terrain Sampler, this client's side")
        .BeginSubCommand("tiles").WithDescription("Show whether the server serves terrain tiles, and what this client has had from it")
        .HandleWith(_ => TextCommandResult.Success(DescribeClient()))
        .EndSubCommand()
        .BeginSubCommand("fetch")
        .WithDescription("Ask for the square of tiles round you, and report how long they took")
        .WithArgs(api.ChatCommands.Parsers.OptionalInt("step", 4), api.ChatCommands.Parsers.OptionalInt("radius", 1))
        .HandleWith(CmdFetch)
        .EndSubCommand();

    private TextCommandResult CmdFetch(TextCommandCallingArgs args)
    {
        var api = capi!;
        var core = client!;
        // The first argument is the step, default 4, the second the radius, default 1, clamped to
        // 8. The sources delegate takes the core's counters when the request is made and returns a
        // closure that reports the differences once the square is done.
        return Fetch((int)args[0], (int)args[1], 8, api.World.Player.Entity.Pos, () =>
        {
            var diskBefore = core.FromDisk;
            var memoryBefore = core.FromMemory;
            var receivedBefore = core.Received;
            var bytesBefore = core.ReceivedBytes;
            return () =>
                $"{core.Received - receivedBefore} from the server, {(core.ReceivedBytes - bytesBefore) / 1024.0:0} KiB; " +
                $"{core.FromDisk - diskBefore} from disk; {core.FromMemory - memoryBefore} from memory";
        }, api.ShowChatMessage,
            /* 8: the widest the server's per_request_per_player allows, which must cover this command's radius bound above */
            "");
    }

    private string DescribeClient()
    {
        var core = client!;
        if (!core.Available) return "Terrain tiles unavailable: " + UnavailableReason;
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"The server serves terrain tiles, identity {core.Identity[..12]}; up to {core.Status?.MaxWantedTiles} at once, within {core.Status?.MaxDistancePerStep} blocks per step and {core.Status?.MaxDistance} in all.\n");
        text.Append(CultureInfo.InvariantCulture, $"Received {core.Received} tiles, {core.ReceivedBytes / 1048576.0:0.0} MiB; from disk {core.FromDisk}, from memory {core.FromMemory}, refused {core.Refused}; {core.InFlight} in flight for {core.Requests.Pending} request(s), {core.OnServer} asked of the server and {core.Held} waiting for room.");
        // With no disk cache, single player says why; a multiplayer client without one prints no
        // disk line.
        if (core.Disk != null) text.Append(CultureInfo.InvariantCulture, $"\nDisk: {core.Disk.Count} tiles, {core.Disk.Bytes / 1048576.0:0.0} MiB.");
        else if (capi!.IsSinglePlayer) text.Append("\nDisk: the server's cache, on this machine.");
        if (core.LastProgress is { } progress)
            text.Append(CultureInfo.InvariantCulture, $"\nServer, last report: {progress.Wanted} wanted, {progress.Sending} on their way, {progress.Making} being made, {progress.Waiting} waiting.");
        return text.ToString();
    }
}
