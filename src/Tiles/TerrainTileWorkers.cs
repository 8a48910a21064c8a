/*
 * Runs tile jobs on a fixed pool of at least one background thread, each taking jobs from a shared
 * unbounded queue and passing them to the run callback together with the pool's cancellation
 * token. Dispose cancels first, so threads stop without draining jobs still queued, then joins
 * them before disposing the queue and the token.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace RenraVo.Tiles;

/// <summary>A queue drained by a fixed number of background threads, each below normal priority.</summary>
internal sealed class TerrainTileWorkers : IDisposable
{
    readonly BlockingCollection<TerrainTileJob> queue = new();
    readonly CancellationTokenSource cancellation = new();
    readonly Thread[] threads;
    readonly Action<TerrainTileJob, CancellationToken> run;
    int disposed;

    public TerrainTileWorkers(int count, Action<TerrainTileJob, CancellationToken> run)
    {
        this.run = run;
        // A count of zero or less still yields one thread.
        threads = new Thread[Math.Max(1, count)];
        for (int i = 0; i < threads.Length; i++) {
            threads[i] = new Thread(Run) { IsBackground = true, Name = $"Terrain Sampler tiles {i + 1}" };
            // Where the priority cannot be changed, the thread runs at normal priority.
            try { threads[i].Priority = ThreadPriority.BelowNormal; } catch (Exception ex) when (ex is PlatformNotSupportedException or ThreadStateException) { }
            threads[i].Start();
        }
    }

    public int Count => threads.Length;
    public CancellationToken Token => cancellation.Token;
    public void Submit(TerrainTileJob job) => queue.Add(job);

    void Run()
    {
        try {
            // Cancellation ends the wait for the next job; an OperationCanceledException thrown by
            // run ends this thread's loop as well.
            foreach (TerrainTileJob job in queue.GetConsumingEnumerable(cancellation.Token)) {
                run(job, cancellation.Token);
            }
        } catch (OperationCanceledException) {
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) {
            return;
        }
        cancellation.Cancel();
        queue.CompleteAdding();
        foreach (Thread thread in threads) {
            thread.Join();
        }
        queue.Dispose();
        cancellation.Dispose();
    }
}
