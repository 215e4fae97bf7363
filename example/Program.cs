// The start: `server` or `client` does the host's part for that process, with the companions and WolfDashMechanic loaded.
// Lines on standard input are the host's commands (README, "Start"); end of input unloads everything and exits.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameHost;
using Unity.Mathematics;
using UnityEngine;

// Runs one host process, a server or a client chosen by the first argument, and loads three
// plug-in assemblies before any frame runs. Time moves in frames of 0.05 s, each followed by a 50
// ms sleep. A background thread queues standard-input lines. The main loop runs one queued line
// per pass through Run and ticks a frame whenever nothing is waiting, so the world keeps advancing
// between commands. A command that throws only prints its message, and the loop goes on.
bool isClient = args.FirstOrDefault() == "client";
Paths.ProcessName = isClient ? "VRising" : "VRisingServer";
string config = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

// Exactly one of server and client is non-null, and Frame and the final Dispose calls pick
// whichever exists.
var server = isClient ? null : new Server();
var client = isClient ? new Client() : null;
if (server != null) server.ChatLine += line => Console.WriteLine($"[Chat] {line}");
if (client != null) client.ChatSent += line => Console.WriteLine($"[Rede] cliente -> servidor: {line}");
var loader = new Chainloader(config);
loader.Load(typeof(Uriel.Plugin).Assembly, typeof(HexesAndSanguineSteel.Plugin).Assembly, typeof(WolfDashMechanic.Plugin).Assembly);

var clock = Stopwatch.StartNew();
void Frame()
{
    if (server != null) server.Frame(0.05f);
    else client.Frame(0.05f);
    Thread.Sleep(50);
}
void Wait(double seconds)
{
    // The do-while runs at least one frame even for zero or negative seconds; "wait 0.2" gives
    // about four 50 ms frames.
    double end = clock.Elapsed.TotalSeconds + seconds;
    do Frame(); while (clock.Elapsed.TotalSeconds < end);
}
void Run(string[] w)
{
    // Invariant culture makes "1.5" parse the same on every locale; a missing word throws, and the
    // main loop's catch reports it.
    float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    switch (w[0])
    {
        case "wait": Wait(F(1)); break;
        case "join": Console.WriteLine($"[Host] {w[1]} entrou em {server.Join(w[1]).Position}."); break;
        // On a server the second word names the speaking player; on a client every word after
        // "say" is the message.
        case "say" when server != null: server.Players[w[1]].Say(string.Join(' ', w[2..])); break;
        case "say": ProjectM.UI.ChatHelper.SendChatMessageOfType(client.World.EntityManager, string.Join(' ', w[1..]), ProjectM.Network.ChatMessageType.Local, default); break;
        case "move": server.Players[w[1]].Move(new float3(F(2), F(3), F(4))); break;
        case "die": server.Players[w[1]].Die(); break;
        case "respawn": server.Players[w[1]].Respawn(); break;
        // The input commands run one frame right away, so the game updates with the input before
        // the next command.
        case "key": EngineHost.PressKey(Enum.Parse<KeyCode>(w[1], true)); Frame(); break;
        // The optional fourth word is an integer button number, 0 when absent.
        case "click": EngineHost.Click(F(1), F(2), w.Length > 3 ? int.Parse(w[3]) : 0); Frame(); break;
        case "drag": EngineHost.MouseDown(F(1), F(2)); EngineHost.MouseUp(F(3), F(4)); Frame(); break;
        case "screen": Console.Write(EngineHost.Describe()); break;
        default: Console.WriteLine($"[Host] comando desconhecido: {w[0]}"); break;
    }
}

var lines = new BlockingCollection<string>();
// The reader is a background thread, so a ReadLine still blocked at exit does not keep the process
// alive. CompleteAdding marks the end of input.
new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
Wait(1);
// IsCompleted turns true only after CompleteAdding and once the queue is empty, so lines read
// before end of input still run.
while (!lines.IsCompleted)
{
    // TryTake without a timeout returns at once, so frames keep ticking while no command is
    // waiting.
    if (!lines.TryTake(out var line)) { Frame(); continue; }
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    try { Run(words); }
    catch (Exception error) { Console.WriteLine($"[Host] {line}: {error.Message}"); }
}
loader.UnloadAll();
server?.Dispose();
client?.Dispose();
