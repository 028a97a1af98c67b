// Stand-in for the engine's numerics library, written for this project from the mod's call sites.
// It is not the engine's code: only the vector types and operators that the project uses.
using System.Globalization;

namespace Brutal.Numerics;

public struct float2(float x, float y) : IEquatable<float2>
{
    public float X = x, Y = y;

    public static float2 operator +(float2 a, float2 b) => new(a.X + b.X, a.Y + b.Y);
    public static float2 operator -(float2 a, float2 b) => new(a.X - b.X, a.Y - b.Y);
    public static float2 operator *(float2 a, float s) => new(a.X * s, a.Y * s);
    public bool Equals(float2 other) => X.Equals(other.X) && Y.Equals(other.Y);
    public override bool Equals(object? obj) => obj is float2 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X:0.##}, {Y:0.##})");
}

public struct float3 : IEquatable<float3>
{
    public float X, Y, Z;
    public float3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float3(float all) { X = Y = Z = all; }

    public bool Equals(float3 other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    public override bool Equals(object? obj) => obj is float3 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z})");
}

public struct float4(float x, float y, float z, float w)
{
    public float X = x, Y = y, Z = z, W = w;
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z}, {W})");
}

public struct int2(int x, int y) : IEquatable<int2>
{
    public int X = x, Y = y;
    public bool Equals(int2 other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is int2 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct byte4(byte x, byte y, byte z, byte w)
{
    public byte X = x, Y = y, Z = z, W = w;
    public override string ToString() => $"({X}, {Y}, {Z}, {W})";
}

public struct double3(double x, double y, double z) : IEquatable<double3>
{
    public double X = x, Y = y, Z = z;

    /// <summary>The XYZ swizzle: the vector itself.</summary>
    public readonly double3 XYZ => this;

    public static double3 operator +(double3 a, double3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static double3 operator -(double3 a, double3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static double3 operator -(double3 a) => new(-a.X, -a.Y, -a.Z);
    public static double3 operator *(double3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static double3 operator /(double3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);

    public static double Dot(double3 a, double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static double3 Cross(double3 a, double3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double3 Normalize(double3 a) => a / a.Length();
    public readonly double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);

    public bool Equals(double3 other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    public override bool Equals(object? obj) => obj is double3 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z})");
}

public struct double4(double x, double y, double z, double w)
{
    public double X = x, Y = y, Z = z, W = w;
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z}, {W})");
}

/// <summary>A 3x3 matrix of doubles, stored by rows; <c>m * v</c> is the usual column-vector product.</summary>
public struct double3x3(double3 row0, double3 row1, double3 row2)
{
    public double3 Row0 = row0, Row1 = row1, Row2 = row2;

    public static double3x3 Identity => new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));

    /// <summary>Rotation by <paramref name="radians"/> about the Z axis (counter-clockwise seen from +Z).</summary>
    public static double3x3 RotationZ(double radians)
    {
        double c = Math.Cos(radians), s = Math.Sin(radians);
        return new(new(c, -s, 0), new(s, c, 0), new(0, 0, 1));
    }

    public static double3 operator *(double3x3 m, double3 v) =>
        new(double3.Dot(m.Row0, v), double3.Dot(m.Row1, v), double3.Dot(m.Row2, v));
}

public static class VectorMath
{
    public static double Length(double3 v) => v.Length();
    public static float Length(float2 v) => MathF.Sqrt(v.X * v.X + v.Y * v.Y);
}
