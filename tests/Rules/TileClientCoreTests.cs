/*
 * Tests the client side of tile fetching. Requests enter through core.Requests and are held until
 * Tick sends one want message, capped by MaxWantedTiles. Data pieces are reassembled, a receipt
 * goes back once a body is complete, and the decoded tile reaches its callback on the next Tick.
 * OnStatus must come before any request, because it sets Available and the cap that every count
 * here depends on.
 */
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Rules;

public class TileClientCoreTests
{
    private readonly List<TerrainTileWant> sent = [];
    private readonly List<TerrainTileReceived> receipts = [];
    private readonly List<string> refused = [];
    private readonly TerrainTileClientCore core;
    private TerrainTile? got;

    public TileClientCoreTests()
    {
        // The background delegate runs its work inline, so decoding finishes synchronously and a
        // completed tile is ready by the very next Tick.
        core = new TerrainTileClientCore(sent.Add, _ => null!, sendReceived: receipts.Add, background: work => work());
        // A cap of 2 means at most two tiles sit on the server at once; every OnServer/Held pair
        // asserted below follows from it.
        core.OnStatus(new TerrainTileStatus { Available = true, Identity = RuleFixtures.Identity, MaxWantedTiles = 2 });
    }

    private static TerrainTileKey K(int x) => new(1, x, 0);

    /// <summary>
    /// Each refusal is recorded as "x: reason", so tests can compare plain strings.
    /// </summary>
    private void Request(int x, int priority)
        => core.Requests.Request(K(x), priority, tile => got = tile, reason => refused.Add($"{x}: {reason}"));

    /// <summary>
    /// Cuts a body into pieces of size bytes, each carrying the full Total and its own Offset. For
    /// example, a 150,000-byte body at 70,000 gives offsets 0, 70,000 and 140,000, and the last
    /// piece is 10,000 bytes.
    /// </summary>
    private static List<TerrainTileData> Pieces(TerrainTileKey key, byte[] body, int size)
        => body.Chunk(size).Select((piece, n) => new TerrainTileData
        {
            Step = key.Step, TileX = key.TileX, TileZ = key.TileZ, Total = body.Length, Offset = n * size, Data = piece,
        }).ToList();

    [Fact]
    public void HeldAsksGoOutMostUrgentFirstWithinMaxWanted()
    {
        Request(1, 5);
        Request(2, 1);
        Request(3, 3);
        Request(4, 1);
        // Only the two priority-1 asks fit under the cap of 2, showing that a lower number is more
        // urgent; tiles 1 and 3 stay held.
        core.Tick();
        Assert.Equal([(2, 1), (4, 1)], Assert.Single(sent).Adds().Select(a => (a.key.TileX, a.priority)));
        Assert.Equal((2, 2), (core.OnServer, core.Held));

        Request(1, 0); // re-ranked while held
        Request(4, 0); // re-ranked on the server
        // Refusing tile 2 frees a server slot, and its callback fires before any Tick.
        core.OnRefused(TerrainTileRefused.For([K(2)], "busy"));
        Assert.Equal(["2: busy"], refused);
        core.Tick();
        // The second message carries tile 1, the re-ranked held ask that takes the freed slot, and
        // tile 4, sent again with its new priority. Order() is used because the order inside the
        // message is not checked.
        Assert.Equal([(1, 0), (4, 0)], sent[1].Adds().Select(a => (a.key.TileX, a.priority)).Order());
        Assert.Equal((2, 1), (core.OnServer, core.Held));
    }

    [Fact]
    public void PiecesAreReassembledIntoTheTile()
    {
        var body = RuleFixtures.Encoded(K(1));
        Request(1, 0);
        core.Tick();
        // 70,000-byte pieces split the encoded tile into several pieces; the out-of-order test
        // relies on there being at least three.
        foreach (var piece in Pieces(K(1), body, 70_000)) core.OnData(piece);
        // The receipt goes out as soon as the last piece lands, but the tile itself is only handed
        // over on the next Tick.
        Assert.Single(receipts);
        Assert.Null(got);
        core.Tick();
        Assert.Equal(body, TerrainTileCodec.Encode(got!));
        Assert.Equal((0, 0, 1L), (core.OnServer, core.InFlight, core.Received));
    }

    [Fact]
    public void APieceOutOfOrderAbandonsTheBody()
    {
        var pieces = Pieces(K(1), RuleFixtures.Encoded(K(1)), 70_000);
        Request(1, 0);
        core.Tick();
        core.OnData(pieces[0]);
        // Skipping pieces[1] makes the offset disagree, so the partial body is dropped entirely.
        core.OnData(pieces[2]);
        Assert.Equal(0, core.Assembling);
        // The late middle piece does not start a body, so the tile stays in flight and unreceived.
        core.OnData(pieces[1]);
        core.Tick();
        Assert.Null(got);
        Assert.Equal((1, 0L), (core.InFlight, core.Received));

        foreach (var piece in pieces) core.OnData(piece); // sent again from the start
        core.Tick();
        Assert.NotNull(got);
    }

    [Fact]
    public void ARefusalFailsItsRequestAndADisconnectFailsEverythingPending()
    {
        // Tick with a connection flag; setting it false later is what fails the pending requests.
        core.Tick(true, 0);
        Request(1, 0);
        Request(2, 0);
        Request(3, 0); // held: two already on the server
        core.Tick(true, 10);
        core.OnRefused(TerrainTileRefused.For([K(1), K(3), K(9)], "too far")); // 3 is held, 9 never asked: both ignored
        Assert.Equal(["1: too far"], refused);
        // Refused counts all three keys in the message, ignored ones included. Tile 2 is still on
        // the server and tile 3 is still held.
        Assert.Equal((3L, 1, 1), (core.Refused, core.OnServer, core.Held));

        // Losing the connection fails every pending request with one reason; their order is not
        // fixed, hence Order().
        core.Tick(false, 20);
        Assert.Equal(["1: too far", "2: Disconnected from the server.", "3: Disconnected from the server."], refused.Order());
        Assert.Equal((false, 0, 0, 0), (core.Available, core.InFlight, core.OnServer, core.Held));
        // A request made while unavailable is not refused at once, only on the next Tick.
        Request(4, 0);
        Assert.Equal(3, refused.Count);
        core.Tick();
        Assert.Equal("4: Disconnected from the server.", refused[^1]);
    }
}
