/*
 * Maps a pair of group and cast identifiers to a dash stage, and names defensive abilities by
 * identifier. A stage records the dash type, which segment it is, how many segments the dash has,
 * and the prefab to spawn. Only a dash's last segment uses FinalDash.
 */
namespace WolfDashMechanic;

internal readonly record struct DashStage(DashType Type, int Segment, int Count, int SpawnPrefab);

internal static class DashCatalog
{
    internal const int Wolf = -1905691330, Dash = 81963686, FinalDash = -2129505691, HowlSequence = -512646553;

    internal static bool TryGetStage(int group, int cast, out DashStage stage)
    {
        stage = (group, cast) switch
        {
            (920051497, -1890193977) => new(DashType.Single, 1, 1, Dash),
            (280173050, 1616317869) => new(DashType.Double, 1, 2, Dash),
            (280173050, -1029129774) => new(DashType.Double, 2, 2, FinalDash),
            (-1161539168, 1616317869) => new(DashType.Triple, 1, 3, Dash),
            (-1161539168, -1171511121) => new(DashType.Triple, 2, 3, Dash),
            (-1161539168, -1029129774) => new(DashType.Triple, 3, 3, FinalDash),
            _ => default
        };

        // Unmatched pairs fall to default, whose Count is 0, so a zero count means no stage. For
        // example, cast -1029129774 under group 280173050 gives Double segment 2 of 2.
        return stage.Count is not 0;
    }

    internal static readonly IReadOnlyDictionary<int, string> Defenses = new Dictionary<int, string>
    {
        [154981615] = "Blood Rite",
        [-755938348] = "Discharge",
        [685701454] = "Cold Snap",
        [-844883320] = "Mist Trance",
        [-352442632] = "Chaos Barrier",
        [-146943441] = "Frost Barrier",
        [463497101] = "Ward of the Damned"
    };
}

internal enum DashType { Single, Double, Triple }
