/*
 * Runs the plugin's load paths end to end through the Loaded test host. A server load writes the
 * config file and logs its start lines. A client load registers the dome panel and writes no
 * config. Unloading removes the Harmony patches and puts back the values the encounter changed. A
 * config override scales the global health modifier. One test also runs the example program's
 * entry point with the console streams redirected to strings.
 */
using HarmonyLib;
using ProjectM;
using Unity.Mathematics;
using Xunit;

namespace WolfDashMechanic.Tests;

public class StartTests
{
    [Fact]
    public void S1_ServerLoadBindsConfigInstallsHooksAndLogsTheStartLines()
    {
        using var host = new Loaded();
        // Only the server load writes this file; S2 checks that it is absent on the client.
        var file = File.ReadAllText(Path.Combine(host.ConfigFolder, Plugin.Id + ".cfg"));
        Assert.Contains("[Diagnostico]", file);
        Assert.Contains("DanoPercentual = 25", file);
        Assert.Contains(host.Log, line => line.Contains("Lobo da dungeon ativo em ev11:loboalfa"));
        Assert.Contains(host.Log, line => line.Contains("Atributos dos chefes"));
        Assert.Contains(host.Log, line => line.Contains("Raio dos Paladinos"));
        // Boss registration is not checked at load time like the lines above; the host runs frames
        // until it is logged.
        Assert.True(host.RunUntil(() => host.Logged("CHEFE_DUNGEON_REGISTRADO grupo=ev11:loboalfa")));
    }

    [Fact]
    public void S2_ClientLoadRegistersThePanelAndBindsNoConfig()
    {
        using var host = new Loaded(client: true);
        Assert.True(host.Logged("Apresentação local de domos carregada."));
        Assert.False(File.Exists(Path.Combine(host.ConfigFolder, Plugin.Id + ".cfg")));
    }

    // The start of example/, run as its README says: lines on standard input, end of input unloads.
    static string Start(string process, string input)
    {
        // The real console streams are kept so that the finally block restores them even if the
        // entry point throws; otherwise later tests would write into this StringWriter.
        TextReader stdin = Console.In;
        TextWriter stdout = Console.Out;
        var output = new StringWriter();
        try
        {
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            // The process kind ("server" or "client") is the only argument. Invoke is synchronous,
            // so all output is in the writer by the time it returns.
            System.Reflection.Assembly.Load("Example").EntryPoint!.Invoke(null, new object[] { new[] { process } });
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }
        return output.ToString();
    }

    [Fact]
    public void ServerAndClientStartsLoadThePlugin()
    {
        // "join Ana" produces the host's join line checked below, on top of the plugin's own load
        // and registration lines.
        string server = Start("server", "join Ana\nwait 0.5\n");
        Assert.Contains("Loading [WolfDashMechanic", server);
        Assert.Contains("CHEFE_DUNGEON_REGISTRADO grupo=ev107:belmont", server);
        Assert.Contains("[Host] Ana entrou", server);
        // The client script presses F7 and then asks for the screen, which must show the
        // weapon-abilities panel text.
        string client = Start("client", "key F7\nscreen\n");
        Assert.Contains("Apresentação local de domos carregada.", client);
        Assert.Contains("\"Habilidades da arma\"", client);
    }

    [Fact]
    public void S3_UnloadCancelsEncountersPutsValuesBackAndRemovesPatches_ClientDisposeClearsDomes()
    {
        // A method counts as patched only when this plugin's id is among its Harmony patch owners;
        // patches owned by others are ignored.
        static bool Patched() => Harmony.GetAllPatchedMethods().Any(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id));
        using (var host = new Loaded())
        {
            Assert.True(host.RunUntil(() => host.Logged("TRISTAN_REGISTRADO")));
            var manager = host.Server.EntityManager;
            var tristan = host.Unit(-1449631170);
            var ana = host.Server.Join("Ana", at: new float3(-1120, 5, -460)).Character;
            // Ana's cooldown recovery rate is raised to 100 while she is in the dungeon; unloading
            // must put it back to 1.
            Assert.True(host.RunUntil(() => manager.GetComponentData<AbilityBar_Shared>(ana).CooldownRecoveryRate.Value == 100));
            // Setting 85000 of Tristan's 100000 health crosses into the guard phase, which sets
            // the run speed to 0.
            manager.SetComponentData(tristan, manager.GetComponentData<Health>(tristan) with { Value = 85000 });
            Assert.True(host.RunUntil(() => host.Logged("TRISTAN_FIQUE_IMOVEL")));
            Assert.Equal(0, manager.GetComponentData<AiMoveSpeeds>(tristan).Run.Value);
            Assert.True(Patched());

            host.Loader.UnloadAll();
            Assert.False(Patched());
            // After UnloadAll, the run speed of 4 and the recovery rate of 1 are back, read from
            // the same world.
            Assert.Equal(4, manager.GetComponentData<AiMoveSpeeds>(tristan).Run.Value);
            Assert.Equal(1, manager.GetComponentData<AbilityBar_Shared>(ana).CooldownRecoveryRate.Value);
        }
        using (var host = new Loaded(client: true))
        {
            var world = host.Client.World;
            // Places a dome marker at the origin, stamped with the client's current clock; one
            // frame lets the client turn it into a dome.
            WolfHost.Marker(world, float3.zero, DomeSettings.Normalize(25, 1.5f, 0.6f), WolfHost.Clock(world));
            host.Frame();
            var dome = Assert.Single(WolfHost.Domes);
            world.Dispose();
            // Disposing the client world must leave the dome object reading false.
            Assert.False(dome);
        }
    }

    [Fact]
    public void S4_CreatureHealthBonusScalesTheGlobalMaxHealthModifier()
    {
        // Reads the global max health modifier as seen through a new ServerGameSettings once the
        // plugin is loaded.
        static float Modifier() => (float)new ServerGameSettings().ToStruct().UnitModifiers_Global.MaxHealthModifier;
        using (new Loaded())
            Assert.Equal(1f, Modifier());
        // A bonus of 50 percent turns the default modifier of 1 into 1.5.
        using (new Loaded(false, "Combate/BonusVidaMonstrosPercentual=50"))
            Assert.Equal(1.5f, Modifier());
    }
}
