using WolfDashMechanic;
using Xunit;

namespace WolfDashMechanic.Tests;

public class DashCatalogTests
{
    [Fact]
    public void KnownPairsNameTheirStageAndUnknownPairsNone()
    {
        Assert.True(DashCatalog.TryGetStage(280173050, -1029129774, out var stage));
        Assert.Equal(new DashStage(DashType.Double, 2, 2, DashCatalog.FinalDash), stage);
        Assert.True(DashCatalog.TryGetStage(-1161539168, -1029129774, out stage));
        Assert.Equal(DashType.Triple, stage.Type);
        Assert.False(DashCatalog.TryGetStage(920051497, 1616317869, out _));
    }
}
