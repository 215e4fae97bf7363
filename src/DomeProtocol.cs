/*
 * Packs dome settings and spawn time into a networked marker's LifeTime and Rotation. On the
 * client it unpacks them again, along with the marker's current phase within a 32-second clock
 * cycle.
 */
using ProjectM;
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace WolfDashMechanic;

// Raio vai no LifeTime; tempos e relogio vao no quaternion da sequencia networked, com x >= 0 para resolver q/-q.
internal static class DomeProtocol
{
    internal const int NetworkedSequencePrefab = 651179295;
    internal const int ElectricDomeSequence = 1560723347;
    private const double ClockPeriod = 32d;

    /// <summary>
    /// Radius 12.25 gives 49, then (49 + 0.25) / 100 + 3 = 3.4925; TryDecode rounds (3.4925 − 3) ×
    /// 100 back to 49.
    /// </summary>
    internal static float EncodeRadius(float radius) =>
        3f + (MathF.Round(radius * 4f) + 0.25f) / 100f;

    internal static bool TryDecode(float lifetime, quaternion rotation, out DomeSettings settings)
    {
        settings = default;
        if (!float.IsFinite(lifetime) || !math.all(math.isfinite(rotation.value))) return false;
        var signed = rotation.value.x < 0f ? -rotation.value : rotation.value;
        var radiusCode = (int)MathF.Round((lifetime - 3f) * 100f);
        var expansionCode = (int)MathF.Round(signed.x * 100f);
        var holdCode = (int)MathF.Round(signed.y * 100f);
        // These code ranges match what DomeSettings.Normalize can produce.
        if (radiusCode is < 4 or > 200 || expansionCode is < 2 or > 40 || holdCode is < 0 or > 20)
            return false;
        settings = new(radiusCode / 4f, expansionCode / 20f, holdCode / 20f);
        return true;
    }

    internal static quaternion EncodeTiming(DomeSettings settings, double time)
    {
        // Expansion 0.6 gives x = 0.12 and hold 0.3 gives y = 0.06. z and w share the remaining
        // length, so the quaternion stays unit length.
        var x = MathF.Round(settings.Expansion * 20f) / 100f;
        var y = MathF.Round(settings.Hold * 20f) / 100f;
        var zwLength = math.sqrt(1f - x * x - y * y);
        // One 32-second clock period maps to a full turn, at π/16 rad per second.
        var angle = (float)(Wrap(time) * (Math.PI / 16d));
        return new(x, y, zwLength * math.sin(angle), zwLength * math.cos(angle));
    }

    internal static double Elapsed(double now, quaternion rotation)
    {
        var signed = rotation.value.x < 0f ? -rotation.value : rotation.value;
        var written = Wrap(Math.Atan2(signed.z, signed.w) * (16d / Math.PI));
        var elapsed = Wrap(now - written);
        // Pacote lento pode cruzar a borda do relogio; o menor caminho circular evita um periodo inteiro falso.
        return elapsed > ClockPeriod / 2d ? elapsed - ClockPeriod : elapsed;
    }

    /// <summary>
    /// Maps any value into [0, 32): −1 gives 31.
    /// </summary>
    private static double Wrap(double time) => (time % ClockPeriod + ClockPeriod) % ClockPeriod;

    /// <summary>
    /// Uses the world's elapsed time when no positive, finite server time is available.
    /// </summary>
    internal static double ReadClock(World world, EntityQuery timeQuery) =>
        timeQuery.TryGetSingleton<ServerTime>(out var serverTime) &&
        double.IsFinite(serverTime.TimeOnServer) && serverTime.TimeOnServer > 0
            ? serverTime.TimeOnServer
            : world.Time.ElapsedTime;
}
