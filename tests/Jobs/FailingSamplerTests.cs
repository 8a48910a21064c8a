/*
 * Swaps the game's forest generator for one that always throws, then shows the server's tile
 * service switching itself off. After eight failed tiles in a row it stops and refuses every
 * request it still holds. It raises the client's availability change once and names the cause in
 * the tiles command.
 */
using RenraVo.Tiles;
using Vintagestory.ServerMods;
using Xunit;

namespace RenraVo.Tests.Jobs;

[Collection("game")]
public class FailingSamplerTests
{
    /// <summary>Another mod's forest generator, which fails.</summary>
    private sealed class FailingForest() : MapLayerBase(1)
    {
        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ) => throw new InvalidOperationException("no forest here");
    }

    [Fact]
    public void AFailingGeneratorTurnsTheServiceOffAndTilesSaysWhy()
    {
        using var game = Games.Start(Games.NewData());
        game.Line("the server serves terrain tiles, identity");
        var server = TerrainTileSystem.ServerInstance!;
        var identity = server.Identity;
        var changed = 0;
        TerrainTileSystem.ClientInstance!.AvailabilityChanged += () => changed++;
        var refusals = 0;
        game.OnServer(() =>
        {
            game.Server.ModLoader.GetModSystem<GenMaps>()!.forestGen = new FailingForest();
            // Settle makes the sampler follow the replaced generator, so the tiles asked for next
            // are sampled with the failing one.
            TerrainSamplerMod.Instance!.Settle();
            // Ten fresh step-1 tiles: every one must end in a refusal, including those still
            // waiting when the service turns off.
            for (var x = 0; x < 10; x++) server.RequestTile(1, 4000 + x, 4000, 0, _ => { }, _ => refusals++);
        });
        game.Line("the server does not serve terrain tiles: The terrain sampler failed on 8 tiles in a row");
        Assert.True(SpinWait.SpinUntil(() => refusals == 10 && changed == 1, Games.Patience));
        Assert.False(server.Available);
        var tiles = game.ServerCommand("terrainsampler tiles");
        // The tiles command shows only the first 12 digits of the identity.
        Assert.StartsWith("Terrain tiles, identity " + identity[..12], tiles);
        Assert.Contains("Off: The terrain sampler failed on 8 tiles in a row", tiles);
    }
}
