// Stands in for Vintage Story's server side: its API, its events and run phases, its world manager and save,
// and the player as the server sees it.
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace StandIn;

/// <summary>The server side's API.</summary>
internal sealed class ServerApi : SideApi, ICoreServerAPI, IWorldManagerAPI, ISaveGame, IServerAPI
{
    private readonly GameOptions options;

    public ServerApi(StandInGame game, GameOptions options, ITreeAttribute config, ServerPlayer player)
        : base(game, EnumAppSide.Server, options, new SideWorld(options, config, player))
    {
        this.options = options;
        WorldConfiguration = config;
        Events = new ServerEvents(Thread);
        Net = new ServerNetwork(game);
    }

    public ServerEvents Events { get; }
    public ServerNetwork Net { get; }

    public IServerEventAPI Event => Events;
    public IServerNetworkAPI Network => Net;
    public IWorldManagerAPI WorldManager => this;
    public IServerAPI Server => this;

    public int Seed => options.Seed;
    public int MapSizeX => options.MapSizeX;
    public int MapSizeY => options.MapSizeY;
    public int MapSizeZ => options.MapSizeZ;
    public int RegionSize => options.RegionSize;
    public ISaveGame SaveGame => this;

    public ITreeAttribute WorldConfiguration { get; }
    public string CreatedGameVersion => GameVersion.OverallVersion;

    public bool IsDedicated => !options.SinglePlayer;

    public override void StartSystems()
    {
        foreach (var system in Mods.Systems) system.StartServerSide(this);
    }
}

/// <summary>The server's events: world generator starts per world type, run phases, disconnects, and its thread's ticks.</summary>
internal sealed class ServerEvents(GameThread thread) : IServerEventAPI
{
    private readonly List<(string WorldType, Action Handler)> worldGenerators = [];
    private readonly Dictionary<EnumServerRunPhase, List<Action>> phases = [];

    public event PlayerDelegate? PlayerDisconnect;

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        => thread.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);

    public void UnregisterGameTickListener(long listenerId) => thread.UnregisterGameTickListener(listenerId);

    public void InitWorldGenerator(Action handler, string forWorldType) => worldGenerators.Add((forWorldType, handler));

    public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler)
    {
        if (!phases.TryGetValue(runPhase, out var handlers)) phases[runPhase] = handlers = [];
        handlers.Add(handler);
    }

    /// <summary>The world generators of this world type start, in the order they were registered.</summary>
    public void StartWorldGenerators(string worldType)
    {
        foreach (var (type, handler) in worldGenerators.ToList())
            if (type == worldType) handler();
    }

    public void EnterPhase(EnumServerRunPhase phase)
    {
        foreach (var handler in phases.GetValueOrDefault(phase)?.ToList() ?? []) handler();
    }

    public void Disconnected(IServerPlayer player) => PlayerDisconnect?.Invoke(player);
}

/// <summary>The player as the client sees it: who it is and where it stands.</summary>
internal class StandInPlayer(string uid, string name, EntityPlayer entity) : IPlayer
{
    public string PlayerUID { get; } = uid;
    public string PlayerName { get; } = name;
    public EntityPlayer? Entity { get; } = entity;
}

/// <summary>The player as the server sees it, with its privileges and connection; it shares its entity with the client's view.</summary>
internal sealed class ServerPlayer(StandInGame game, GameOptions options, EntityPlayer entity)
    : StandInPlayer(options.PlayerUid, options.PlayerName, entity), IServerPlayer
{
    private readonly HashSet<string> privileges = new(options.Privileges, StringComparer.Ordinal);
    private volatile EnumClientState state = EnumClientState.Offline;

    public EnumClientState ConnectionState
    {
        get => state;
        set => state = value;
    }

    public bool HasPrivilege(string privilegeCode) => privileges.Contains(privilegeCode);

    public void SendMessage(int groupId, string message, EnumChatType chatType, string? data = null)
        => game.Print($"[Server Chat to {PlayerName}] {message}");
}
