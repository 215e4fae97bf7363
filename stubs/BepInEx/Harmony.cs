// Stand-in for the one member of the mod loader's Harmony that Lib.Harmony lacks: UnpatchSelf (not the real BepInEx).
namespace HarmonyLib;

public static partial class UnpatchSelfExtension
{
    // Removes only the patches made under this instance's id.
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
