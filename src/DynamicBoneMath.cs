/*
 * Provides the geometry shared by the read jobs and the simulation: affine transforms from
 * column-major matrices, scale extraction, a shortest-arc rotation between two directions, and
 * collision projection for spheres and capsules. Collide picks the shape and side from the
 * collider data and edits the particle position in place through a ref. The outside routines push
 * a penetrating particle out to the combined radius, and the inside routines pull a particle back
 * once it leaves the shrunk radius. Nothing here keeps state, so every call depends only on its
 * arguments.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Mathematics;

namespace DynamicBoneBurst
{
    public static class DynamicBoneMath
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ExtractAbsLossyScaleX(in float4x4 localToWorld, quaternion worldRotation)
        {
            // Rotating unit X gives the unscaled world direction of the local X axis; the matrix's
            // first column is that direction times the X scale, so their dot product is the scale.
            // With identity rotation and column (2,0,0) the result is 2; a mirrored column
            // (-2,0,0) also gives 2 after the abs.
            float3 worldRight = math.mul(worldRotation, new float3(1f, 0f, 0f));
            return math.abs(math.dot(worldRight, localToWorld.c0.xyz));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 TransformPoint(in float4x4 localToWorld, float3 localPoint)
        {
            // Columns 0 to 2 are the basis and column 3 is the translation; the bottom row is
            // ignored, so the matrix is treated as affine.
            return localToWorld.c0.xyz * localPoint.x
                + localToWorld.c1.xyz * localPoint.y
                + localToWorld.c2.xyz * localPoint.z
                + localToWorld.c3.xyz;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 MultiplyVector(in float4x4 localToWorld, float3 localVector)
        {
            // Same as TransformPoint without translation, for offsets and directions that must not
            // be moved by the matrix's position.
            return localToWorld.c0.xyz * localVector.x
                + localToWorld.c1.xyz * localVector.y
                + localToWorld.c2.xyz * localVector.z;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static quaternion FromToRotation(float3 from, float3 to)
        {
            float aSq = math.lengthsq(from);
            float bSq = math.lengthsq(to);
            // A near-zero vector has no direction, so identity is returned instead of the NaN that
            // rsqrt of zero would spread.
            if (aSq < 1e-12f || bSq < 1e-12f)
                return quaternion.identity;

            float3 aN = from * math.rsqrt(aSq);
            float3 bN = to * math.rsqrt(bSq);
            float dot = math.dot(aN, bN);
            // Already aligned vectors need no rotation.
            if (dot >= 0.999999f)
                return quaternion.identity;

            // Opposite vectors have a zero cross product, so any axis perpendicular to the first
            // vector is taken: its cross with X, or with Y when it lies almost along X. A
            // quaternion with w of zero is a half turn about that axis.
            if (dot <= -0.999999f)
            {
                float3 axis = math.cross(new float3(1f, 0f, 0f), aN);
                if (math.lengthsq(axis) < 1e-6f)
                    axis = math.cross(new float3(0f, 1f, 0f), aN);
                axis = math.normalize(axis);
                return new quaternion(axis.x, axis.y, axis.z, 0f);
            }

            float3 cross = math.cross(aN, bN);
            // Normalizing (cross, 1 + dot) yields the rotation by the angle between the vectors.
            // From (1,0,0) to (0,1,0): cross (0,0,1), dot 0, giving (0,0,1,1)/√2, a quarter turn
            // about Z.
            return new quaternion(math.normalize(new float4(cross.x, cross.y, cross.z, 1f + dot)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Collide(in ColliderWorldData collider, ref float3 particlePosition, float particleRadius)
        {
            // Outside pushes the particle out of the collider, and any other value keeps it
            // inside.
            if (collider.IsCapsule == 0)
            {
                // Spheres use only WorldP0; WorldP1 is ignored here.
                if (collider.Bound == (byte)ColliderBound.Outside)
                    OutsideSphere(ref particlePosition, particleRadius, collider.WorldP0, collider.WorldRadius);
                else
                    InsideSphere(ref particlePosition, particleRadius, collider.WorldP0, collider.WorldRadius);
                return;
            }

            if (collider.Bound == (byte)ColliderBound.Outside)
                OutsideCapsule(ref particlePosition, particleRadius, collider.WorldP0, collider.WorldP1, collider.WorldRadius);
            else
                InsideCapsule(ref particlePosition, particleRadius, collider.WorldP0, collider.WorldP1, collider.WorldRadius);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void OutsideSphere(ref float3 particlePosition, float particleRadius, float3 sphereCenter, float sphereRadius)
        {
            // Combined radius: a sphere of radius 1 and a particle of radius 0.1 give 1.1, so a
            // particle 0.5 from the center is moved out to 1.1 along the same direction.
            float r = sphereRadius + particleRadius;
            float rSqr = r * r;
            float3 d = particlePosition - sphereCenter;
            float d2 = math.lengthsq(d);
            // A particle exactly at the center has no direction to push along and is left where it
            // is.
            if (d2 > 0f && d2 < rSqr)
            {
                float d1 = math.sqrt(d2);
                particlePosition = sphereCenter + d * (r / d1);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InsideSphere(ref float3 particlePosition, float particleRadius, float3 sphereCenter, float sphereRadius)
        {
            // The particle must fit inside, so its radius is subtracted; a particle farther than r
            // is pulled back to distance r along its own direction.
            float r = sphereRadius - particleRadius;
            float rSqr = r * r;
            float3 d = particlePosition - sphereCenter;
            float d2 = math.lengthsq(d);
            if (d2 > rSqr)
            {
                float d1 = math.sqrt(d2);
                particlePosition = sphereCenter + d * (r / d1);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void OutsideCapsule(
            ref float3 particlePosition,
            float particleRadius,
            float3 capsuleP0,
            float3 capsuleP1,
            float capsuleRadius)
        {
            float r = capsuleRadius + particleRadius;
            float rSqr = r * r;
            // c is the segment axis, and dot is the unnormalized projection of the particle onto
            // it.
            float3 c = capsuleP1 - capsuleP0;
            float3 d = particlePosition - capsuleP0;
            float dot = math.dot(d, c);
            // Projection before P0 means P0 is the nearest segment point, so the end cap is
            // handled as a sphere there.
            if (dot <= 0f)
            {
                float d2 = math.lengthsq(d);
                if (d2 > 0f && d2 < rSqr)
                {
                    float d1 = math.sqrt(d2);
                    particlePosition = capsuleP0 + d * (r / d1);
                }
                return;
            }

            float cSqr = math.lengthsq(c);
            // Projection past P1 (dot at or above the squared length) means the particle is
            // nearest the P1 cap.
            if (dot >= cSqr)
            {
                d = particlePosition - capsuleP1;
                float d2 = math.lengthsq(d);
                if (d2 > 0f && d2 < rSqr)
                {
                    float d1 = math.sqrt(d2);
                    particlePosition = capsuleP1 + d * (r / d1);
                }
            }
            else if (cSqr > 0f)
            {
                // dot becomes the segment parameter between 0 and 1, and subtracting c times it
                // leaves only the perpendicular offset from the axis.
                dot /= cSqr;
                d -= c * dot;
                float d2 = math.lengthsq(d);
                if (d2 > 0f && d2 < rSqr)
                {
                    float d1 = math.sqrt(d2);
                    // Moves along the perpendicular by r minus the current distance: with r 0.6
                    // and a perpendicular distance of 0.2 the particle moves 0.4 further from the
                    // axis.
                    particlePosition = particlePosition + d * ((r - d1) / d1);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InsideCapsule(
            ref float3 particlePosition,
            float particleRadius,
            float3 capsuleP0,
            float3 capsuleP1,
            float capsuleRadius)
        {
            // Mirror of OutsideCapsule with a shrunk radius: each region pulls the particle back
            // once it is farther than r from the nearest segment point.
            float r = capsuleRadius - particleRadius;
            float rSqr = r * r;
            float3 c = capsuleP1 - capsuleP0;
            float3 d = particlePosition - capsuleP0;
            float dot = math.dot(d, c);
            if (dot <= 0f)
            {
                float d2 = math.lengthsq(d);
                if (d2 > rSqr)
                {
                    float d1 = math.sqrt(d2);
                    particlePosition = capsuleP0 + d * (r / d1);
                }
                return;
            }

            float cSqr = math.lengthsq(c);
            if (dot >= cSqr)
            {
                d = particlePosition - capsuleP1;
                float d2 = math.lengthsq(d);
                if (d2 > rSqr)
                {
                    float d1 = math.sqrt(d2);
                    particlePosition = capsuleP1 + d * (r / d1);
                }
            }
            else if (cSqr > 0f)
            {
                // Same projection onto the axis as the outside case; the move below then brings
                // the perpendicular distance down to r.
                dot /= cSqr;
                d -= c * dot;
                float d2 = math.lengthsq(d);
                if (d2 > rSqr)
                {
                    float d1 = math.sqrt(d2);
                    particlePosition = particlePosition + d * ((r - d1) / d1);
                }
            }
        }
    }
}
