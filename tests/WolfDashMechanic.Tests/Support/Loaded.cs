using System.Diagnostics;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GameHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WolfDashMechanic.Tests;

// The host's part, as example/ does it: the game's server or client world, the companions and
// WolfDashMechanic loaded by the loader through Plugin.Load, and frames in real time.
public sealed class Loaded : IDisposable
{
    public Server Server { get; }
    public Client Client { get; }
    public Chainloader Loader { get; }
    public string ConfigFolder { get; } = Directory.CreateTempSubdirectory("wolfdash-").FullName;
    readonly int firstLine;

    // settings: "Section/Key=value" lines written to the plug-in's .cfg before it loads.
    public Loaded(bool client = false, params string[] settings)
    {
        Paths.ProcessName = client ? "VRising" : "VRisingServer";
        if (settings.Length > 0)
            File.WriteAllLines(Path.Combine(ConfigFolder, Plugin.Id + ".cfg"), settings
                .Select(setting => setting.Split('/', 2))
                .SelectMany(pair => new[] { $"[{pair[0]}]", pair[1] }));
        lock (ManualLogSource.AllLines) firstLine = ManualLogSource.AllLines.Count;
        if (client) Client = new Client();
        else Server = new Server();
        Loader = new Chainloader(ConfigFolder);
        Loader.Load(typeof(Uriel.Plugin).Assembly, typeof(HexesAndSanguineSteel.Plugin).Assembly, typeof(Plugin).Assembly);
    }

    public IEnumerable<string> Log
    {
        get { lock (ManualLogSource.AllLines) return ManualLogSource.AllLines.Skip(firstLine).ToList(); }
    }

    public bool Logged(string text) => Log.Any(line => line.Contains(text));

    // Runs frames of 50 ms in real time: the encounters time themselves with Stopwatch.
    public void Run(double seconds)
    {
        var clock = Stopwatch.StartNew();
        do
        {
            Frame();
            Thread.Sleep(50);
        } while (clock.Elapsed.TotalSeconds < seconds);
    }

    // Runs frames until the condition holds or the time runs out; returns whether it held. Frames
    // are paced as in Run, so the world's LifeTimes keep up with the encounters' Stopwatch.
    public bool RunUntil(Func<bool> done, double seconds = 5)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Frame();
            Thread.Sleep(50);
        }
        return true;
    }

    public void Frame()
    {
        if (Server != null) Server.Frame(0.05f);
        else Client.Frame(0.05f);
    }

    public void Dispose()
    {
        Loader.UnloadAll();
        Server?.Dispose();
        Client?.Dispose();
        Directory.Delete(ConfigFolder, true);
    }
}
