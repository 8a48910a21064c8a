// Stands in for Vintage Story's core API on either side: its logger, its mod loader, its assets, its world,
// its mod configs and data folders.
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace StandIn;

/// <summary>What the server's and the client's APIs share; each side has its own data folder, systems, commands and thread.</summary>
internal abstract class SideApi : ICoreAPI
{
    protected SideApi(StandInGame game, EnumAppSide side, GameOptions options, SideWorld world)
    {
        Side = side;
        Name = side == EnumAppSide.Server ? "Server" : "Client";
        DataPath = Path.Combine(Path.GetFullPath(options.DataPath), Name.ToLowerInvariant());
        Logger = new SideLogger(game, Name);
        Thread = new GameThread(Name, Logger);
        Mods = new SideMods(side, options.Assemblies);
        World = world;
        Commands = new SideCommands(game, Name, side == EnumAppSide.Server ? "/" : ".", side == EnumAppSide.Server);
    }

    /// <summary>Server or Client, as printed lines name the side.</summary>
    public string Name { get; }
    public string DataPath { get; }
    public GameThread Thread { get; }
    public SideMods Mods { get; }
    public SideCommands Commands { get; }

    public EnumAppSide Side { get; }
    public ILogger Logger { get; }
    public IModLoader ModLoader => Mods;
    public IAssetManager Assets { get; } = new AssetManager();
    public IChatCommandApi ChatCommands => Commands;
    public IWorldAccessor World { get; }

    /// <summary>Starts this side's kept systems in order.</summary>
    public abstract void StartSystems();

    public T? LoadModConfig<T>(string filename)
    {
        var path = Path.Combine(DataPath, "ModConfig", filename);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
    }

    public void StoreModConfig<T>(T config, string filename)
    {
        var path = Path.Combine(DataPath, "ModConfig", filename);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
    }

    public string GetOrCreateDataPath(string foldername) => Directory.CreateDirectory(Path.Combine(DataPath, foldername)).FullName;
}

/// <summary>Prints each entry as the game's log shows it, with the side and the level.</summary>
internal sealed class SideLogger(StandInGame game, string side) : ILogger
{
    public void Notification(string format, params object?[] args) => Log("Notification", format, args);

    public void Warning(string format, params object?[] args) => Log("Warning", format, args);

    public void Error(string format, params object?[] args) => Log("Error", format, args);

    private void Log(string level, string format, object?[] args)
        => game.Print($"[{side} {level}] {(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args))}");
}

/// <summary>The systems of one side, made from the loaded assemblies, and the mods those assemblies are.</summary>
internal sealed class SideMods : IModLoader
{
    private readonly Dictionary<string, Mod> mods = new(StringComparer.OrdinalIgnoreCase);

    public SideMods(EnumAppSide side, IEnumerable<Assembly> assemblies)
    {
        var loaded = assemblies.Distinct().ToList();
        // Created once per side; OrderBy is stable, so systems of one order keep the assemblies' order.
        Systems = loaded.SelectMany(assembly => assembly.GetTypes())
            .Where(type => typeof(ModSystem).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
            .Select(type => (ModSystem)Activator.CreateInstance(type)!)
            .OrderBy(system => system.ExecuteOrder())
            .Where(system => system.ShouldLoad(side))
            .ToList();
        // The game's own assembly is the game, not a mod, even where a mod's modinfo.json lies beside it.
        foreach (var assembly in loaded.Where(assembly => assembly != typeof(ModSystem).Assembly))
        {
            var file = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? "", "modinfo.json");
            if (!File.Exists(file)) continue;
            var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(file)) ?? throw new InvalidDataException($"{file} holds no mod info.");
            mods.TryAdd(info.ModID, new Mod(info));
        }
    }

    /// <summary>The systems kept on this side, in the order they start.</summary>
    public IReadOnlyList<ModSystem> Systems { get; }

    public T? GetModSystem<T>(bool withInheritance = true) where T : ModSystem
        => (T?)Systems.FirstOrDefault(system => withInheritance ? system is T : system.GetType() == typeof(T));

    public Mod? GetMod(string modID) => mods.GetValueOrDefault(modID);

    public bool IsModEnabled(string modID) => mods.ContainsKey(modID);
}

/// <summary>Assets are files under assets/ beside the running program, which the stand-in's project copies there.</summary>
internal sealed class AssetManager : IAssetManager
{
    public IAsset? TryGet(AssetLocation location, bool loadAsset = true)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", location.Domain, location.Path);
        return File.Exists(path) ? new Asset(location, File.ReadAllBytes(path)) : null;
    }
}

/// <summary>The world as one side sees it; the player is that side's view of the one player.</summary>
internal class SideWorld : IWorldAccessor
{
    public SideWorld(GameOptions options, ITreeAttribute config, IPlayer player)
    {
        this.player = player;
        Config = config;
        SeaLevel = options.SeaLevel;
        SavegameIdentifier = options.SavegameIdentifier;
        spawn = SpawnOf(options);
        // The block list's index is the block id; without the list there is only air.
        var codes = new AssetManager().TryGet(new AssetLocation("game", "blocktypes.json"))?.ToObject<string[]>() ?? ["game:air"];
        Blocks = codes.Select((code, id) => new Block { BlockId = id, Code = new AssetLocation(code) }).ToList();
    }

    private readonly IPlayer player;
    private readonly EntityPos spawn;

    public IList<Block> Blocks { get; }
    public ITreeAttribute Config { get; }
    public int SeaLevel { get; }
    public string? SavegameIdentifier { get; }

    /// <summary>A copy of the spawn, so nobody moves the spawn by moving what they were given.</summary>
    public EntityPos? DefaultSpawnPosition => new(spawn.X, spawn.Y, spawn.Z);

    /// <summary>The map's centre at sea level, where the player starts.</summary>
    public static EntityPos SpawnOf(GameOptions options) => new(options.MapSizeX / 2, options.SeaLevel, options.MapSizeZ / 2);

    public IPlayer? PlayerByUid(string playerUid) => playerUid == player.PlayerUID ? player : null;
}
