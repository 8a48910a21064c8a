// Stands in for Vintage Story's main loop of one side: a thread that runs what is handed to it and calls
// the side's tick listeners on their intervals.
using System.Collections.Concurrent;
using System.Diagnostics;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace StandIn;

/// <summary>One side's main thread: a side's mod code runs only here, so what it keeps needs no locks against itself.</summary>
internal sealed class GameThread(string name, ILogger logger) : IEventAPI
{
    private readonly ConcurrentQueue<Action> queue = new();
    private readonly List<TickListener> listeners = [];
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private Thread? thread;
    private volatile bool stopping;
    private long lastId;

    public void Start()
    {
        thread = new Thread(Loop) { Name = name, IsBackground = true };
        thread.Start();
    }

    /// <summary>Runs what is queued once more, then ends the loop and waits for it.</summary>
    public void Stop()
    {
        stopping = true;
        thread?.Join();
    }

    /// <summary>Queues an action for the thread; nothing runs it before the thread starts or after it stops.</summary>
    public void Post(Action action) => queue.Enqueue(action);

    /// <summary>Runs the code on this thread and waits for it; while the thread does not run, the caller is this side's thread.</summary>
    public T Invoke<T>(Func<T> code)
    {
        var running = thread;
        if (running == null || !running.IsAlive || Thread.CurrentThread == running) return code();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { done.SetResult(code()); }
            catch (Exception exception) { done.SetException(exception); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
    {
        lock (listeners)
        {
            var listener = new TickListener(++lastId, onGameTick, millisecondInterval) { Last = clock.ElapsedMilliseconds + initialDelayOffsetMs };
            listeners.Add(listener);
            return listener.Id;
        }
    }

    public void UnregisterGameTickListener(long listenerId)
    {
        lock (listeners)
        {
            foreach (var listener in listeners.Where(listener => listener.Id == listenerId)) listener.Removed = true;
            listeners.RemoveAll(listener => listener.Id == listenerId);
        }
    }

    private void Loop()
    {
        while (true)
        {
            while (queue.TryDequeue(out var action)) Run(action);
            if (stopping) return;
            var now = clock.ElapsedMilliseconds;
            TickListener[] due;
            lock (listeners) due = listeners.Where(listener => now - listener.Last >= listener.Interval).ToArray();
            foreach (var listener in due)
            {
                // A listener an earlier one took away in this same round is not called.
                if (listener.Removed) continue;
                var seconds = (now - listener.Last) / 1000f;
                listener.Last = now;
                Run(() => listener.OnTick(seconds));
            }
            Thread.Sleep(5);
        }
    }

    /// <summary>A mod's failure is logged, as the game does, and the side goes on.</summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception exception) { logger.Error("{0}", $"{name}: {exception}"); }
    }

    private sealed class TickListener(long id, Action<float> onTick, int interval)
    {
        public long Id { get; } = id;
        public Action<float> OnTick { get; } = onTick;
        public int Interval { get; } = interval;

        /// <summary>When it was last called, in the clock's milliseconds; its first call waits one interval past this.</summary>
        public long Last { get; set; }

        public bool Removed { get; set; }
    }
}
