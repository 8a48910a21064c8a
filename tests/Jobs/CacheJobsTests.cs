/*
 * Runs a game twice on one data folder. The first run fills the server's tile disk cache with a
 * step-4 and a step-8 tile. Between runs, the cached step-8 file is truncated and a 91-day-old
 * folder is planted under another world. The second run must prune that folder, keep the same
 * identity, read the intact tile from disk and make the damaged one again.
 */
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Jobs;

[Collection("game")]
public class CacheJobsTests
{
    [Fact]
    public void ServerCacheIsReadAgainWithDamagedFilesMissedAndUnusedFoldersPruned()
    {
        var data = Games.NewData();
        string identity;
        using (var game = Games.Start(data))
        {
            game.Line("terrain tile service ready:");
            // Kept so the second run can be checked for the same identity, and so the cache
            // folder, named after it, can be found.
            identity = TerrainTileSystem.ServerInstance!.Identity;
            game.ServerCommand("terrainsampler fetch 4 0");
            game.Line("Terrain tiles at step 4 round 1000, 1000: 1 of 1");
            game.ServerCommand("terrainsampler fetch 8 0");
            game.Line("Terrain tiles at step 8 round 500, 500: 1 of 1");
        }
        var worlds = Path.Combine(data, "server", "ModData", "renravo", "worlds");
        var folder = Path.Combine(worlds, "standin-12345", identity);
        // Cached files are named step_x_z, so this is the file written by the step-8 fetch round
        // 500, 500.
        var damaged = Path.Combine(folder, "8_500_500.ats");
        // Dropping the last byte damages the file; the second run then reports the tile as made,
        // so a damaged file counts as a miss rather than an error.
        File.WriteAllBytes(damaged, File.ReadAllBytes(damaged)[..^1]);
        var unused = Path.Combine(worlds, "another-world", new string('a', 64));
        Directory.CreateDirectory(unused);
        File.WriteAllBytes(Path.Combine(unused, "4_1_1.ats"), new byte[100]);
        // Both the file and its folder are dated 91 days back, past the 90 days that the prune
        // message names.
        File.SetLastWriteTimeUtc(Path.Combine(unused, "4_1_1.ats"), DateTime.UtcNow.AddDays(-91));
        Directory.SetLastWriteTimeUtc(unused, DateTime.UtcNow.AddDays(-91));

        using (var game = Games.Start(data))
        {
            game.Line("tile disk cache removed 1 folder unused for 90 days");
            Assert.Equal(identity, TerrainTileSystem.ServerInstance!.Identity);
            game.ServerCommand("terrainsampler fetch 4 0");
            // Zero made and one from disk shows the intact step-4 tile was read back instead of
            // being sampled.
            Assert.Contains("0 made (0 ms each to sample), 1 from disk", game.Line("Terrain tiles at step 4 round 1000, 1000: 1 of 1"));
            game.ServerCommand("terrainsampler fetch 8 0");
            Assert.Contains("1 made", game.Line("Terrain tiles at step 8 round 500, 500: 1 of 1"));
        }
        Assert.False(Directory.Exists(unused));
    }
}
