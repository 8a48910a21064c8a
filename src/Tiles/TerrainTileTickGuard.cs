using System.Globalization;

namespace RenraVo.Tiles;

// A TickBase hook must outlive the exception it catches: if it catches every time, it is retried
// every single tick, and a per-tick log line turns a poisoned index into ten thousand lines a second
// while the server still runs. So the first failure is logged and the rest only counted, and the
// hook recovers on its own the moment a tick succeeds again.
internal sealed class TerrainTileTickGuard
{
    private readonly string what;
    private readonly Action<string> logError;
    private readonly Action<string> log;
    private int failed;

    public TerrainTileTickGuard(string what, Action<string> logError, Action<string> log)
    {
        this.what = what;
        this.logError = logError;
        this.log = log;
    }

    public int Failing => failed;

    public void Run(Action tick)
    {
        try
        {
            tick();
        }
        catch (Exception ex)
        {
            // The post-increment tests the old count, so only the first failure of a run is
            // logged. The exception is swallowed rather than rethrown.
            if (failed++ == 0) logError($"{what} failed, and is tried again every tick; until it works, further failures are only counted: {ex}");
            return;
        }
        if (failed > 0)
        {
            log(string.Create(CultureInfo.InvariantCulture, $"{what} works again, after {failed} failed tick(s)."));
            // Reset only after logging, so the message reports the whole run and a later failure
            // is logged again.
            failed = 0;
        }
    }
}
