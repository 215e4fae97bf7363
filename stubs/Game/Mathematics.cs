// Stand-in for the engine's Unity.Mathematics: small vector, quaternion and math types with real float math (not the real library).
using System;
using System.Globalization;

namespace Unity.Mathematics;

public partial struct float2 : IEquatable<float2>
{
    public float x, y;
    public float2(float x, float y) { this.x = x; this.y = y; }
    public float2(float v) : this(v, v) { }
    public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);
    public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);
    public static float2 operator *(float2 a, float2 b) => new(a.x * b.x, a.y * b.y);
    public static float2 operator /(float2 a, float2 b) => new(a.x / b.x, a.y / b.y);
    public static float2 operator +(float2 a, float b) => new(a.x + b, a.y + b);
    public static float2 operator -(float2 a, float b) => new(a.x - b, a.y - b);
    public static float2 operator *(float2 a, float b) => new(a.x * b, a.y * b);
    public static float2 operator *(float a, float2 b) => b * a;
    public static float2 operator /(float2 a, float b) => new(a.x / b, a.y / b);
    public static float2 operator -(float2 a) => new(-a.x, -a.y);
    public static bool2 operator ==(float2 a, float2 b) => new(a.x == b.x, a.y == b.y);
    public static bool2 operator !=(float2 a, float2 b) => new(a.x != b.x, a.y != b.y);
    public static explicit operator int2(float2 v) => new((int)v.x, (int)v.y);
    public bool Equals(float2 o) => x.Equals(o.x) && y.Equals(o.y);
    public override bool Equals(object o) => o is float2 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    /// <summary>
    /// Formats through math.Text with the invariant culture, as do the float3, float4 and
    /// quaternion ToString below. Unity.Mathematics formats with the current culture instead. So in
    /// this stub the decimal separator is always a point, whatever the machine's locale.
    /// </summary>
    public override string ToString() => $"float2({math.Text(x)}, {math.Text(y)})";
}

public partial struct float3 : IEquatable<float3>
{
    public float x, y, z;
    public static readonly float3 zero = default;
    public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public float2 xz => new(x, z);
    public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static float3 operator *(float3 a, float3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float3 operator /(float3 a, float3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
    public static float3 operator +(float3 a, float b) => new(a.x + b, a.y + b, a.z + b);
    public static float3 operator -(float3 a, float b) => new(a.x - b, a.y - b, a.z - b);
    public static float3 operator *(float3 a, float b) => new(a.x * b, a.y * b, a.z * b);
    public static float3 operator *(float a, float3 b) => b * a;
    public static float3 operator /(float3 a, float b) => new(a.x / b, a.y / b, a.z / b);
    public static float3 operator -(float3 a) => new(-a.x, -a.y, -a.z);
    public static bool3 operator ==(float3 a, float3 b) => new(a.x == b.x, a.y == b.y, a.z == b.z);
    public static bool3 operator !=(float3 a, float3 b) => new(a.x != b.x, a.y != b.y, a.z != b.z);
    public bool Equals(float3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
    public override bool Equals(object o) => o is float3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => $"float3({math.Text(x)}, {math.Text(y)}, {math.Text(z)})";
}

public partial struct float4 : IEquatable<float4>
{
    public float x, y, z, w;
    public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public float4(float3 xyz, float w) : this(xyz.x, xyz.y, xyz.z, w) { }
    public float3 xyz => new(x, y, z);
    public static float4 operator -(float4 a) => new(-a.x, -a.y, -a.z, -a.w);
    public bool Equals(float4 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
    public override bool Equals(object o) => o is float4 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override string ToString() => $"float4({math.Text(x)}, {math.Text(y)}, {math.Text(z)}, {math.Text(w)})";
}

public partial struct int2 : IEquatable<int2>
{
    public int x, y;
    public int2(int x, int y) { this.x = x; this.y = y; }
    public int2(int v) : this(v, v) { }
    public static int2 operator +(int2 a, int2 b) => new(a.x + b.x, a.y + b.y);
    public static int2 operator -(int2 a, int2 b) => new(a.x - b.x, a.y - b.y);
    public static int2 operator +(int2 a, int b) => new(a.x + b, a.y + b);
    public static int2 operator -(int2 a, int b) => new(a.x - b, a.y - b);
    public static bool2 operator ==(int2 a, int2 b) => new(a.x == b.x, a.y == b.y);
    public static bool2 operator !=(int2 a, int2 b) => new(a.x != b.x, a.y != b.y);
    public bool Equals(int2 o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is int2 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"int2({x}, {y})";
}

public partial struct bool2 { public bool x, y; public bool2(bool x, bool y) { this.x = x; this.y = y; } }
public partial struct bool3 { public bool x, y, z; public bool3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; } }
public partial struct bool4
{
    public bool x, y, z, w;
    public bool4(bool x, bool y, bool z, bool w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

// 16-bit float, stored through System.Half so the rounding and range (max 65504) are real.
public partial struct half
{
    public ushort value;
    public static explicit operator half(float f) => new() { value = BitConverter.HalfToUInt16Bits((Half)f) };
    public static explicit operator float(half h) => (float)BitConverter.UInt16BitsToHalf(h.value);
    public override string ToString() => ((float)this).ToString(CultureInfo.InvariantCulture);
}

// Unit quaternion; value holds (x, y, z, w) with w the scalar part.
public partial struct quaternion : IEquatable<quaternion>
{
    public float4 value;
    public static readonly quaternion identity = new(0f, 0f, 0f, 1f);
    public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
    public quaternion(float4 value) { this.value = value; }

    public static quaternion RotateY(float angle) => new(0f, MathF.Sin(angle * 0.5f), 0f, MathF.Cos(angle * 0.5f));

    // Rotation that turns +Z onto forward and keeps +Y as close to up as possible; identity when
    // forward is zero or parallel to up.
    public static quaternion LookRotationSafe(float3 forward, float3 up)
    {
        float fl = math.lengthsq(forward);
        if (!(fl > 1e-12f) || !math.isfinite(fl)) return identity;
        float3 f = forward / MathF.Sqrt(fl);
        float3 r = math.cross(up, f);
        float rl = math.lengthsq(r);
        if (!(rl > 1e-12f) || !math.isfinite(rl)) return identity;
        r /= MathF.Sqrt(rl);
        float3 u = math.cross(f, r);
        // Rotation matrix with columns r, u, f.
        float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
        float trace = m00 + m11 + m22, s;
        quaternion q;
        if (trace > 0f) { s = MathF.Sqrt(trace + 1f) * 2f; q = new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
        else if (m00 > m11 && m00 > m22) { s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f; q = new(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
        else if (m11 > m22) { s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f; q = new((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
        else { s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f; q = new((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
        return q;
    }

    public bool Equals(quaternion o) => value.Equals(o.value);
    public override bool Equals(object o) => o is quaternion v && Equals(v);
    public override int GetHashCode() => value.GetHashCode();
    public override string ToString() => $"quaternion({math.Text(value.x)}, {math.Text(value.y)}, {math.Text(value.z)}, {math.Text(value.w)})";
}

public static partial class math
{
    public const float PI = 3.14159265358979f;

    public static float abs(float v) => MathF.Abs(v);
    public static float2 abs(float2 v) => new(MathF.Abs(v.x), MathF.Abs(v.y));
    public static float min(float a, float b) => MathF.Min(a, b);
    public static float max(float a, float b) => MathF.Max(a, b);
    public static int min(int a, int b) => Math.Min(a, b);
    public static int max(int a, int b) => Math.Max(a, b);
    public static float2 min(float2 a, float2 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y));
    public static float2 max(float2 a, float2 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y));
    public static int2 min(int2 a, int2 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
    public static int2 max(int2 a, int2 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
    public static float cmin(float2 v) => MathF.Min(v.x, v.y);
    public static float cmax(float2 v) => MathF.Max(v.x, v.y);

    public static float sqrt(float v) => MathF.Sqrt(v);
    public static float sin(float v) => MathF.Sin(v);
    public static float cos(float v) => MathF.Cos(v);
    public static void sincos(float v, out float s, out float c) { s = MathF.Sin(v); c = MathF.Cos(v); }
    public static float atan2(float y, float x) => MathF.Atan2(y, x);
    public static float radians(float degrees) => degrees * (PI / 180f);
    public static float round(float v) => MathF.Round(v, MidpointRounding.ToEven);
    public static float ceil(float v) => MathF.Ceiling(v);
    public static float2 floor(float2 v) => new(MathF.Floor(v.x), MathF.Floor(v.y));
    public static float saturate(float v) => Math.Clamp(v, 0f, 1f);
    public static double saturate(double v) => Math.Clamp(v, 0d, 1d);
    public static float lerp(float a, float b, float t) => a + (b - a) * t;
    public static float2 lerp(float2 a, float2 b, float t) => a + (b - a) * t;
    public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;

    public static bool isfinite(float v) => float.IsFinite(v);
    public static bool3 isfinite(float3 v) => new(float.IsFinite(v.x), float.IsFinite(v.y), float.IsFinite(v.z));
    public static bool4 isfinite(float4 v) => new(float.IsFinite(v.x), float.IsFinite(v.y), float.IsFinite(v.z), float.IsFinite(v.w));
    public static bool all(bool2 v) => v.x && v.y;
    public static bool all(bool3 v) => v.x && v.y && v.z;
    public static bool all(bool4 v) => v.x && v.y && v.z && v.w;
    public static bool any(bool3 v) => v.x || v.y || v.z;

    public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
    public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float3 cross(float3 a, float3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float lengthsq(float2 v) => dot(v, v);
    public static float lengthsq(float3 v) => dot(v, v);
    public static float distancesq(float2 a, float2 b) => lengthsq(b - a);
    public static float distancesq(float3 a, float3 b) => lengthsq(b - a);
    public static float distance(float2 a, float2 b) => MathF.Sqrt(distancesq(a, b));
    public static float distance(float3 a, float3 b) => MathF.Sqrt(distancesq(a, b));
    // Unit vector, or defaultValue when v is too short (or not finite) to normalize.
    public static float2 normalizesafe(float2 v, float2 defaultValue = default)
    {
        // In this stub, a squared length at or under 1e-12, or one that is not finite, gives
        // defaultValue; the float3 overload below does the same. Unity.Mathematics falls back only
        // when the squared length is at or below the smallest normal float. So a vector of length
        // 1e-7, whose squared length is 1e-14, comes back as defaultValue here but is normalized
        // by Unity.
        float l = lengthsq(v);
        return l > 1e-12f && float.IsFinite(l) ? v / MathF.Sqrt(l) : defaultValue;
    }
    public static float3 normalizesafe(float3 v, float3 defaultValue = default)
    {
        float l = lengthsq(v);
        return l > 1e-12f && float.IsFinite(l) ? v / MathF.Sqrt(l) : defaultValue;
    }
    public static float3 up() => new(0f, 1f, 0f);

    // Hamilton product: the result applies b first, then a.
    public static quaternion mul(quaternion a, quaternion b)
    {
        float4 p = a.value, q = b.value;
        return new(p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                   p.w * q.y - p.x * q.z + p.y * q.w + p.z * q.x,
                   p.w * q.z + p.x * q.y - p.y * q.x + p.z * q.w,
                   p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
    }
    public static float3 mul(quaternion q, float3 v)
    {
        float3 u = q.value.xyz, t = 2f * cross(u, v);
        return v + q.value.w * t + cross(u, t);
    }
    public static float3 rotate(quaternion q, float3 v) => mul(q, v);

    // Invariant "1.5f"-style text for the ToString of the vector types.
    internal static string Text(float v) => v.ToString(CultureInfo.InvariantCulture) + "f";
}
