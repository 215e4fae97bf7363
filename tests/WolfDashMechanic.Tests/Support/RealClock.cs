using System.Diagnostics;

namespace WolfDashMechanic.Tests;

// Frames of the loaded server that each last as long as the real time since the last one, so game time
// (lifetimes) keeps pace with the Stopwatch the encounters time themselves with.
sealed class RealClock(Loaded host)
{
    readonly Stopwatch clock = Stopwatch.StartNew();
    double framed;

    public void Frame()
    {
        double now = clock.Elapsed.TotalSeconds;
        host.Server.Frame((float)Math.Max(now - framed, 0.001));
        framed = now;
    }

    public bool Until(Func<bool> done, double seconds)
    {
        for (double end = clock.Elapsed.TotalSeconds + seconds; !done(); Frame())
        {
            if (clock.Elapsed.TotalSeconds > end) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
