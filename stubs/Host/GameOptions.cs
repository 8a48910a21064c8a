// Stands in for Vintage Story's server and client settings: the world, the player and the mods a stand-in
// game is started with.
using System.Globalization;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace StandIn;

/// <summary>What a <see cref="StandInGame"/> is started with; the defaults are a standard world of the game's usual size.</summary>
public sealed class GameOptions
{
    /// <summary>The folder the server keeps its data in (under server/) and the client its own (under client/).</summary>
    public string DataPath { get; set; } = "standin-data";

    public int Seed { get; set; } = 12345;

    /// <summary>Which world generators run: those registered for this type.</summary>
    public string WorldType { get; set; } = "standard";

    /// <summary>A server inside the client's game rather than a dedicated one.</summary>
    public bool SinglePlayer { get; set; }

    public int MapSizeX { get; set; } = 1_024_000;
    public int MapSizeY { get; set; } = 256;
    public int MapSizeZ { get; set; } = 1_024_000;
    public int RegionSize { get; set; } = 512;
    public int SeaLevel { get; set; } = 110;

    private string? savegameIdentifier;

    /// <summary>The save's identity; unless set, it follows the seed, so a second run on the same data is the same world.</summary>
    public string SavegameIdentifier
    {
        get => savegameIdentifier ?? "standin-" + Seed.ToString(CultureInfo.InvariantCulture);
        set => savegameIdentifier = value;
    }

    /// <summary>The world configuration, as the world's creation screen writes it: text under a key.</summary>
    public IDictionary<string, string> WorldConfig { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

    public string PlayerName { get; set; } = "Player";
    public string PlayerUid { get; set; } = "standin-player";

    /// <summary>What the joining player may do, which commands and settings ask for.</summary>
    public IList<string> Privileges { get; set; } = [Privilege.chat, Privilege.controlserver];

    /// <summary>The assemblies whose mod systems run; the stand-in's own holds the game's world generation.</summary>
    public IList<Assembly> Assemblies { get; set; } = [typeof(ModSystem).Assembly];

    /// <summary>Where every printed line goes, besides <see cref="StandInGame.Lines"/>.</summary>
    public Action<string> Output { get; set; } = Console.WriteLine;
}
