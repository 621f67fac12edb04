// Stand-in for UnityEngine's value types that src/ and its callers use: Vector3, Quaternion,
// Matrix4x4, Mathf, and AnimationCurve with Keyframe. System.Numerics does the arithmetic.
using System;
using Num = System.Numerics;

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

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Compares exactly, unlike Unity, whose == counts two vectors as equal when their
        /// difference is shorter than 1e-5.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3})";

        internal Num.Vector3 ToNumerics() => new Num.Vector3(x, y, z);
        internal static Vector3 FromNumerics(Num.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    /// <summary>
    /// Has no == operator here, unlike Unity, whose == treats two rotations as equal when their dot
    /// product is within a small tolerance of 1.
    /// </summary>
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// A turn of angle degrees about axis.
        /// </summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            FromNumerics(Num.Quaternion.CreateFromAxisAngle(Num.Vector3.Normalize(axis.ToNumerics()), angle * MathF.PI / 180f));

        public static Quaternion Inverse(Quaternion rotation) => FromNumerics(Num.Quaternion.Inverse(rotation.ToNumerics()));

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => FromNumerics(lhs.ToNumerics() * rhs.ToNumerics());
        public static Vector3 operator *(Quaternion rotation, Vector3 point) =>
            Vector3.FromNumerics(Num.Vector3.Transform(point.ToNumerics(), rotation.ToNumerics()));

        internal Num.Quaternion ToNumerics() => new Num.Quaternion(x, y, z, w);
        internal static Quaternion FromNumerics(Num.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    }

    /// <summary>
    /// Holds a System.Numerics matrix, which keeps row vectors: its rows are this matrix's columns.
    /// </summary>
    public struct Matrix4x4
    {
        internal Num.Matrix4x4 n;

        internal Matrix4x4(Num.Matrix4x4 n)
        {
            this.n = n;
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>
    /// Interpolates linearly between keys, which must be given in time order, and holds the end
    /// values outside them.
    /// </summary>
    public class AnimationCurve
    {
        private readonly Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = keys ?? Array.Empty<Keyframe>();
        }

        public int length => m_Keys.Length;

        /// <summary>
        /// Linear between keys, unlike Unity, which evaluates Hermite segments from the keys'
        /// tangents; Keyframe(time, value) sets those tangents to 0 there, so Unity's curve eases
        /// in and out between keys.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0)
            {
                return 0f;
            }

            if (time <= m_Keys[0].time)
            {
                return m_Keys[0].value;
            }

            for (int i = 1; i < m_Keys.Length; i++)
            {
                Keyframe a = m_Keys[i - 1];
                Keyframe b = m_Keys[i];
                if (time <= b.time)
                {
                    float t = b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f;
                    return a.value + (b.value - a.value) * t;
                }
            }

            return m_Keys[m_Keys.Length - 1].value;
        }
    }
}
