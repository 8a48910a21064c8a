using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace RenraVo.Tiles;

/// <summary>
/// A tile under construction: the column it is at, the time spent, and, when its
/// main thread pass has packed it, the bytes awaiting the disk.
/// </summary>
internal sealed class TerrainTileJob
{
    /// <summary>
    /// 129 by 129 gives 16,641 columns per tile.
    /// </summary>
    const int GridEdge = TerrainTileKey.SamplesPerSide;

    public readonly TerrainTileKey Key;
    public readonly TerrainTile Tile;
    public int Next;
    public double SampleMilliseconds;
    public byte[] Result;
    public Exception Error;

    public TerrainTileJob(TerrainTileKey key)
    {
        Key = key;
        Tile = new TerrainTile(key);
    }

    public bool Sampled => Next >= TerrainTileKey.ColumnCount;

    public void Sample(Func<int, int, TerrainColumnSample> sample, int mapSizeX, int mapSizeZ,
        double budgetMilliseconds, Func<int> throttleMilliseconds, CancellationToken token)
    {
        var watch = Stopwatch.StartNew();
        while (Next < TerrainTileKey.ColumnCount) {
            // Row-major position: Next 130 is i 1, j 1.
            int i = Next % GridEdge;
            int j = Next / GridEdge;
            int x = Math.Clamp(Key.SampleX(i), 0, mapSizeX - 1);
            int z = Math.Clamp(Key.SampleZ(j), 0, mapSizeZ - 1);
            Tile.Set(Next, sample(x, z));
            Next++;
            // Cancellation, budget and throttle are checked only every 128 columns.
            if ((Next & 127) != 0) {
                continue;
            }
            token.ThrowIfCancellationRequested();
            if (watch.Elapsed.TotalMilliseconds >= budgetMilliseconds) {
                // Next keeps its place, so the following call resumes at the next column.
                break;
            }
            int pause = throttleMilliseconds();
            // When throttled, pause only once every 1024 columns.
            if (pause > 0 && (Next & 1023) == 0 && token.WaitHandle.WaitOne(pause)) {
                token.ThrowIfCancellationRequested();
            }
        }
        // Accumulates over every resumed call.
        SampleMilliseconds += watch.Elapsed.TotalMilliseconds;
    }
}
