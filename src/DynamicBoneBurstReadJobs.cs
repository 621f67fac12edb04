/*
 * Copies transform state into native arrays so the simulation job can read it without touching
 * transforms. Each job runs in parallel over a transform access array and writes one snapshot per
 * transform. An invalid transform gets a default entry with IsValid zero, and consumers check that
 * flag before using the data. The particle job writes through an index map, so its output is
 * ordered by particle rather than by transform. The collider job also turns each local collider
 * config into a world-space sphere or capsule.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;

namespace DynamicBoneBurst
{
    [BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Fast)]
    public struct ReadOwnerTransformsJob : IJobParallelForTransform
    {
        /// <summary>
        /// Written at the transform's access index; the simulation reads this array at the bone
        /// index, so both orderings must match.
        /// </summary>
        [WriteOnly] public NativeArray<OwnerTransformSnapshot> OwnerSnapshots;

        public void Execute(int index, TransformAccess transform)
        {
            if (!transform.isValid)
            {
                // Default leaves IsValid at zero, which makes the simulation leave the whole bone
                // unsimulated this frame.
                OwnerSnapshots[index] = default;
                return;
            }

            transform.GetPositionAndRotation(out Vector3 p, out Quaternion r);
            // The full matrix is needed because the scale is recovered from its first column
            // rather than read from the transform.
            var localToWorld = (float4x4)transform.localToWorldMatrix;
            OwnerSnapshots[index] = new OwnerTransformSnapshot
            {
                WorldPosition = p,
                AbsLossyScaleX = DynamicBoneMath.ExtractAbsLossyScaleX(localToWorld, r),
                IsValid = 1,
            };
        }
    }

    [BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Fast)]
    public struct ReadReferenceTransformsJob : IJobParallelForTransform
    {
        /// <summary>
        /// Read in the simulation through each bone's RefTransformIndex.
        /// </summary>
        [WriteOnly] public NativeArray<RefTransformSnapshot> RefSnapshots;

        public void Execute(int index, TransformAccess transform)
        {
            if (!transform.isValid)
            {
                // A zero IsValid makes the distance check fall back to the camera position.
                RefSnapshots[index] = default;
                return;
            }

            RefSnapshots[index] = new RefTransformSnapshot
            {
                WorldPosition = transform.position,
                IsValid = 1,
            };
        }
    }

    [BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Fast)]
    public struct ReadParticleTransformsJob : IJobParallelForTransform
    {
        /// <summary>
        /// Maps each transform access index to its particle slot. Slots that no index targets are
        /// not written by this job.
        /// </summary>
        [ReadOnly] public NativeArray<int> TransformToParticle;
        /// <summary>
        /// Writes land at remapped slots rather than at the job index, so the parallel-for check is
        /// disabled; the map must be one-to-one, or two workers could write the same slot.
        /// </summary>
        [NativeDisableParallelForRestriction][WriteOnly] public NativeArray<ParticleTransformSnapshot> ParticleSnapshots;

        public void Execute(int index, TransformAccess transform)
        {
            int particleIndex = TransformToParticle[index];
            if (!transform.isValid)
            {
                ParticleSnapshots[particleIndex] = default;
                return;
            }

            transform.GetPositionAndRotation(out Vector3 wp, out Quaternion wr);
            // The local pose serves later as the child's rest offset and as the fallback output
            // pose.
            transform.GetLocalPositionAndRotation(out Vector3 lp, out Quaternion lr);
            ParticleSnapshots[particleIndex] = new ParticleTransformSnapshot
            {
                LocalToWorld = transform.localToWorldMatrix,
                WorldPosition = wp,
                WorldRotation = wr,
                LocalPosition = lp,
                LocalRotation = lr,
                IsValid = 1,
            };
        }
    }

    [BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Fast)]
    public struct PrepareCollidersJob : IJobParallelForTransform
    {
        [ReadOnly] public NativeArray<ColliderConfig> ColliderConfigs;
        [WriteOnly] public NativeArray<ColliderWorldData> CollidersWorld;

        public void Execute(int index, TransformAccess transform)
        {
            ColliderConfig config = ColliderConfigs[index];
            // Disabled configs and invalid transforms both yield a default entry whose IsActive of
            // zero makes the simulation skip it.
            if (config.Enabled == 0 || !transform.isValid)
            {
                CollidersWorld[index] = default;
                return;
            }

            float4x4 localToWorld = transform.localToWorldMatrix;
            quaternion worldRotation = transform.rotation;
            float absLossyScaleX = DynamicBoneMath.ExtractAbsLossyScaleX(localToWorld, worldRotation);
            // Only the X scale affects the radius: radius 0.5 under an X scale of 2 becomes 1.
            float worldRadius = config.Radius * absLossyScaleX;
            // Half-length of the inner segment. Height 3 with radius 0.5 gives 1, so the endpoints
            // sit at Center ±1 along the axis; a height of at most twice the radius gives zero or
            // less and produces a sphere.
            float height = config.Height * 0.5f - config.Radius;
            if (height <= 0f)
            {
                CollidersWorld[index] = new ColliderWorldData
                {
                    WorldP0 = DynamicBoneMath.TransformPoint(localToWorld, config.Center),
                    WorldP1 = float3.zero,
                    WorldRadius = worldRadius,
                    IsCapsule = 0,
                    Bound = config.Bound,
                    IsActive = 1,
                };
                return;
            }

            float3 localP0 = config.Center;
            float3 localP1 = config.Center;
            // A Direction other than X, Y or Z leaves both endpoints at Center, and the capsule
            // routines then treat it as a sphere around P0 because the projection onto a zero axis
            // is zero.
            switch ((ColliderDirection)config.Direction)
            {
                case ColliderDirection.X:
                    localP0.x -= height;
                    localP1.x += height;
                    break;
                case ColliderDirection.Y:
                    localP0.y -= height;
                    localP1.y += height;
                    break;
                case ColliderDirection.Z:
                    localP0.z -= height;
                    localP1.z += height;
                    break;
            }

            CollidersWorld[index] = new ColliderWorldData
            {
                WorldP0 = DynamicBoneMath.TransformPoint(localToWorld, localP0),
                WorldP1 = DynamicBoneMath.TransformPoint(localToWorld, localP1),
                WorldRadius = worldRadius,
                IsCapsule = 1,
                Bound = config.Bound,
                IsActive = 1,
            };
        }
    }
}
