// Stands in for Vintage Story's API (Vintagestory.API.Client): the client side's API, its events, its
// network channels and its world, as far as the mod and the start call them.
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.API.Client;

public delegate void NetworkServerMessageHandler<T>(T packet);

/// <summary>A named channel the client talks to the server on.</summary>
public interface IClientNetworkChannel
{
    /// <summary>Whether the server is there to talk to.</summary>
    bool Connected { get; }

    IClientNetworkChannel RegisterMessageType<T>();

    IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);

    void SendPacket<T>(T message);
}

public interface IClientNetworkAPI
{
    IClientNetworkChannel RegisterChannel(string channelName);
}

/// <summary>The world as the client sees it, with its own player.</summary>
public interface IClientWorldAccessor : IWorldAccessor
{
    IPlayer Player { get; }
}

/// <summary>The client side's API.</summary>
public interface ICoreClientAPI : ICoreAPI
{
    new IClientWorldAccessor World { get; }
    IEventAPI Event { get; }
    IClientNetworkAPI Network { get; }

    /// <summary>Whether the server runs in this same game, for one player.</summary>
    bool IsSinglePlayer { get; }

    void ShowChatMessage(string message);
}
