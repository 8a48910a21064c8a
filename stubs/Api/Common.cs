// Stands in for Vintage Story's API (Vintagestory.API.Common): the mod systems, the core API every side
// shares, players, assets and chat commands, as far as the mod and the start call them.
using Newtonsoft.Json;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common;

/// <summary>Which side of the game code runs on.</summary>
public enum EnumAppSide
{
    Server = 1,
    Client = 2,
    Universal = 3,
}

/// <summary>A part of a mod that the game creates once per side and starts in ascending <see cref="ExecuteOrder"/>.</summary>
public abstract class ModSystem
{
    /// <summary>Whether the system is kept on the given side.</summary>
    public virtual bool ShouldLoad(EnumAppSide side) => true;

    /// <summary>Systems start in ascending order of this.</summary>
    public virtual double ExecuteOrder() => 0.1;

    public virtual void StartServerSide(Server.ICoreServerAPI api) { }

    public virtual void StartClientSide(Client.ICoreClientAPI api) { }

    /// <summary>Called once when the game shuts the side down.</summary>
    public virtual void Dispose() { }
}

/// <summary>What a mod's modinfo.json says of it.</summary>
public sealed class ModInfo
{
    public string ModID { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
}

/// <summary>A loaded mod.</summary>
public sealed class Mod(ModInfo info)
{
    public ModInfo Info { get; } = info;
}

/// <summary>The mods and their systems on one side.</summary>
public interface IModLoader
{
    T? GetModSystem<T>(bool withInheritance = true) where T : ModSystem;

    Mod? GetMod(string modID);

    bool IsModEnabled(string modID);
}

/// <summary>Where the game's log goes; the format is filled with its arguments.</summary>
public interface ILogger
{
    void Notification(string format, params object?[] args);

    void Warning(string format, params object?[] args);

    void Error(string format, params object?[] args);
}

/// <summary>A domain and a path naming an asset or a block, written domain:path.</summary>
public sealed class AssetLocation : IEquatable<AssetLocation>
{
    public AssetLocation(string domain, string path)
    {
        Domain = domain.ToLowerInvariant();
        Path = path.ToLowerInvariant();
    }

    /// <summary>Reads "domain:path"; without a domain the game's own is meant.</summary>
    public AssetLocation(string location)
    {
        var colon = location.IndexOf(':');
        Domain = colon < 0 ? "game" : location[..colon].ToLowerInvariant();
        Path = (colon < 0 ? location : location[(colon + 1)..]).ToLowerInvariant();
    }

    public string Domain { get; }
    public string Path { get; }

    public bool Equals(AssetLocation? other) => other != null && other.Domain == Domain && other.Path == Path;
    public override bool Equals(object? obj) => Equals(obj as AssetLocation);
    public override int GetHashCode() => HashCode.Combine(Domain, Path);
    public override string ToString() => Domain + ":" + Path;

    /// <summary>So JSON can name a location as a plain string.</summary>
    public static implicit operator AssetLocation(string location) => new(location);
}

/// <summary>One loaded asset file.</summary>
public interface IAsset
{
    AssetLocation Location { get; }

    byte[] Data { get; }

    T ToObject<T>();
}

/// <summary>The game's assets, by location.</summary>
public interface IAssetManager
{
    IAsset? TryGet(AssetLocation location, bool loadAsset = true);
}

/// <summary>An asset read from a file, whose JSON is read with Newtonsoft.Json.</summary>
public sealed class Asset(AssetLocation location, byte[] data) : IAsset
{
    public AssetLocation Location { get; } = location;
    public byte[] Data { get; } = data;

    public T ToObject<T>() => JsonConvert.DeserializeObject<T>(System.Text.Encoding.UTF8.GetString(Data))
                              ?? throw new InvalidDataException($"{Location} holds no {typeof(T).Name}.");
}

/// <summary>A block type, by its numeric id and code.</summary>
public class Block
{
    public int BlockId { get; set; }
    public AssetLocation? Code { get; set; }
}

/// <summary>A player's entity, which stands somewhere.</summary>
public class EntityPlayer
{
    public EntityPos Pos { get; set; } = new();
}

/// <summary>A player on either side.</summary>
public interface IPlayer
{
    string PlayerUID { get; }
    string PlayerName { get; }
    EntityPlayer? Entity { get; }
}

/// <summary>What both sides see of the world.</summary>
public interface IWorldAccessor
{
    IList<Block> Blocks { get; }
    ITreeAttribute Config { get; }
    int SeaLevel { get; }
    string? SavegameIdentifier { get; }
    EntityPos? DefaultSpawnPosition { get; }
    IPlayer? PlayerByUid(string playerUid);
}

/// <summary>The API both sides share.</summary>
public interface ICoreAPI
{
    EnumAppSide Side { get; }
    ILogger Logger { get; }
    IModLoader ModLoader { get; }
    IAssetManager Assets { get; }
    IChatCommandApi ChatCommands { get; }
    IWorldAccessor World { get; }

    /// <summary>The config file under ModConfig, or null when there is none.</summary>
    T? LoadModConfig<T>(string filename);

    void StoreModConfig<T>(T config, string filename);

    /// <summary>A folder under the game's data folder, made when missing.</summary>
    string GetOrCreateDataPath(string foldername);
}

public enum EnumChatType
{
    Notification,
    CommandSuccess,
    CommandError,
    OwnMessage,
}

public enum EnumCommandStatus
{
    Success,
    Error,
}

/// <summary>A command's answer.</summary>
public sealed class TextCommandResult
{
    public EnumCommandStatus Status { get; init; }
    public string StatusMessage { get; init; } = "";

    public static TextCommandResult Success(string message = "") => new() { Status = EnumCommandStatus.Success, StatusMessage = message };

    public static TextCommandResult Error(string message) => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
}

/// <summary>Who typed a command.</summary>
public sealed class Caller
{
    public IPlayer? Player { get; init; }
}

/// <summary>A typed command: its caller and its arguments, parsed.</summary>
public sealed class TextCommandCallingArgs(Caller caller, object?[] values)
{
    public Caller Caller { get; } = caller;

    public int ArgCount => values.Length;

    public object? this[int index] => values[index];
}

public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

/// <summary>Reads one argument of a command.</summary>
public interface ICommandArgumentParser
{
    string ArgumentName { get; }

    /// <summary>The value, or false when the text is not one; a missing word is null.</summary>
    bool TryParse(string? word, out object? value, out string error);
}

/// <summary>The argument readers a command can be given.</summary>
public sealed class CommandArgumentParsers
{
    public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0) => new IntArgParser(argName, defaultValue);

    private sealed class IntArgParser(string name, int defaultValue) : ICommandArgumentParser
    {
        public string ArgumentName { get; } = name;

        public bool TryParse(string? word, out object? value, out string error)
        {
            error = "";
            value = defaultValue;
            if (word == null) return true;
            if (int.TryParse(word, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            {
                value = parsed;
                return true;
            }
            error = $"{ArgumentName} is a whole number, not '{word}'.";
            return false;
        }
    }
}

/// <summary>A command being built: its sub-commands, arguments and handler.</summary>
public interface IChatCommand
{
    IChatCommand WithDescription(string description);
    IChatCommand RequiresPrivilege(string privilege);
    IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
    IChatCommand HandleWith(OnCommandDelegate handler);
    IChatCommand BeginSubCommand(string name);
    IChatCommand EndSubCommand();
}

/// <summary>The chat commands of one side.</summary>
public interface IChatCommandApi
{
    CommandArgumentParsers Parsers { get; }

    IChatCommand Create(string commandName);
}
