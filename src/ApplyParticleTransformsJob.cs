/*
 * Writes simulated local rotation, position or both from ParticleOutputs back onto particle
 * transforms, one transform per parallel iteration. Each iteration maps its transform index to a
 * particle through TransformToParticle, then to that particle's bone, and writes only when that
 * bone's AppliedThisFrame flag is set, so both arrays must be filled before this job is scheduled.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine.Jobs;
using UnityEngine;

namespace DynamicBoneBurst
{
    [BurstCompile(
        CompileSynchronously = true,
        FloatMode = FloatMode.Fast,
        FloatPrecision = FloatPrecision.Standard
    )]
    public struct ApplyParticleTransformsJob : IJobParallelForTransform
    {
        [ReadOnly] public NativeArray<int> TransformToParticle;
        [ReadOnly] public NativeArray<ParticleData> Particles;
        [ReadOnly] public NativeArray<BoneState> Bones;
        [ReadOnly] public NativeArray<ParticleOutput> ParticleOutputs;

        public void Execute(int index, TransformAccess transform)
        {
            if (!transform.isValid)
            {
                return;
            }

            var particleIndex = TransformToParticle[index];
            var boneIndex = Particles[particleIndex].BoneIndex;

            var boneState = Bones[boneIndex];
            // A zero flag leaves every transform of this bone untouched this frame, whatever its
            // output holds.
            if (boneState.AppliedThisFrame == 0)
            {
                return;
            }

            var output = ParticleOutputs[particleIndex];
            // ApplyMask acts as bit flags: 1 writes rotation, 2 position, 3 both in one call; 0 or
            // any other value leaves the transform unchanged.
            switch (output.ApplyMask)
            {
                case 1:
                    transform.localRotation = output.TargetLocalRotation;
                    break;
                case 2:
                    transform.localPosition = output.TargetLocalPosition;
                    break;
                case 3:
                    transform.SetLocalPositionAndRotation(output.TargetLocalPosition, output.TargetLocalRotation);
                    break;
            }
        }
    }
}
