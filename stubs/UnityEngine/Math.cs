// Stand-in for the Unity engine: vectors, rotations, bounds, colours and Mathf (degrees, Y up, Z forward).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public void Normalize()
        {
            float length = magnitude;
            this = length > 1e-5f ? this * (1f / length) : zero;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        internal static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public readonly struct Quaternion
    {
        private readonly float x, y, z, w;

        private Quaternion(float x, float y, float z, float w)
        {
            (this.x, this.y, this.z, this.w) = (x, y, z, w);
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        // As in Unity: z degrees around the z axis, then x around x, then y around y.
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * MathF.PI / 360f;
            float sin = MathF.Sin(half);
            return new Quaternion(ax * sin, ay * sin, az * sin, MathF.Cos(half));
        }

        internal static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Bounds
    {
        internal Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; private set; }
        public Vector3 extents { get; private set; }

        public void Encapsulate(Bounds other)
        {
            Vector3 a = center - extents, b = center + extents, c = other.center - other.extents, d = other.center + other.extents;
            Vector3 min = new(MathF.Min(a.x, c.x), MathF.Min(a.y, c.y), MathF.Min(a.z, c.z));
            Vector3 max = new(MathF.Max(b.x, d.x), MathF.Max(b.y, d.y), MathF.Max(b.z, d.z));
            center = (min + max) * 0.5f;
            extents = (max - min) * 0.5f;
        }
    }

    public readonly struct Color
    {
        private readonly float r, g, b, a;

        public Color(float r, float g, float b)
        {
            (this.r, this.g, this.b, a) = (r, g, b, 1f);
        }

        public static Color white => new(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        /// <summary>
        /// Math.Clamp throws ArgumentException when min is greater than max; Unity's Mathf.Clamp
        /// never throws.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Abs(float f) => MathF.Abs(f);
    }
}
