using System;

namespace RenraVo.Tiles;

/// <summary>
/// The terrain tile cache's settings, kept in renravo.json.
/// </summary>
public sealed class TerrainTileConfig
{
    public const string FileName = "renravo.json";

    public bool NetworkSampling { get; set; } = true;
    public string RequiredPrivilege { get; set; } = "";
    public int MaxWantedTiles { get; set; } = 1024;
    public int MaxDistancePerStep { get; set; } = 8192;
    public int MaxDistance { get; set; } = 32768;
    /// <summary>Worker tasks generating tiles.</summary>
    public int Workers { get; set; } = 0;
    /// <summary>Compressed tiles kept on disk, in megabytes.</summary>
    public int DiskCacheMegabytes { get; set; } = 1024;
    /// <summary>Decompressed tiles kept in memory, in megabytes.</summary>
    public int MemoryCacheMegabytes { get; set; } = 64;
    public int CacheRevision { get; set; } = 0;
    /// <summary>Server-to-client bandwidth spent on cache transfer, in kilobytes per tick.</summary>
    public int TransferKilobytesPerTick { get; set; } = 256;
    /// <summary>Compressed tiles a client keeps on its disk, in megabytes.</summary>
    public int ClientDiskCacheMegabytes { get; set; } = 512;
    public bool LogTileStats { get; set; } = false;

    /// <summary>The radius of the largest square holding at most the given number of tiles.</summary>
    internal static int SquareRadiusWithin(int tiles)
        => ((int)Math.Sqrt(Math.Max(tiles, 1)) - 1) / 2;

    /// <summary>
    /// The setters accept any value; this pulls each setting into its range.
    /// </summary>
    internal void Clamp()
    {
        // A null read from the JSON file becomes the empty string.
        RequiredPrivilege ??= "";
        MaxWantedTiles = Math.Clamp(MaxWantedTiles, 1, 65536);
        MaxDistancePerStep = Math.Clamp(MaxDistancePerStep, 128, 1024 * 1024);
        // Out-of-range values move to the nearest bound: a MaxDistance of 100 becomes 128, and one
        // of 100,000,000 becomes 67,108,864.
        MaxDistance = Math.Clamp(MaxDistance, 128, 64 * 1024 * 1024);
        Workers = Math.Clamp(Workers, 0, 16);
        DiskCacheMegabytes = Math.Clamp(DiskCacheMegabytes, 0, 65536);
        // The memory cache stays at least 1 MB, while either disk cache may be 0.
        MemoryCacheMegabytes = Math.Clamp(MemoryCacheMegabytes, 1, 4096);
        TransferKilobytesPerTick = Math.Clamp(TransferKilobytesPerTick, 32, 4096);
        ClientDiskCacheMegabytes = Math.Clamp(ClientDiskCacheMegabytes, 0, 65536);
    }
}
