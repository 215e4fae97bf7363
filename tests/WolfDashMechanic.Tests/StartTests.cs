using ProjectM;
using Xunit;

namespace WolfDashMechanic.Tests;

public class StartTests
{
    [Fact]
    public void S1_ServerLoadBindsConfigInstallsHooksAndLogsTheStartLines()
    {
        using var host = new Loaded();
        var file = File.ReadAllText(Path.Combine(host.ConfigFolder, Plugin.Id + ".cfg"));
        Assert.Contains("[Diagnostico]", file);
        Assert.Contains("DanoPercentual = 25", file);
        Assert.Contains(host.Log, line => line.Contains("Lobo da dungeon ativo em ev11:loboalfa"));
        Assert.Contains(host.Log, line => line.Contains("Atributos dos chefes"));
        Assert.Contains(host.Log, line => line.Contains("Raio dos Paladinos"));
        Assert.True(host.RunUntil(() => host.Logged("CHEFE_DUNGEON_REGISTRADO grupo=ev11:loboalfa")));
    }

    [Fact]
    public void S2_ClientLoadRegistersThePanelAndBindsNoConfig()
    {
        using var host = new Loaded(client: true);
        Assert.True(host.Logged("Apresentação local de domos carregada."));
        Assert.False(File.Exists(Path.Combine(host.ConfigFolder, Plugin.Id + ".cfg")));
    }
}
