using RenraVo.Tiles;
using StandIn;
using Vintagestory.API.Common;
using Xunit;

namespace RenraVo.Tests.Jobs;

/// <summary>The running stand-in game with the mod, as the start makes it; one at a time, since the mod keeps its instances in statics.</summary>
[CollectionDefinition("game", DisableParallelization = true)]
public sealed class GameCollection;

internal static class Games
{
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    public static string NewData() => Directory.CreateTempSubdirectory("renravo-test-").FullName;

    public static StandInGame Start(string data, Action<GameOptions>? configure = null)
    {
        var options = new GameOptions
        {
            DataPath = data,
            Assemblies = [typeof(TerrainTileSystem).Assembly, typeof(ModSystem).Assembly],
            Output = _ => { },
        };
        configure?.Invoke(options);
        return StandInGame.Start(options);
    }

    /// <summary>Waits for a printed line holding the text, and returns it.</summary>
    public static string Line(this StandInGame game, string text)
    {
        Assert.True(game.WaitForLine(line => line.Contains(text, StringComparison.Ordinal), Patience),
            $"No line with '{text}' in:\n{string.Join('\n', game.Lines)}");
        return game.Lines.Last(line => line.Contains(text, StringComparison.Ordinal));
    }

    /// <summary>The renravo.json the server is to read at its start.</summary>
    public static void ServerConfig(string data, string json)
    {
        Directory.CreateDirectory(Path.Combine(data, "server", "ModConfig"));
        File.WriteAllText(Path.Combine(data, "server", "ModConfig", TerrainTileConfig.FileName), json);
    }
}
