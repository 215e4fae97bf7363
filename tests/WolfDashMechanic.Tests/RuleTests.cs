/*
 * Checks two rules directly, with no plugin loaded: the dash catalog's lookup by ability group and
 * cast, and the dome marker codec, which packs the radius into a lifetime and the settings plus a
 * start time into a rotation. Each test gets its own server World, which is disposed after it.
 */
using ProjectM;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace WolfDashMechanic.Tests;

// Rules that the files of the first build hold on their own, each through the file's own entry point.
public sealed class RuleTests : IDisposable
{
    readonly World world = new("Server");
    EntityManager Manager => world.EntityManager;

    public void Dispose() => world.Dispose();

    [Fact]
    public void DashStagesAreKeyedByGroupAndCast()
    {
        Assert.True(DashCatalog.TryGetStage(280173050, -1029129774, out var stage));
        Assert.Equal(new DashStage(DashType.Double, 2, 2, DashCatalog.FinalDash), stage);
        Assert.True(DashCatalog.TryGetStage(-1161539168, -1029129774, out stage));
        Assert.Equal(DashType.Triple, stage.Type);
        Assert.False(DashCatalog.TryGetStage(920051497, 1616317869, out _));
    }

    [Fact]
    public void DomeMarkerKeepsItsSettingsAndClockAcrossThe32SecondWrap()
    {
        var settings = DomeSettings.Normalize(12.3f, 0.07f, float.NaN);
        Assert.Equal(new DomeSettings(12.25f, 0.1f, 0.3f), settings);
        var lifetime = DomeProtocol.EncodeRadius(settings.Radius);
        var rotation = DomeProtocol.EncodeTiming(settings, 95.9);
        // Negating every component of a quaternion gives the same rotation, so decoding must
        // accept either sign.
        var flipped = new quaternion(-rotation.value);
        foreach (var sent in new[] { rotation, flipped })
        {
            Assert.True(DomeProtocol.TryDecode(lifetime, sent, out var decoded));
            Assert.Equal(settings, decoded);
            Assert.Equal(0.3, DomeProtocol.Elapsed(96.2, sent), 3);
            // The timing is encoded at 95.9, and times are compared modulo 32: 96.2 − 95.9 = 0.3,
            // and 0.2 − 31.9 + 32 = 0.3. Likewise 31.5 − 31.9 = −0.4, a moment before the start.
            Assert.Equal(0.3, DomeProtocol.Elapsed(0.2, sent), 3);
            Assert.Equal(-0.4, DomeProtocol.Elapsed(31.5, sent), 3);
        }
        // A lifetime of 3 and an identity rotation are each rejected as dome markers.
        Assert.False(DomeProtocol.TryDecode(3f, rotation, out _));
        Assert.False(DomeProtocol.TryDecode(lifetime, quaternion.identity, out _));
    }
}
