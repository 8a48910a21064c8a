// Stands in for Vintage Story's API (Vintagestory.API.Server): the server side's API, its events, its
// network channels, its players and its world manager, as far as the mod and the start call them.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Server;

/// <summary>The phases a server runs through, in this order.</summary>
public enum EnumServerRunPhase
{
    WorldReady,
    RunGame,
    Shutdown,
}

/// <summary>How far a client's connection has got.</summary>
public enum EnumClientState
{
    Offline,
    Connecting,
    Connected,
    Playing,
}

/// <summary>The privilege names a command or a setting can ask for.</summary>
public static class Privilege
{
    public const string chat = "chat";
    public const string controlserver = "controlserver";
}

public delegate void PlayerDelegate(IServerPlayer byPlayer);

public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

/// <summary>A player as the server sees it.</summary>
public interface IServerPlayer : IPlayer
{
    EnumClientState ConnectionState { get; }

    bool HasPrivilege(string privilegeCode);

    void SendMessage(int groupId, string message, EnumChatType chatType, string? data = null);
}

/// <summary>Timers, which both sides have.</summary>
public interface IEventAPI
{
    /// <summary>Calls the handler every interval with the seconds since its last call; the id unregisters it.</summary>
    long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);

    void UnregisterGameTickListener(long listenerId);
}

/// <summary>The server's events.</summary>
public interface IServerEventAPI : IEventAPI
{
    /// <summary>Called when the world generator of the given world type starts.</summary>
    void InitWorldGenerator(Action handler, string forWorldType);

    void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);

    event PlayerDelegate PlayerDisconnect;
}

/// <summary>A named channel the server talks to clients on.</summary>
public interface IServerNetworkChannel
{
    /// <summary>Message types are numbered in the order they are registered, which both sides must share.</summary>
    IServerNetworkChannel RegisterMessageType<T>();

    IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);

    void SendPacket<T>(T message, params IServerPlayer[] players);
}

public interface IServerNetworkAPI
{
    IServerNetworkChannel RegisterChannel(string channelName);
}

/// <summary>The saved world's own settings.</summary>
public interface ISaveGame
{
    ITreeAttribute WorldConfiguration { get; }

    /// <summary>The game version the world was created in.</summary>
    string CreatedGameVersion { get; }
}

/// <summary>The world's size, seed and save.</summary>
public interface IWorldManagerAPI
{
    int Seed { get; }
    int MapSizeX { get; }
    int MapSizeY { get; }
    int MapSizeZ { get; }
    int RegionSize { get; }
    ISaveGame SaveGame { get; }
}

/// <summary>The running server process.</summary>
public interface IServerAPI
{
    bool IsDedicated { get; }
}

/// <summary>The server side's API.</summary>
public interface ICoreServerAPI : ICoreAPI
{
    IServerEventAPI Event { get; }
    IServerNetworkAPI Network { get; }
    IWorldManagerAPI WorldManager { get; }
    IServerAPI Server { get; }
}
