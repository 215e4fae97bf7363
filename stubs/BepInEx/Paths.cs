// Stand-in for the mod loader's BepInEx.Paths: the process name and config folder, both set by the host (not the real BepInEx).
using System;
using System.Diagnostics;
using System.IO;

namespace BepInEx;

public static partial class Paths
{
    // The plug-in branches on this: "VRisingServer" or "VRising".
    public static string ProcessName { get; set; } = Process.GetCurrentProcess().ProcessName;
    public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
}
