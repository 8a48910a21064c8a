// Stands in for a running Vintage Story game: a server and a client in one process, each on its own thread,
// with one player who joins the world, types commands and leaves.
using System.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace StandIn;

/// <summary>A started world with its mods on both sides, which the start program and tests drive through commands and code on either side's thread.</summary>
public sealed class StandInGame : IDisposable
{
    private readonly Action<string> output;
    private readonly List<string> lines = [];
    private readonly ServerApi server;
    private readonly ClientApi client;
    private readonly ServerPlayer player;
    private bool disposed;

    private StandInGame(GameOptions options)
    {
        output = options.Output;
        var config = new TreeAttribute();
        foreach (var (key, value) in options.WorldConfig) config.SetString(key, value);
        // Both sides' views of the player share one entity, which stands at the spawn.
        var entity = new EntityPlayer { Pos = SideWorld.SpawnOf(options) };
        player = new ServerPlayer(this, options, entity);
        server = new ServerApi(this, options, config, player);
        client = new ClientApi(this, options, config, new StandInPlayer(options.PlayerUid, options.PlayerName, entity));
    }

    /// <summary>
    /// Starts the server's systems, its world generators for the world type and its run phases, then the client's systems, and lets the
    /// player join.
    /// </summary>
    public static StandInGame Start(GameOptions options)
    {
        var game = new StandInGame(options);
        var server = game.server;
        server.StartSystems();
        server.Events.StartWorldGenerators(options.WorldType);
        server.Events.EnterPhase(EnumServerRunPhase.WorldReady);
        server.Events.EnterPhase(EnumServerRunPhase.RunGame);
        server.Thread.Start();

        game.client.StartSystems();
        server.Thread.Invoke(() => game.player.ConnectionState = EnumClientState.Playing);
        game.client.Thread.Start();
        return game;
    }

    public ICoreServerAPI Server => server;
    public ICoreClientAPI Client => client;

    /// <summary>The player as the server sees it; the client's view is <c>Client.World.Player</c>.</summary>
    public IServerPlayer Player => player;

    /// <summary>Every line printed so far, in order.</summary>
    public IReadOnlyList<string> Lines
    {
        get { lock (lines) return lines.ToArray(); }
    }

    internal bool Joined => player.ConnectionState == EnumClientState.Playing;

    /// <summary>Runs a line the player typed on the server, without its leading '/', and prints and returns the answer.</summary>
    public string ServerCommand(string line) => server.Thread.Invoke(() => server.Commands.Run(line, player)).StatusMessage;

    /// <summary>Runs a line the player typed on the client, without its leading '.', and prints and returns the answer.</summary>
    public string ClientCommand(string line) => client.Thread.Invoke(() => client.Commands.Run(line, client.World.Player)).StatusMessage;

    public T OnServer<T>(Func<T> code) => server.Thread.Invoke(code);

    public void OnServer(Action code) => server.Thread.Invoke(() => { code(); return true; });

    public T OnClient<T>(Func<T> code) => client.Thread.Invoke(code);

    public void OnClient(Action code) => client.Thread.Invoke(() => { code(); return true; });

    /// <summary>Whether a line printed so far, or one printed before the timeout, matches.</summary>
    public bool WaitForLine(Func<string, bool> match, TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        var seen = 0;
        lock (lines)
        {
            while (true)
            {
                for (; seen < lines.Count; seen++)
                    if (match(lines[seen])) return true;
                var left = timeout - clock.Elapsed;
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(lines, left);
            }
        }
    }

    /// <summary>The player leaves: the client's channels go quiet and the server hears of it on its thread.</summary>
    public void Disconnect() => server.Thread.Invoke(() =>
    {
        player.ConnectionState = EnumClientState.Offline;
        server.Events.Disconnected(player);
        return true;
    });

    /// <summary>Lets the player leave, runs the shutdown phase, stops both threads and disposes the client's systems, then the server's.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (Joined) Disconnect();
        server.Thread.Invoke(() =>
        {
            server.Events.EnterPhase(EnumServerRunPhase.Shutdown);
            return true;
        });
        client.Thread.Stop();
        server.Thread.Stop();
        foreach (var system in client.Mods.Systems) system.Dispose();
        foreach (var system in server.Mods.Systems) system.Dispose();
    }

    internal void Print(string line)
    {
        lock (lines)
        {
            lines.Add(line);
            output(line);
            Monitor.PulseAll(lines);
        }
    }

    /// <summary>A message for an offline player is dropped; one for the player is handled on the client's thread.</summary>
    internal void ToClient(IServerPlayer to, string channel, int number, byte[] bytes)
    {
        if (to != player || !Joined) return;
        client.Thread.Post(() => client.Net.Receive(channel, number, bytes, player));
    }

    /// <summary>A message from a disconnected client is dropped; one from the player is handled on the server's thread.</summary>
    internal void ToServer(string channel, int number, byte[] bytes)
    {
        if (!Joined) return;
        server.Thread.Post(() => server.Net.Receive(channel, number, bytes, player));
    }
}
