// Stand-in for Unity.Mathematics: the vector, matrix and quaternion types and the math functions
// that src/ calls, with the conversions to and from the engine's Vector3, Quaternion and
// Matrix4x4. Matrices are column-major as in Unity (c3 holds the translation).
using System;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float3 zero => default;

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);

        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    public struct float4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float3 xyz => new float3(x, y, z);
    }

    public struct quaternion
    {
        public float4 value;

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public quaternion(float4 value)
        {
            this.value = value;
        }

        public static quaternion identity => new quaternion(0f, 0f, 0f, 1f);

        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);
    }

    public struct float3x3
    {
        public float3 c0;
        public float3 c1;
        public float3 c2;

        public float3x3(float3 c0, float3 c1, float3 c2)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
        }

        /// <summary>
        /// The rotation matrix of a unit quaternion: its columns are the rotated X, Y and Z axes.
        /// </summary>
        public float3x3(quaternion q)
        {
            c0 = math.mul(q, new float3(1f, 0f, 0f));
            c1 = math.mul(q, new float3(0f, 1f, 0f));
            c2 = math.mul(q, new float3(0f, 0f, 1f));
        }

        /// <summary>
        /// The upper-left 3x3 block, which drops the translation.
        /// </summary>
        public float3x3(float4x4 m)
        {
            c0 = m.c0.xyz;
            c1 = m.c1.xyz;
            c2 = m.c2.xyz;
        }
    }

    public struct float4x4
    {
        public float4 c0;
        public float4 c1;
        public float4 c2;
        public float4 c3;

        // System.Numerics keeps row vectors, so its rows are Unity's columns.
        public static implicit operator float4x4(UnityEngine.Matrix4x4 m) => new float4x4
        {
            c0 = new float4(m.n.M11, m.n.M12, m.n.M13, m.n.M14),
            c1 = new float4(m.n.M21, m.n.M22, m.n.M23, m.n.M24),
            c2 = new float4(m.n.M31, m.n.M32, m.n.M33, m.n.M34),
            c3 = new float4(m.n.M41, m.n.M42, m.n.M43, m.n.M44),
        };
    }

    public static class math
    {
        public static float abs(float x) => Math.Abs(x);
        public static float max(float a, float b) => Math.Max(a, b);
        public static int max(int a, int b) => Math.Max(a, b);
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float rsqrt(float x) => 1f / MathF.Sqrt(x);
        public static float saturate(float x) => Math.Clamp(x, 0f, 1f);
        public static float lerp(float a, float b, float t) => a + (b - a) * t;

        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float3 v) => MathF.Sqrt(dot(v, v));
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float3 normalize(float3 v) => v * rsqrt(dot(v, v));

        public static float4 normalize(float4 v)
        {
            float s = rsqrt(dot(v, v));
            return new float4(v.x * s, v.y * s, v.z * s, v.w * s);
        }

        /// <summary>
        /// A vector too short to have a direction answers defaultvalue.
        /// </summary>
        public static float3 normalizesafe(float3 v, float3 defaultvalue = default)
        {
            float lenSq = dot(v, v);
            // Anything up to a squared length of 1e-35 counts as zero here, unlike
            // Unity.Mathematics, which falls back to defaultvalue only when the squared length is
            // not above the smallest normal float, about 1.18e-38.
            return lenSq > 1e-35f ? v * rsqrt(lenSq) : defaultvalue;
        }

        public static quaternion normalizesafe(quaternion q, quaternion defaultvalue)
        {
            float lenSq = dot(q.value, q.value);
            // Same 1e-35 cut on the squared length of all four components, where Unity.Mathematics
            // uses the smallest normal float.
            return lenSq > 1e-35f ? new quaternion(normalize(q.value)) : defaultvalue;
        }

        // The engine's Quaternion does the arithmetic, through the implicit conversions.
        public static quaternion mul(quaternion a, quaternion b) => (UnityEngine.Quaternion)a * b;
        public static float3 mul(quaternion q, float3 v) => (UnityEngine.Quaternion)q * (UnityEngine.Vector3)v;

        public static quaternion inverse(quaternion q) => UnityEngine.Quaternion.Inverse(q);

        public static float3 mul(float3x3 m, float3 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z;
        public static float3x3 mul(float3x3 a, float3x3 b) => new float3x3(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2));

        public static float determinant(float3x3 m) => dot(m.c0, cross(m.c1, m.c2));

        /// <summary>
        /// The rows of the inverse are the cross products of column pairs over the determinant.
        /// </summary>
        public static float3x3 inverse(float3x3 m)
        {
            float3 r0 = cross(m.c1, m.c2);
            float3 r1 = cross(m.c2, m.c0);
            float3 r2 = cross(m.c0, m.c1);
            float invDet = 1f / dot(m.c0, r0);
            return new float3x3(
                new float3(r0.x, r1.x, r2.x) * invDet,
                new float3(r0.y, r1.y, r2.y) * invDet,
                new float3(r0.z, r1.z, r2.z) * invDet);
        }
    }
}
