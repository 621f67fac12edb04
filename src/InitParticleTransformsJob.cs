/*
 * Resets each particle's transform to its stored initial local position and rotation, one
 * transform per parallel iteration. The transform index maps to a particle through
 * TransformToParticle and then to its bone; the reset is skipped when that bone is disabled, its
 * IsAnimatePhysics differs from TargetAnimatePhysics, its weight is zero or negative, or it is
 * distant-disabled with DistantDisable on.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine.Jobs;

namespace DynamicBoneBurst
{
    [BurstCompile(
        CompileSynchronously = true,
        FloatMode = FloatMode.Fast,
        FloatPrecision = FloatPrecision.Standard
    )]
    public struct InitParticleTransformsJob : IJobParallelForTransform
    {
        /// <summary>
        /// Only bones whose IsAnimatePhysics byte equals this exact value are reset.
        /// </summary>
        public byte TargetAnimatePhysics;
        [ReadOnly] public NativeArray<int> TransformToParticle;
        [ReadOnly] public NativeArray<ParticleData> Particles;
        [ReadOnly] public NativeArray<BoneState> Bones;

        public void Execute(int index, TransformAccess transform)
        {
            if (!transform.isValid)
            {
                return;
            }

            var particleIndex = TransformToParticle[index];
            var particleData = Particles[particleIndex];
            var boneIndex = particleData.BoneIndex;
            var boneState = Bones[boneIndex];

            // Only process bones matching the target AnimatePhysics mode
            if (boneState.Enabled == 0 || boneState.IsAnimatePhysics != TargetAnimatePhysics)
            {
                return;
            }

            // Skip if bone has no weight or is distant-disabled
            if (boneState.Weight <= 0f ||
                (boneState.DistantDisable != 0 && boneState.DistantDisabled != 0))
            {
                return;
            }

            transform.SetLocalPositionAndRotation(particleData.InitLocalPosition, particleData.InitLocalRotation);
        }
    }
}
