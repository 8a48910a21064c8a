// Stands in for Vintage Story's chat commands of one side: commands built with sub-commands, arguments and
// privileges, and typed lines matched, parsed and answered.
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace StandIn;

/// <summary>The commands of one side, by name; only the server checks privileges.</summary>
internal sealed class SideCommands(StandInGame game, string side, string mark, bool checkPrivileges) : IChatCommandApi
{
    private readonly Dictionary<string, Command> commands = new(StringComparer.OrdinalIgnoreCase);

    public CommandArgumentParsers Parsers { get; } = new();

    public IChatCommand Create(string commandName) => commands[commandName] = new Command(mark + commandName, null);

    /// <summary>Runs a typed line, without its leading mark, for the caller, and prints its answer; call it on this side's thread.</summary>
    public TextCommandResult Run(string line, IPlayer caller)
    {
        TextCommandResult result;
        try { result = Execute(line, caller); }
        catch (Exception exception)
        {
            game.Print($"[{side} Error] {mark}{line} threw: {exception}");
            result = TextCommandResult.Error("The command failed: " + exception.Message);
        }
        // This stub prints the command's answer as a plain output line, while the game shows a
        // command's result to its caller in chat.
        game.Print($"[{side}] {mark}{line}: {(result.Status == EnumCommandStatus.Error ? "Error: " : "")}{result.StatusMessage}");
        return result;
    }

    private TextCommandResult Execute(string line, IPlayer caller)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !commands.TryGetValue(words[0], out var command)) return TextCommandResult.Error($"No such command: {mark}{line}");
        var used = 1;
        while (used < words.Length && command.SubCommands.TryGetValue(words[used], out var sub))
        {
            command = sub;
            used++;
        }
        var privilege = command.Privilege;
        if (checkPrivileges && privilege != null && !(caller is IServerPlayer player && player.HasPrivilege(privilege)))
            return TextCommandResult.Error($"{command.Path} needs the '{privilege}' privilege.");
        if (command.Handler == null)
            return TextCommandResult.Error($"{command.Path} needs a sub-command: {string.Join("; ", command.SubCommands.Values.Select(sub => $"{sub.Name} ({sub.Description})"))}.");

        var values = new object?[command.Parsers.Length];
        for (var i = 0; i < values.Length; i++)
        {
            // Each parser here gets exactly one space-separated word, or null past the end, so no
            // argument spans several words or quotes, unlike the game, where some parsers take the
            // rest of the line.
            var word = used + i < words.Length ? words[used + i] : null;
            if (!command.Parsers[i].TryParse(word, out values[i], out var error)) return TextCommandResult.Error(error);
        }
        return command.Handler(new TextCommandCallingArgs(new Caller { Player = caller }, values));
    }

    /// <summary>A command or a sub-command; a sub-command without a privilege of its own asks its parent's.</summary>
    private sealed class Command(string path, Command? parent) : IChatCommand
    {
        private string? privilege;

        public string Path { get; } = path;
        public string Name => Path[(Path.LastIndexOf(' ') + 1)..];
        public string Description { get; private set; } = "";
        public string? Privilege => privilege ?? parent?.Privilege;
        public ICommandArgumentParser[] Parsers { get; private set; } = [];
        public OnCommandDelegate? Handler { get; private set; }
        public Dictionary<string, Command> SubCommands { get; } = new(StringComparer.OrdinalIgnoreCase);

        public IChatCommand WithDescription(string description)
        {
            Description = description;
            return this;
        }

        public IChatCommand RequiresPrivilege(string privilege)
        {
            this.privilege = privilege;
            return this;
        }

        public IChatCommand WithArgs(params ICommandArgumentParser[] parsers)
        {
            Parsers = parsers;
            return this;
        }

        public IChatCommand HandleWith(OnCommandDelegate handler)
        {
            Handler = handler;
            return this;
        }

        public IChatCommand BeginSubCommand(string name) => SubCommands[name] = new Command(Path + " " + name, this);

        public IChatCommand EndSubCommand() => parent ?? throw new InvalidOperationException($"{Path} is no sub-command.");
    }
}
