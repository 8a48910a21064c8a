// Stands in for Vintage Story's client side: its API, its world with its own player, its chat and its ticks.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace StandIn;

/// <summary>The client side's API.</summary>
internal sealed class ClientApi : SideApi, ICoreClientAPI
{
    private readonly StandInGame game;

    public ClientApi(StandInGame game, GameOptions options, ITreeAttribute config, StandInPlayer player)
        : base(game, EnumAppSide.Client, options, new ClientWorld(options, config, player))
    {
        this.game = game;
        IsSinglePlayer = options.SinglePlayer;
        Net = new ClientNetwork(game);
    }

    public ClientNetwork Net { get; }

    public new IClientWorldAccessor World => (ClientWorld)base.World;
    public IEventAPI Event => Thread;
    public IClientNetworkAPI Network => Net;
    public bool IsSinglePlayer { get; }

    public void ShowChatMessage(string message) => game.Print($"[Client Chat] {message}");

    public override void StartSystems()
    {
        foreach (var system in Mods.Systems) system.StartClientSide(this);
    }
}

/// <summary>The world as the client sees it, with its own player.</summary>
internal sealed class ClientWorld(GameOptions options, ITreeAttribute config, IPlayer player) : SideWorld(options, config, player), IClientWorldAccessor
{
    public IPlayer Player { get; } = player;
}
