/*
 * Tests that the tile codec round-trips every column. Decode must reject a key other than the one
 * encoded, Verify must fail on a flipped bit or truncated bytes, and Decode throws
 * InvalidDataException on damaged bytes.
 */
using System.IO;
using RenraVo.Tests.Rules;
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests;

public class TerrainTileCodecTests
{
    [Fact]
    public void ColumnsComeBackAsTheyWereEncoded()
    {
        var key = new TerrainTileKey(4, 999, 1000);
        var tile = RuleFixtures.Tile(key);
        var decoded = TerrainTileCodec.Decode(TerrainTileCodec.Encode(tile), key);
        for (var i = 0; i < TerrainTileKey.ColumnCount; i++)
            Assert.Equal(tile.Column(i), decoded.Column(i));
    }

    [Fact]
    public void DamagedBytesOrAnotherKeyAreRefused()
    {
        var key = new TerrainTileKey(4, 999, 1000);
        var bytes = RuleFixtures.Encoded(key);
        // Bytes encoded for tile x 999 are rejected when decoded as x 998.
        Assert.Throws<InvalidDataException>(() => TerrainTileCodec.Decode(bytes, key with { TileX = 998 }));
        // Flipping one bit near the end damages the body, and both checks catch it.
        bytes[^10] ^= 0x40;
        Assert.False(TerrainTileCodec.Verify(bytes, key));
        Assert.Throws<InvalidDataException>(() => TerrainTileCodec.Decode(bytes, key));
        Assert.False(TerrainTileCodec.Verify(bytes.AsSpan(0, 20), key));
    }
}
