// Stand-in for the engine's double-precision math (Brutal.Numerics) and the game's Double3Ex: real
// vector and quaternion math, quaternions in System.Numerics conventions.
using System.Numerics;

namespace Brutal.Numerics
{
    public readonly record struct double3(double X, double Y, double Z)
    {
        public static double3 Zero => default;
        public static double3 UnitX => new(1, 0, 0);
        public static double3 UnitZ => new(0, 0, 1);

        public static double3 operator +(double3 a, double3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static double3 operator -(double3 a, double3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static double3 Normalize(double3 v)
        {
            double length = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            return new(v.X / length, v.Y / length, v.Z / length);
        }

        public Vector3 ToBepu() => new((float)X, (float)Y, (float)Z);
    }

    public readonly record struct doubleQuat(double X, double Y, double Z, double W)
    {
        public static doubleQuat Identity => new(0, 0, 0, 1);

        /// <summary>A turn of <paramref name="angle"/> radians about the unit <paramref name="axis"/>.</summary>
        public static doubleQuat CreateFromAxisAngle(double3 axis, double angle)
        {
            double s = Math.Sin(angle / 2);
            return new(axis.X * s, axis.Y * s, axis.Z * s, Math.Cos(angle / 2));
        }

        /// <summary>The rotation <paramref name="a"/> followed by <paramref name="b"/>.</summary>
        public static doubleQuat Concatenate(doubleQuat a, doubleQuat b) => new(
            b.W * a.X + b.X * a.W + b.Y * a.Z - b.Z * a.Y,
            b.W * a.Y - b.X * a.Z + b.Y * a.W + b.Z * a.X,
            b.W * a.Z + b.X * a.Y - b.Y * a.X + b.Z * a.W,
            b.W * a.W - b.X * a.X - b.Y * a.Y - b.Z * a.Z);

        public static doubleQuat Inverse(doubleQuat q)
        {
            double n = q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W;
            return new(-q.X / n, -q.Y / n, -q.Z / n, q.W / n);
        }

        public Quaternion ToBepu() => new((float)X, (float)Y, (float)Z, (float)W);
    }
}

namespace KSA
{
    using Brutal.Numerics;

    public static class Double3Ex
    {
        /// <summary><paramref name="v"/> rotated by the unit quaternion <paramref name="q"/>.</summary>
        public static double3 Transform(this double3 v, doubleQuat q)
        {
            // v + 2w (u x v) + 2 u x (u x v), with u the vector part of q.
            double tx = 2 * (q.Y * v.Z - q.Z * v.Y), ty = 2 * (q.Z * v.X - q.X * v.Z), tz = 2 * (q.X * v.Y - q.Y * v.X);
            return new(v.X + q.W * tx + (q.Y * tz - q.Z * ty),
                v.Y + q.W * ty + (q.Z * tx - q.X * tz),
                v.Z + q.W * tz + (q.X * ty - q.Y * tx));
        }
    }
}
