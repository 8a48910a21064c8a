/*
 * Checks the client side of the tile service against a running server. The client learns the
 * server's identity when it connects and asks for tiles on its own thread. It hears refusals for
 * tiles off the map or too far away, and the reason the server gives for not serving at all. It
 * keeps received tiles on disk for a later run. When it disconnects, its pending requests are
 * refused and one availability change is raised.
 */
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Jobs;

[Collection("game")]
public class ClientJobsTests
{
    /// <summary>Asks on the client's thread, and waits for the answer there.</summary>
    private static (TerrainTile? Tile, string? Refusal) Ask(StandIn.StandInGame game, TerrainTileSystem tiles, int step, int x, int z)
    {
        TerrainTile? tile = null;
        string? refusal = null;
        // Both callbacks set the same event, so whichever answer comes first ends the wait; if
        // neither comes within Games.Patience the assertion fails.
        var done = new ManualResetEventSlim();
        game.OnClient(() => tiles.RequestTile(step, x, z, 0, got => { tile = got; done.Set(); }, why => { refusal = why; done.Set(); }));
        Assert.True(done.Wait(Games.Patience));
        return (tile, refusal);
    }

    private static TerrainTileSystem Connected(StandIn.StandInGame game)
    {
        // Blocks until the client logs that the server serves tiles, so requests made afterwards
        // go to a connected service.
        game.Line("the server serves terrain tiles, identity");
        return TerrainTileSystem.ClientInstance!;
    }

    [Fact]
    public void ClientGetsTilesOverTheChannelAndHearsRefusals()
    {
        using var game = Games.Start(Games.NewData());
        var tiles = Connected(game);
        Assert.Equal(TerrainTileSystem.ServerInstance!.Identity, tiles.Identity);
        var (tile, _) = Ask(game, tiles, 4, 1000, 1001);
        Assert.Equal(new TerrainTileKey(4, 1000, 1001), tile!.Key);
        // A sampled tile must hold some height between 1 and 255, which an all-zero height array
        // would not.
        Assert.InRange(tile.Height.Max(), 1, 255);
        Assert.Contains("outside the world", Ask(game, tiles, 4, -1, 1000).Refusal);
        // At step 4 a tile spans 512 blocks, so tile 1100 lies 100 × 512 = 51200 blocks from tile
        // 1000, beyond the 32768 named in the refusal.
        Assert.Contains("only served when their centre is within 32768 blocks", Ask(game, tiles, 4, 1100, 1000).Refusal);
    }

    [Fact]
    public void ClientHearsWhyTheServerWillNotServeIt()
    {
        var data = Games.NewData();
        // The first run requires a privilege the client's player does not hold, so the refusal
        // arrives at connection and the tiles command repeats it.
        Games.ServerConfig(data, """{ "RequiredPrivilege": "terrainmaps" }""");
        using (var game = Games.Start(data))
        {
            game.Line("the server does not serve terrain tiles: Terrain tiles on this server need the 'terrainmaps' privilege.");
            Assert.Contains("need the 'terrainmaps' privilege", game.ClientCommand("terrainsampler tiles"));
        }
        // For the second run network sampling is switched off, and the client's fetch reports that
        // reason, naming the config file.
        Games.ServerConfig(data, """{ "NetworkSampling": false }""");
        using (var game = Games.Start(data))
        {
            game.Line("the server does not serve terrain tiles: This server does not serve terrain tiles to clients: NetworkSampling is off");
            Assert.Contains("NetworkSampling is off in renravo.json", game.ClientCommand("terrainsampler fetch 4 0"));
        }
    }

    [Fact]
    public void ClientFetchReportsTilesFromTheServerThenFromItsDisk()
    {
        var data = Games.NewData();
        using (var game = Games.Start(data))
        {
            Connected(game);
            // The command only asks for the tile; the report comes later as a log line, so it is
            // awaited separately.
            Assert.Contains("Asked for 1 tile(s) at step 4 round 1000, 1000", game.ClientCommand("terrainsampler fetch 4 0"));
            Assert.Contains("1 of 1", game.Line("Terrain tiles at step 4 round 1000, 1000: "));
            // The latest complete report must credit the tile to the server.
            Assert.Contains("1 from the server", game.Lines.Last(line => line.Contains("1 of 1")));
            Assert.Contains("Received 1 tiles", game.ClientCommand("terrainsampler tiles"));
        }
        using (var game = Games.Start(data))
        {
            // A new game on the same data folder finds the tile in the client's disk cache, so
            // nothing comes from the server.
            Connected(game);
            game.ClientCommand("terrainsampler fetch 4 0");
            Assert.Contains("0 from the server, 0 KiB; 1 from disk", game.Line("Terrain tiles at step 4 round 1000, 1000: 1 of 1"));
        }
    }

    [Fact]
    public void ConsumersRequestCancelAndHearAvailabilityChange()
    {
        using var game = Games.Start(Games.NewData());
        var server = TerrainTileSystem.ServerInstance!;
        game.Line("terrain tile service ready:");
        var ready = new ManualResetEventSlim();
        var cancelledAnswered = false;
        game.OnServer(() =>
        {
            // The cancelled request's callbacks must never run, and cancelling the same request
            // twice must not throw.
            var cancelled = server.RequestTile(4, 999, 999, 0, _ => cancelledAnswered = true, _ => cancelledAnswered = true);
            server.RequestTile(4, 1001, 999, 1, tile => ready.Set(), null);
            server.CancelTile(cancelled);
            server.CancelTile(cancelled);
        });
        Assert.True(ready.Wait(Games.Patience));
        Assert.False(cancelledAnswered);
        // TileIndexOf floors a block coordinate by the tile span, 512 at step 4: 1023 / 512 gives
        // 1, and -1 floors to -1 rather than 0.
        Assert.Equal(1, TerrainTileSystem.TileIndexOf(4, 1023));
        Assert.Equal(-1, TerrainTileSystem.TileIndexOf(4, -1));

        var client = Connected(game);
        var changed = 0;
        client.AvailabilityChanged += () => changed++;
        string? refusal = null;
        // This request is still pending when the game disconnects, so it must be refused with the
        // same reason that UnavailableReason gives.
        game.OnClient(() => client.RequestTile(64, 62, 62, 0, _ => { }, why => refusal = why));
        game.Disconnect();
        Assert.True(SpinWait.SpinUntil(() => refusal != null && changed > 0, Games.Patience));
        // Exactly one availability change for the one disconnect.
        Assert.Equal(1, changed);
        Assert.False(client.Available);
        Assert.Equal("Disconnected from the server.", client.UnavailableReason);
        Assert.Equal("Disconnected from the server.", refusal);
    }
}
