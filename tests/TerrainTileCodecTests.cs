using System.IO;
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests;

public class TerrainTileCodecTests
{
    /// <summary>A tile whose every column differs from its neighbours, with a few rocks.</summary>
    internal static TerrainTile Filled(TerrainTileKey key)
    {
        var tile = new TerrainTile(key);
        for (var i = 0; i < TerrainTileKey.ColumnCount; i++)
            tile.Set(i, new TerrainColumnSample
            {
                Height = 60 + i % 97, ClimateColor = (i * 7919) & 0xFFFFFF, Rainfall = i % 11 / 10f,
                ForestDensity = i % 13 / 12f, ShrubDensity = i % 5 / 4f, TopRock = (i % 3) switch { 0 => "", 1 => "game:rock-granite", _ => "game:rock-shale" },
            });
        return tile;
    }

    [Fact]
    public void ColumnsComeBackAsTheyWereEncoded()
    {
        var key = new TerrainTileKey(4, 999, 1000);
        var tile = Filled(key);
        var decoded = TerrainTileCodec.Decode(TerrainTileCodec.Encode(tile), key);
        for (var i = 0; i < TerrainTileKey.ColumnCount; i++)
            Assert.Equal(tile.Column(i), decoded.Column(i));
    }

    [Fact]
    public void DamagedBytesOrAnotherKeyAreRefused()
    {
        var key = new TerrainTileKey(4, 999, 1000);
        var bytes = TerrainTileCodec.Encode(Filled(key));
        Assert.Throws<InvalidDataException>(() => TerrainTileCodec.Decode(bytes, key with { TileX = 998 }));
        bytes[^10] ^= 0x40;
        Assert.False(TerrainTileCodec.Verify(bytes, key));
        Assert.Throws<InvalidDataException>(() => TerrainTileCodec.Decode(bytes, key));
        Assert.False(TerrainTileCodec.Verify(bytes.AsSpan(0, 20), key));
    }
}
