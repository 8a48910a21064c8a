using System;
using System.IO;
using System.Security.Cryptography;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenraVo.Tiles;

/// <summary>
/// Names the sampling output. Every input that can change a column belongs here.
/// </summary>
internal static class TerrainTileIdentity
{
    /// <summary>Changes when the meaning of a future tile file changes.</summary>
    public const int AlgorithmRevision = 1;

    /// <summary>Returns 64 lower case hexadecimal characters.</summary>
    public static string Hash(Action<BinaryWriter> write)
    {
        using var bytes = new MemoryStream();
        using (var writer = new BinaryWriter(bytes, System.Text.Encoding.UTF8, true)) {
            write(writer);
        }
        // 32 SHA-256 bytes give the 64 lower case characters IsValid accepts.
        return Convert.ToHexStringLower(SHA256.HashData(bytes.ToArray()));
    }

    public static bool IsValid(string identity)
    {
        if (identity == null || identity.Length != 64) {
            return false;
        }
        foreach (char c in identity) {
            // Upper case is rejected, so one identity has exactly one folder spelling.
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Sixteen columns in each of the four regions nearest the centre, evenly
    /// spaced and clamped to the map.
    /// </summary>
    public static (int X, int Z)[] CanaryColumns(int centreX, int centreZ, int regionSize, int mapSizeX, int mapSizeZ)
    {
        (int, int)[] columns = new (int, int)[64];
        // Integer division; regionSize must not be zero.
        int regionX = centreX / regionSize;
        int regionZ = centreZ / regionSize;
        // Quarter spacing means each 2 by 2 region group is examined by exactly 64
        // evenly spaced columns.
        int step = Math.Max(1, regionSize / 4);
        int index = 0;
        for (int row = 0; row < 4; row++) {
            // Row bits pick the region: 0 is the centre region, 1 the one east, 2 the one south, 3
            // diagonal. With regionSize 32, columns sit at offsets 4, 12, 20 and 28.
            int basisX = (regionX + (row & 1)) * regionSize;
            int basisZ = (regionZ + (row >> 1)) * regionSize;
            for (int j = 0; j < 4; j++) {
                for (int i = 0; i < 4; i++) {
                    columns[index++] = (
                        Math.Clamp(basisX + step / 2 + i * step, 0, mapSizeX - 1),
                        Math.Clamp(basisZ + step / 2 + j * step, 0, mapSizeZ - 1));
                }
            }
        }
        return columns;
    }

    public static void WriteSample(BinaryWriter writer, TerrainColumnSample sample)
    {
        // Field order is part of the hash, so reordering changes every identity and orphans
        // existing folders.
        writer.Write(sample.Height);
        writer.Write(sample.ClimateColor);
        writer.Write(sample.Rainfall);
        writer.Write(sample.Temperature);
        writer.Write(sample.ForestDensity);
        writer.Write(sample.ShrubDensity);
        writer.Write(sample.TopRock);
    }
}
