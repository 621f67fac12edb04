/*
 * Advances particle chains for each bone in parallel, one bone per index, from snapshots and
 * collider data written by the read jobs, then writes target local poses for the bone transforms.
 * Each bone owns a contiguous particle slice starting at ParticleStart with its root first and
 * parents referenced by local index; the per-particle arrays have parallel checks disabled, so
 * slices must not overlap. A frame may reset particles, check distance, then run zero to three
 * steps of integration (UpdateParticles1) and constraints (UpdateParticles2), or a catch-up shift
 * (SkipUpdateParticles). ComputeTransformOutputs then turns positions into rotations and
 * positions, and AppliedThisFrame records whether that happened. The loops read parents from the
 * same array they update, so results rely on parents appearing before their children in the slice.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace DynamicBoneBurst
{
    [BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Fast)]
    public struct SimulateDynamicBonesJob : IJobParallelFor
    {
        /// <summary>
        /// Added to the bone's time accumulator only when the bone has a positive UpdateRate;
        /// otherwise each frame takes one step.
        /// </summary>
        public float DeltaTime;
        public float3 MainCameraPosition;
        /// <summary>
        /// When zero and no valid reference transform exists, the distance check leaves the bone's
        /// state unchanged.
        /// </summary>
        public byte HasMainCamera;

        /// <summary>
        /// Each bone is read and written only at its own index, so the default parallel safety
        /// holds here.
        /// </summary>
        public NativeArray<BoneState> Bones;
        [NativeDisableParallelForRestriction] public NativeArray<ParticleData> Particles;
        [NativeDisableParallelForRestriction] public NativeArray<ParticleOutput> ParticleOutputs;
        [ReadOnly] public NativeArray<ParticleTransformSnapshot> ParticleSnapshots;
        [ReadOnly] public NativeArray<OwnerTransformSnapshot> OwnerSnapshots;
        [ReadOnly] public NativeArray<RefTransformSnapshot> RefSnapshots;
        /// <summary>
        /// Per-bone slices of collider handles; handles go through ColliderHandleToDense to reach
        /// CollidersWorld, and negative dense entries are skipped.
        /// </summary>
        [ReadOnly] public NativeArray<int> BoneColliderHandles;
        [ReadOnly] public NativeArray<int> ColliderHandleToDense;
        [ReadOnly] public NativeArray<ColliderWorldData> CollidersWorld;

        public void Execute(int boneIndex)
        {
            BoneState bone = Bones[boneIndex];
            // Cleared first so that every exit path reports whether outputs were produced this
            // frame.
            bone.AppliedThisFrame = 0;

            // Early exits still write the bone back so the cleared flag persists.
            if (bone.Enabled == 0 || bone.ParticleCount <= 0)
            {
                Bones[boneIndex] = bone;
                return;
            }

            OwnerTransformSnapshot ownerSnapshot = OwnerSnapshots[boneIndex];
            ParticleData rootParticle = Particles[bone.ParticleStart];
            ParticleTransformSnapshot rootSnapshot = ParticleSnapshots[bone.ParticleStart];
            // Without a valid owner and root transform there is no reference frame, so the bone
            // keeps its particles untouched.
            if (ownerSnapshot.IsValid == 0 || rootParticle.TransformIndex < 0 || rootSnapshot.IsValid == 0)
            {
                Bones[boneIndex] = bone;
                return;
            }

            // Resetting also sets ObjectPrevPosition to the owner position, so the first step
            // after a reset sees no owner movement.
            if (bone.NeedsReset != 0)
            {
                ResetParticlesPosition(ref bone, ownerSnapshot.WorldPosition);
                bone.NeedsReset = 0;
            }

            if (bone.DistantDisable != 0)
                CheckDistance(ref bone, ownerSnapshot.WorldPosition);

            // Zero weight turns the bone off; with distance disabling enabled, a distant bone is
            // also skipped.
            if (bone.Weight > 0f && (bone.DistantDisable == 0 || bone.DistantDisabled == 0))
            {
                UpdateDynamicBones(ref bone, ownerSnapshot, rootSnapshot);
                bone.AppliedThisFrame = 1;
            }

            Bones[boneIndex] = bone;
        }

        private void CheckDistance(ref BoneState bone, float3 ownerPosition)
        {
            float3 checkPoint;
            if (bone.RefTransformIndex >= 0 && RefSnapshots[bone.RefTransformIndex].IsValid != 0)
                checkPoint = RefSnapshots[bone.RefTransformIndex].WorldPosition;
            else if (HasMainCamera != 0)
                checkPoint = MainCameraPosition;
            else
                return;

            float distanceToObject = bone.DistanceToObject;
            bool shouldDisable = math.lengthsq(checkPoint - ownerPosition) > distanceToObject * distanceToObject;

            // Only a state change matters; on re-enabling, particles are reset so they do not
            // spring from positions left stale while disabled.
            if (shouldDisable != (bone.DistantDisabled != 0))
            {
                if (!shouldDisable)
                    ResetParticlesPosition(ref bone, ownerPosition);
                bone.DistantDisabled = shouldDisable ? (byte)1 : (byte)0;
            }
        }

        private void ResetParticlesPosition(ref BoneState bone, float3 ownerPosition)
        {
            int start = bone.ParticleStart;
            int count = bone.ParticleCount;
            for (int i = 0; i < count; i++)
            {
                int particleIndex = start + i;
                ParticleData particle = Particles[particleIndex];
                if (particle.TransformIndex >= 0 && ParticleSnapshots[particleIndex].IsValid != 0)
                {
                    float3 worldPos = ParticleSnapshots[particleIndex].WorldPosition;
                    particle.Position = worldPos;
                    particle.PrevPosition = worldPos;
                }
                else if (particle.ParentLocalIndex >= 0)
                {
                    int parentParticleIndex = start + particle.ParentLocalIndex;
                    if (Particles[parentParticleIndex].TransformIndex >= 0 &&
                        ParticleSnapshots[parentParticleIndex].IsValid != 0)
                    {
                        var parentSnapshot = ParticleSnapshots[parentParticleIndex];
                        float3 worldPos = DynamicBoneMath.TransformPoint(parentSnapshot.LocalToWorld, particle.EndOffset);
                        particle.Position = worldPos;
                        particle.PrevPosition = worldPos;
                    }
                }
                Particles[particleIndex] = particle;
            }

            // Recorded so the next ObjectMove measures owner motion from the reset pose.
            bone.ObjectPrevPosition = ownerPosition;
        }

        private void UpdateDynamicBones(
            ref BoneState bone,
            in OwnerTransformSnapshot ownerSnap,
            in ParticleTransformSnapshot rootSnap)
        {
            // ObjectMove is the owner's displacement since the last update, used for inertia and
            // for the catch-up shift.
            bone.ObjectScale = ownerSnap.AbsLossyScaleX;
            bone.ObjectMove = ownerSnap.WorldPosition - bone.ObjectPrevPosition;
            bone.ObjectPrevPosition = ownerSnap.WorldPosition;

            // With a positive UpdateRate the loop counts fixed steps from the accumulator, capped
            // at 3 with any leftover time dropped: at 60 Hz, a DeltaTime of 0.1 reaches the cap
            // and Time is reset to 0. Without an UpdateRate, one step runs per frame.
            int loop = 1;
            if (bone.UpdateRate > 0f)
            {
                float dt = 1f / bone.UpdateRate;
                bone.Time += DeltaTime;
                loop = 0;
                while (bone.Time >= dt)
                {
                    bone.Time -= dt;
                    if (++loop >= 3)
                    {
                        bone.Time = 0f;
                        break;
                    }
                }
            }

            if (loop > 0)
            {
                // The part of gravity already matched by LocalGravity, rotated by the root's world
                // rotation, is removed. With gravity (0,-1,0) and rotated LocalGravity (0,-0.4,0),
                // the dot is 0.4 and the applied gravity is (0,-0.6,0); only a positive projection
                // counts.
                float3 gravity = bone.Gravity;
                float3 gDir = math.normalizesafe(gravity, float3.zero);
                float3 localGravity = math.mul(rootSnap.WorldRotation, bone.LocalGravity);
                float3 force = gDir * math.max(math.dot(localGravity, gDir), 0f);
                // Applied as a per-step displacement, not scaled by time, and scaled by the
                // owner's X scale.
                float3 gravityForce = (gravity - force + bone.Force) * bone.ObjectScale;
                for (int i = 0; i < loop; i++)
                {
                    UpdateParticles1(bone, gravityForce);
                    UpdateParticles2(bone);
                    // Owner movement is applied through inertia on the first step only.
                    bone.ObjectMove = float3.zero;
                }
            }
            else
            {
                SkipUpdateParticles(bone);
            }

            ComputeTransformOutputs(bone);
        }

        private void UpdateParticles1(in BoneState bone, float3 gravityForce)
        {
            int start = bone.ParticleStart;
            int count = bone.ParticleCount;
            for (int i = 0; i < count; i++)
            {
                int particleIndex = start + i;
                ParticleData particle = Particles[particleIndex];
                if (particle.ParentLocalIndex >= 0)
                {
                    float3 velocity = particle.Position - particle.PrevPosition;
                    float3 inertia = bone.ObjectMove * particle.Inert;
                    particle.PrevPosition = particle.Position + inertia;
                    particle.Position += velocity * (1f - particle.Damping) + gravityForce + inertia;
                }
                else
                {
                    particle.PrevPosition = particle.Position;
                    particle.Position = ParticleSnapshots[particleIndex].WorldPosition;
                }
                Particles[particleIndex] = particle;
            }
        }

        private void UpdateParticles2(in BoneState bone)
        {
            int start = bone.ParticleStart;
            int count = bone.ParticleCount;
            int colliderStart = bone.ColliderStart;
            int colliderEndExclusive = colliderStart + bone.ColliderCount;
            // Weight is clamped to 0..1, and stiffness is lerped from 1 at weight 0 to the
            // particle's value at weight 1, so a lower weight makes the chain more rigid.
            float influence = math.saturate(bone.Weight);
            var freezeAxis = (BoneFreezeAxis)bone.FreezeAxis;

            for (int i = 1; i < count; i++)
            {
                int particleIndex = start + i;
                ParticleData particle = Particles[particleIndex];
                int parentIndex = start + particle.ParentLocalIndex;
                ParticleData parent = Particles[parentIndex];
                if (parent.TransformIndex < 0 || ParticleSnapshots[parentIndex].IsValid == 0)
                    continue;

                var parentSnapshot = ParticleSnapshots[parentIndex];
                var childSnapshot = ParticleSnapshots[particleIndex];
                bool hasChildTransform = particle.TransformIndex >= 0 && childSnapshot.IsValid != 0;
                // Rest length comes from the current transform distance, or, for an end particle,
                // from EndOffset scaled by the parent's matrix.
                float restLen = hasChildTransform
                    ? math.length(parentSnapshot.WorldPosition - childSnapshot.WorldPosition)
                    : math.length(DynamicBoneMath.MultiplyVector(parentSnapshot.LocalToWorld, particle.EndOffset));

                float stiffness = math.lerp(1f, particle.Stiffness, influence);
                if (stiffness > 0f || particle.Elasticity > 0f)
                {
                    float3 restPoint = hasChildTransform ? childSnapshot.LocalPosition : particle.EndOffset;
                    // The rest offset goes through the parent's matrix but is anchored at the
                    // simulated parent position, not the transform's.
                    float3 targetWorld = DynamicBoneMath.MultiplyVector(parentSnapshot.LocalToWorld, restPoint) + parent.Position;
                    float3 particleToTarget = targetWorld - particle.Position;
                    // Elasticity is the fraction of the gap closed per step: 0.1 moves the
                    // particle a tenth of the way to its target.
                    particle.Position += particleToTarget * particle.Elasticity;

                    if (stiffness > 0f)
                    {
                        particleToTarget = targetWorld - particle.Position;
                        float distance = math.length(particleToTarget);
                        // Allowed drift from the target: rest length 1 and stiffness 0.75 give
                        // 0.5, so a particle 0.8 away is moved 0.3 toward the target; stiffness 1
                        // snaps it onto the target.
                        float maxDistance = restLen * (1f - stiffness) * 2f;
                        if (distance > maxDistance && distance > 0f)
                            particle.Position += particleToTarget * ((distance - maxDistance) / distance);
                    }
                }

                if (colliderEndExclusive > colliderStart)
                {
                    // Particle radius follows the owner's X scale, like collider radii.
                    float scaledRadius = particle.Radius * bone.ObjectScale;
                    for (int c = colliderStart; c < colliderEndExclusive; c++)
                    {
                        int colliderHandle = BoneColliderHandles[c];
                        // The unsigned cast rejects negative and too-large handles in one
                        // comparison.
                        if ((uint)colliderHandle >= (uint)ColliderHandleToDense.Length)
                            continue;

                        int colliderIndex = ColliderHandleToDense[colliderHandle];
                        if (colliderIndex < 0)
                            continue;

                        ColliderWorldData collider = CollidersWorld[colliderIndex];
                        if (collider.IsActive == 0)
                            continue;

                        // Colliders are applied one after another, so a later collider can move
                        // the particle into an earlier one.
                        DynamicBoneMath.Collide(collider, ref particle.Position, scaledRadius);
                    }
                }

                if (freezeAxis != BoneFreezeAxis.None)
                {
                    float3 freezeDirection;
                    switch (freezeAxis)
                    {
                        case BoneFreezeAxis.X:
                            freezeDirection = new float3(1f, 0f, 0f);
                            break;
                        case BoneFreezeAxis.Y:
                            freezeDirection = new float3(0f, 1f, 0f);
                            break;
                        default:
                            freezeDirection = new float3(0f, 0f, 1f);
                            break;
                    }

                    float3 worldDirection = math.normalizesafe(
                        math.mul(parentSnapshot.WorldRotation, freezeDirection),
                        freezeDirection);
                    particle.Position -= worldDirection * math.dot(worldDirection, particle.Position - parent.Position);
                }

                // Runs last, so the rest length to the parent is kept exactly even when it partly
                // undoes the earlier moves.
                float3 p2p = parent.Position - particle.Position;
                float len = math.length(p2p);
                if (len > 0f)
                    particle.Position += p2p * ((len - restLen) / len);

                Particles[particleIndex] = particle;
            }
        }

        private void SkipUpdateParticles(in BoneState bone)
        {
            int start = bone.ParticleStart;
            int count = bone.ParticleCount;
            float influence = math.saturate(bone.Weight);

            for (int i = 0; i < count; i++)
            {
                int particleIndex = start + i;
                ParticleData particle = Particles[particleIndex];
                if (particle.ParentLocalIndex >= 0)
                {
                    particle.PrevPosition += bone.ObjectMove;
                    particle.Position += bone.ObjectMove;

                    int parentIndex = start + particle.ParentLocalIndex;
                    ParticleData parent = Particles[parentIndex];
                    if (parent.TransformIndex < 0 || ParticleSnapshots[parentIndex].IsValid == 0)
                    {
                        Particles[particleIndex] = particle;
                        continue;
                    }

                    var parentSnapshot = ParticleSnapshots[parentIndex];
                    var childSnapshot = ParticleSnapshots[particleIndex];
                    bool hasChildTransform = particle.TransformIndex >= 0 && childSnapshot.IsValid != 0;
                    float restLen = hasChildTransform
                        ? math.length(parentSnapshot.WorldPosition - childSnapshot.WorldPosition)
                        : math.length(DynamicBoneMath.MultiplyVector(parentSnapshot.LocalToWorld, particle.EndOffset));

                    float stiffness = math.lerp(1f, particle.Stiffness, influence);
                    if (stiffness > 0f)
                    {
                        float3 restPoint = hasChildTransform ? childSnapshot.LocalPosition : particle.EndOffset;
                        float3 targetWorld = DynamicBoneMath.MultiplyVector(parentSnapshot.LocalToWorld, restPoint) + parent.Position;
                        float3 particleToTarget = targetWorld - particle.Position;
                        float distance = math.length(particleToTarget);
                        float maxDistance = restLen * (1f - stiffness) * 2f;
                        if (distance > maxDistance && distance > 0f)
                            particle.Position += particleToTarget * ((distance - maxDistance) / distance);
                    }

                    float3 p2p = parent.Position - particle.Position;
                    float len = math.length(p2p);
                    if (len > 0f)
                        particle.Position += p2p * ((len - restLen) / len);
                }
                else if (particle.TransformIndex >= 0 && ParticleSnapshots[particleIndex].IsValid != 0)
                {
                    particle.PrevPosition = particle.Position;
                    particle.Position = ParticleSnapshots[particleIndex].WorldPosition;
                }

                Particles[particleIndex] = particle;
            }
        }

        private void ComputeTransformOutputs(in BoneState bone)
        {
            int start = bone.ParticleStart;
            int count = bone.ParticleCount;

            ParticleData root = Particles[start];
            ParticleTransformSnapshot rootSnapshot = ParticleSnapshots[start];
            root.TempWorldRotation = rootSnapshot.WorldRotation;
            Particles[start] = root;
            ParticleOutputs[start] = new ParticleOutput
            {
                TargetLocalPosition = rootSnapshot.LocalPosition,
                TargetLocalRotation = rootSnapshot.LocalRotation,
                ApplyMask = 0,
            };

            for (int i = 1; i < count; i++)
            {
                int particleIndex = start + i;
                ParticleData particle = Particles[particleIndex];
                int parentIndex = start + particle.ParentLocalIndex;
                ParticleData parent = Particles[parentIndex];
                ParticleTransformSnapshot childSnapshot = ParticleSnapshots[particleIndex];
                ParticleTransformSnapshot parentSnapshot = ParticleSnapshots[parentIndex];
                bool hasChildTransform = particle.TransformIndex >= 0 && childSnapshot.IsValid != 0;
                bool hasParentTransform = parent.TransformIndex >= 0 && parentSnapshot.IsValid != 0;

                if (hasParentTransform && parent.ChildCount <= 1)
                {
                    float3 transformLocalPosition = hasChildTransform ? childSnapshot.LocalPosition : particle.EndOffset;
                    // The rest direction uses the parent's current world rotation without scale;
                    // the simulated direction comes from the two positions.
                    float3 localDirection = math.mul(parent.TempWorldRotation, transformLocalPosition);
                    float3 worldDirection = particle.Position - parent.Position;
                    quaternion deltaRotation = DynamicBoneMath.FromToRotation(localDirection, worldDirection);
                    // The delta is applied on the left in world space; if normalizing fails, the
                    // previous rotation is kept.
                    quaternion predictedRotation = math.normalizesafe(math.mul(deltaRotation, parent.TempWorldRotation), parent.TempWorldRotation);
                    parent.TempWorldRotation = predictedRotation;
                    Particles[parentIndex] = parent;

                    quaternion targetLocalRotation;
                    // For a root parent, local rotation times inverse world rotation gives the
                    // inverse world rotation of the root transform's own parent, so no particle is
                    // needed for it.
                    if (particle.ParentLocalIndex == 0)
                    {
                        targetLocalRotation = math.mul(
                            math.mul(parentSnapshot.LocalRotation, math.inverse(parentSnapshot.WorldRotation)),
                            predictedRotation);
                    }
                    else
                    {
                        ParticleData parentParent = Particles[start + parent.ParentLocalIndex];
                        targetLocalRotation = math.mul(
                            math.inverse(parentParent.TempWorldRotation),
                            predictedRotation);
                    }

                    var output = ParticleOutputs[parentIndex];
                    // Falls back to the snapshot local rotation when the product cannot be
                    // normalized.
                    output.TargetLocalRotation = math.normalizesafe(targetLocalRotation, parentSnapshot.LocalRotation);
                    output.ApplyMask |= 1;
                    ParticleOutputs[parentIndex] = output;
                }

                if (hasChildTransform)
                {
                    // Children inherit the parent's new world rotation through their own local
                    // rotation, so a swing carries down the chain.
                    particle.TempWorldRotation = hasParentTransform
                        ? math.normalizesafe(math.mul(parent.TempWorldRotation, childSnapshot.LocalRotation), childSnapshot.WorldRotation)
                        : childSnapshot.WorldRotation;
                    Particles[particleIndex] = particle;

                    float3 transformLocalPosition = childSnapshot.LocalPosition;
                    if (hasParentTransform)
                    {
                        // Removing the parent's world rotation from its 3x3 block leaves its scale
                        // and shear; a near-zero determinant means it cannot be inverted, and the
                        // snapshot local position is kept.
                        float3x3 parentRs = math.mul(
                            new float3x3(math.inverse(parentSnapshot.WorldRotation)),
                            new float3x3(parentSnapshot.LocalToWorld));
                        if (math.abs(math.determinant(parentRs)) > 1e-12f)
                        {
                            float3 inverseWorldDirection = math.mul(
                                math.inverse(parent.TempWorldRotation),
                                particle.Position - parent.Position);
                            // Undoing the parent's new rotation and then its scale gives a local
                            // position that the parent transform maps back onto the simulated
                            // world position.
                            transformLocalPosition = math.mul(math.inverse(parentRs), inverseWorldDirection);
                        }
                    }

                    ParticleOutputs[particleIndex] = new ParticleOutput
                    {
                        TargetLocalPosition = transformLocalPosition,
                        TargetLocalRotation = childSnapshot.LocalRotation,
                        ApplyMask = 2,
                    };
                }
            }
        }
    }
}
