// The start: the stand-in game with the mod in one world and one player, whose typed lines come from standard input.
using System.Globalization;
using StandIn;

var options = new GameOptions();
options.Assemblies.Add(typeof(RenraVo.Tiles.TerrainTileSystem).Assembly);
var linger = 5.0;
for (var i = 0; i < args.Length; i++)
{
    string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
    int[] Numbers() => Value().Split(',').Select(n => int.Parse(n, CultureInfo.InvariantCulture)).ToArray();
    switch (args[i])
    {
        case "--data": options.DataPath = Value(); break;
        case "--seed": options.Seed = int.Parse(Value(), CultureInfo.InvariantCulture); break;
        case "--world-type": options.WorldType = Value(); break;
        case "--single-player": options.SinglePlayer = true; break;
        case "--privileges": options.Privileges = Value().Split(',', StringSplitOptions.RemoveEmptyEntries); break;
        case "--map-size":
            var size = Numbers();
            (options.MapSizeX, options.MapSizeY, options.MapSizeZ) = (size[0], size[1], size[2]);
            break;
        case "--config":
            var pair = Value().Split('=', 2);
            options.WorldConfig[pair[0]] = pair.Length > 1 ? pair[1] : "";
            break;
        case "--linger": linger = double.Parse(Value(), CultureInfo.InvariantCulture); break;
        default: throw new ArgumentException($"Unknown option {args[i]}.");
    }
}

using var game = StandInGame.Start(options);
// As a player's loading screen does, the client has its first exchange with the server before anything is typed.
Thread.Sleep(TimeSpan.FromSeconds(1));
while (Console.ReadLine() is { } typed)
{
    var line = typed.Trim();
    if (line.StartsWith('/')) game.ServerCommand(line[1..]);
    else if (line.StartsWith('.')) game.ClientCommand(line[1..]);
    else if (line.StartsWith("wait ", StringComparison.Ordinal) && double.TryParse(line[5..], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
    else if (line.Length > 0) Console.WriteLine($"Unknown line: {line}");
}
// Answers still on their way arrive while both sides tick on.
Thread.Sleep(TimeSpan.FromSeconds(linger));
return 0;
