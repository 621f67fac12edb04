/*
 * Keeps the state of many transform chains in flat native lists and drives Unity jobs that read
 * transforms, simulate each chain as particles and write the results back. Callers register
 * colliders and bones and get integer handles. Each handle maps to a dense index that can move
 * when another entry is removed by swap-back, so the handle-to-dense and dense-to-handle tables
 * are kept in step. A bone owns one contiguous range of particles and one range of collider
 * handles. Removed ranges stay in place, are counted, and are squeezed out by compaction before a
 * bone registration or a late-update schedule. Each frame the caller schedules the pre-update job
 * and then the late-update chain of read, simulate and apply jobs; every mutating method first
 * completes any pending job, because the jobs hold views of these lists.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;

namespace DynamicBoneBurst
{
    public sealed class DynamicBoneJobManager : IDisposable
    {
        private const int DefaultBoneCapacity = 64;
        private const int DefaultParticleCapacity = 512;
        private const int DefaultColliderCapacity = 64;
        /// <summary>
        /// Compaction runs when this many dead entries have built up, or sooner when dead entries
        /// make up at least half of their list; see CompactIfNeeded.
        /// </summary>
        private const int CompactionThreshold = 256;

        /// <summary>
        /// _bones, _boneDenseToHandle, _ownerTransforms and _ownerSnapshots share one dense index
        /// per registered bone. _boneHandleToDense maps a handle to that index, or to -1 while the
        /// handle is free.
        /// </summary>
        private NativeList<BoneState> _bones;
        private NativeList<int> _boneDenseToHandle;
        private TransformAccessArray _ownerTransforms;
        private NativeList<OwnerTransformSnapshot> _ownerSnapshots;
        private NativeList<int> _boneHandleToDense;
        private readonly Stack<int> _freeBoneHandles = new Stack<int>();

        /// <summary>
        /// Only bones registered with a ReferenceObject get a reference slot, so its dense index
        /// differs from the bone's. BoneState.RefTransformIndex points forward to the slot, and
        /// _refDenseToBoneHandle points back by handle, which stays valid when bones swap dense
        /// slots.
        /// </summary>
        private TransformAccessArray _refTransforms;
        private NativeList<RefTransformSnapshot> _refSnapshots;
        private NativeList<int> _refDenseToBoneHandle;

        /// <summary>
        /// _particles, _particleSnapshots and _particleOutputs are parallel by particle index, and
        /// each bone owns the range starting at ParticleStart of length ParticleCount. Only
        /// particles backed by a Transform appear in _particleTransforms; _transformToParticle maps
        /// a transform slot to its particle, and ParticleData.TransformIndex maps back.
        /// </summary>
        private NativeList<ParticleData> _particles;
        private NativeList<ParticleTransformSnapshot> _particleSnapshots;
        private NativeList<ParticleOutput> _particleOutputs;
        private TransformAccessArray _particleTransforms;
        private NativeList<int> _transformToParticle;

        /// <summary>
        /// Flat list of collider handles, not dense indices, with one range per bone. Handles
        /// survive swap-back removal of colliders and are resolved through _colliderHandleToDense,
        /// which the simulation job receives. The value -1 marks a collider that has been
        /// unregistered.
        /// </summary>
        private NativeList<int> _boneColliderHandles;
        /// <summary>
        /// _colliderTransforms, _colliderConfigs, _collidersWorld and _colliderDenseToHandle share
        /// one dense index per collider and must all change together.
        /// </summary>
        private TransformAccessArray _colliderTransforms;
        private NativeList<ColliderConfig> _colliderConfigs;
        private NativeList<ColliderWorldData> _collidersWorld;
        private NativeList<int> _colliderDenseToHandle;
        private NativeList<int> _colliderHandleToDense;
        private readonly Stack<int> _freeColliderHandles = new Stack<int>();

        /// <summary>
        /// Count entries that are still stored but no longer belong to any live bone range;
        /// CompactIfNeeded compares them with the list lengths.
        /// </summary>
        private int _deadParticleCount;
        private int _deadColliderRefCount;

        /// <summary>
        /// Handle of the last job in the most recently scheduled chain; _hasPendingJob tells
        /// CompletePendingJobs whether there is anything to wait for.
        /// </summary>
        private JobHandle _pendingHandle;
        private bool _hasPendingJob;
        private bool _disposed;

        /// <summary>
        /// After disposal these counts report 0 instead of reading released lists. The particle
        /// count covers only transform-backed particles.
        /// </summary>
        public int ActiveBoneCount => _disposed ? 0 : _bones.Length;
        public int ActiveColliderCount => _disposed ? 0 : _colliderConfigs.Length;
        public int ActiveParticleTransformCount => _disposed ? 0 : _particleTransforms.length;

        /// <summary>
        /// Reused across registrations to gather one bone's particles in depth-first order before
        /// they are copied into the native lists.
        /// </summary>
        private readonly List<TempParticleSetup> _setupScratch = new List<TempParticleSetup>(32);

        public DynamicBoneJobManager(int initialBoneCapacity = DefaultBoneCapacity, int initialParticleCapacity = DefaultParticleCapacity, int initialColliderCapacity = DefaultColliderCapacity)
        {
            // Capacities have a floor, so passing 0 still reserves 8 bones, 32 particles and 8
            // colliders; the lists grow past these sizes as entries are added.
            initialBoneCapacity = math.max(initialBoneCapacity, 8);
            initialParticleCapacity = math.max(initialParticleCapacity, 32);
            initialColliderCapacity = math.max(initialColliderCapacity, 8);

            _bones = new NativeList<BoneState>(initialBoneCapacity, Allocator.Persistent);
            _boneDenseToHandle = new NativeList<int>(initialBoneCapacity, Allocator.Persistent);
            _ownerTransforms = new TransformAccessArray(initialBoneCapacity);
            _ownerSnapshots = new NativeList<OwnerTransformSnapshot>(initialBoneCapacity, Allocator.Persistent);
            _boneHandleToDense = new NativeList<int>(initialBoneCapacity, Allocator.Persistent);

            // Reference transforms are optional per bone, so they start with a small fixed
            // capacity.
            _refTransforms = new TransformAccessArray(16);
            _refSnapshots = new NativeList<RefTransformSnapshot>(16, Allocator.Persistent);
            _refDenseToBoneHandle = new NativeList<int>(16, Allocator.Persistent);

            _particles = new NativeList<ParticleData>(initialParticleCapacity, Allocator.Persistent);
            _particleSnapshots = new NativeList<ParticleTransformSnapshot>(initialParticleCapacity, Allocator.Persistent);
            _particleOutputs = new NativeList<ParticleOutput>(initialParticleCapacity, Allocator.Persistent);
            _particleTransforms = new TransformAccessArray(initialParticleCapacity);
            _transformToParticle = new NativeList<int>(initialParticleCapacity, Allocator.Persistent);

            // Reserves room for two collider handles per bone.
            _boneColliderHandles = new NativeList<int>(initialBoneCapacity * 2, Allocator.Persistent);
            _colliderTransforms = new TransformAccessArray(initialColliderCapacity);
            _colliderConfigs = new NativeList<ColliderConfig>(initialColliderCapacity, Allocator.Persistent);
            _collidersWorld = new NativeList<ColliderWorldData>(initialColliderCapacity, Allocator.Persistent);
            _colliderDenseToHandle = new NativeList<int>(initialColliderCapacity, Allocator.Persistent);
            _colliderHandleToDense = new NativeList<int>(initialColliderCapacity, Allocator.Persistent);
        }

        // -- COLLIDERS --
        public int RegisterCollider(Transform colliderTransform, Vector3 center, float radius, float height, ColliderDirection direction, ColliderBound bound, bool enabled)
        {
            // Throws once disposed. A null transform is rejected with -1 instead, and no handle is
            // allocated.
            ThrowIfDisposed();
            if (colliderTransform == null)
            {
                return -1;
            }

            // Registration grows lists that a scheduled job may still be using, so that job is
            // finished first.
            CompletePendingJobs();

            int handle;
            // Freed handles are reused last in, first out; otherwise the handle table grows by
            // one, with a placeholder that is overwritten just below.
            if (_freeColliderHandles.Count > 0)
            {
                handle = _freeColliderHandles.Pop();
            }
            else
            {
                handle = _colliderHandleToDense.Length;
                _colliderHandleToDense.Add(-1);
            }

            // The collider is appended, so its dense index equals the current count; each of the
            // four dense lists must receive exactly one element here to stay aligned.
            int denseIdx = _colliderConfigs.Length;
            _colliderHandleToDense[handle] = denseIdx;
            _colliderDenseToHandle.Add(handle);

            _colliderTransforms.Add(colliderTransform);
            // A negative radius or height is clamped to 0, and the enums are stored as bytes.
            _colliderConfigs.Add(new ColliderConfig
            {
                Center = center,
                Radius = math.max(radius, 0f),
                Height = math.max(height, 0f),
                Direction = (byte)direction,
                Bound = (byte)bound,
                Enabled = enabled ? (byte)1 : (byte)0
            });
            // World-space data starts zeroed until the collider preparation job scheduled in
            // ScheduleLateUpdate writes it.
            _collidersWorld.Add(default);

            return handle;
        }

        public void UnregisterCollider(int colliderHandle)
        {
            // Handles that are out of range or already freed are ignored without error, as are
            // calls after disposal.
            if (_disposed || colliderHandle < 0 || colliderHandle >= _colliderHandleToDense.Length)
            {
                return;
            }

            CompletePendingJobs();

            int denseIdx = _colliderHandleToDense[colliderHandle];
            if (denseIdx < 0)
            {
                return;
            }

            // The freed handle goes on a stack and is reused by the next registration, so bones
            // that list it get -1 in its place, which the simulation skips. A stale handle held
            // elsewhere will then refer to the new collider.
            _colliderHandleToDense[colliderHandle] = -1;
            _freeColliderHandles.Push(colliderHandle);
            // Linear scan over every bone's collider range, including orphaned ranges that are
            // waiting for compaction.
            for (int i = 0; i < _boneColliderHandles.Length; i++)
            {
                if (_boneColliderHandles[i] == colliderHandle)
                {
                    _boneColliderHandles[i] = -1;
                }
            }

            // Swap-back removal moves the last collider into denseIdx. Example: dense handles
            // [3,5,7]; removing handle 3 at index 0 leaves [7,5], and handle 7 is remapped to 0
            // below.
            _colliderTransforms.RemoveAtSwapBack(denseIdx);
            _colliderConfigs.RemoveAtSwapBack(denseIdx);
            _collidersWorld.RemoveAtSwapBack(denseIdx);
            _colliderDenseToHandle.RemoveAtSwapBack(denseIdx);

            // Skipped when the removed collider was the last one, because nothing moved.
            if (denseIdx < _colliderDenseToHandle.Length)
            {
                int movedHandle = _colliderDenseToHandle[denseIdx];
                _colliderHandleToDense[movedHandle] = denseIdx;
            }
        }

        public void UpdateCollider(int colliderHandle, Vector3 center, float radius, float height, ColliderDirection direction, ColliderBound bound, bool enabled)
        {
            if (_disposed || colliderHandle < 0 || colliderHandle >= _colliderHandleToDense.Length)
            {
                return;
            }

            CompletePendingJobs();
            int denseIdx = _colliderHandleToDense[colliderHandle];
            if (denseIdx < 0)
            {
                return;
            }

            // Replaces the whole config in place; the dense index and handle stay the same.
            _colliderConfigs[denseIdx] = new ColliderConfig
            {
                Center = center,
                Radius = math.max(radius, 0f),
                Height = math.max(height, 0f),
                Direction = (byte)direction,
                Bound = (byte)bound,
                Enabled = enabled ? (byte)1 : (byte)0
            };
        }

        public void SetColliderEnabled(int colliderHandle, bool enabled)
        {
            if (_disposed || colliderHandle < 0 || colliderHandle >= _colliderHandleToDense.Length)
            {
                return;
            }

            CompletePendingJobs();
            int denseIdx = _colliderHandleToDense[colliderHandle];
            if (denseIdx < 0)
            {
                return;
            }

            // ColliderConfig is a struct read from the list by value, so it is copied out, changed
            // and written back; assigning a field through the indexer would not compile.
            ColliderConfig cfg = _colliderConfigs[denseIdx];
            cfg.Enabled = enabled ? (byte)1 : (byte)0;
            _colliderConfigs[denseIdx] = cfg;
        }

        // -- BONES --
        public int RegisterDynamicBone(in DynamicBoneRegistration reg)
        {
            ThrowIfDisposed();
            // Both the owner and the root transform are required; if either is null, -1 is
            // returned before anything is allocated.
            if (reg.OwnerTransform == null || reg.Root == null)
            {
                return -1;
            }

            CompletePendingJobs();
            // Compacting before appending means the new bone's particle and collider ranges go
            // into the compacted lists.
            CompactIfNeeded();

            _setupScratch.Clear();
            float boneTotalLength = 0f;
            // Fills _setupScratch with the bone's particles in depth-first order and records the
            // longest root-to-particle distance in boneTotalLength.
            AppendParticlesRecursive(in reg, reg.Root, -1, 0f, ref boneTotalLength);

            if (_setupScratch.Count == 0)
            {
                return -1;
            }

            int boneHandle;
            if (_freeBoneHandles.Count > 0)
            {
                boneHandle = _freeBoneHandles.Pop();
            }
            else
            {
                boneHandle = _boneHandleToDense.Length;
                _boneHandleToDense.Add(-1);
            }

            // The bone is appended, so its dense index equals the current bone count;
            // _ownerTransforms and _ownerSnapshots each gain one element to stay aligned with it.
            int boneDenseIndex = _bones.Length;
            _boneHandleToDense[boneHandle] = boneDenseIndex;
            _boneDenseToHandle.Add(boneHandle);

            _ownerTransforms.Add(reg.OwnerTransform);
            _ownerSnapshots.Add(default);

            int refIndex = -1;
            // Bones without a ReferenceObject keep RefTransformIndex at -1 and take no reference
            // slot.
            if (reg.ReferenceObject != null)
            {
                refIndex = _refTransforms.length;
                _refTransforms.Add(reg.ReferenceObject);
                _refSnapshots.Add(default);
                _refDenseToBoneHandle.Add(boneHandle);
            }

            // The particles are appended as one contiguous block, so the ParentLocalIndex values
            // from the scratch list remain valid as offsets from particleStart.
            int particleStart = _particles.Length;
            int particleCount = _setupScratch.Count;

            // A curve counts only if it exists and has keys; otherwise the base value is used
            // unscaled.
            bool hasDamp = reg.DampingDistrib != null && reg.DampingDistrib.length > 0;
            bool hasElast = reg.ElasticityDistrib != null && reg.ElasticityDistrib.length > 0;
            bool hasStiff = reg.StiffnessDistrib != null && reg.StiffnessDistrib.length > 0;
            bool hasInert = reg.InertDistrib != null && reg.InertDistrib.length > 0;
            bool hasRadius = reg.RadiusDistrib != null && reg.RadiusDistrib.length > 0;

            for (int i = 0; i < particleCount; i++)
            {
                TempParticleSetup setup = _setupScratch[i];

                float d = reg.Damping;
                float e = reg.Elasticity;
                float s = reg.Stiffness;
                float iw = reg.Inert;
                float r = reg.Radius;

                // t is the particle's distance along the chain as a fraction of the longest path.
                // Example: a straight chain with two segments of length 1 gives t = 0, 0.5 and 1
                // for its three particles. When the longest path is 0, every curve is skipped.
                if (boneTotalLength > 0f)
                {
                    float t = setup.BoneLength / boneTotalLength;
                    if (hasDamp) d *= reg.DampingDistrib.Evaluate(t);
                    if (hasElast) e *= reg.ElasticityDistrib.Evaluate(t);
                    if (hasStiff) s *= reg.StiffnessDistrib.Evaluate(t);
                    if (hasInert) iw *= reg.InertDistrib.Evaluate(t);
                    if (hasRadius) r *= reg.RadiusDistrib.Evaluate(t);
                }

                // After curve scaling, the four factors are clamped to 0..1 and the radius to at
                // least 0.
                d = Mathf.Clamp01(d);
                e = Mathf.Clamp01(e);
                s = Mathf.Clamp01(s);
                iw = Mathf.Clamp01(iw);
                r = Mathf.Max(r, 0f);

                int currentParticleIdx = particleStart + i;
                int tIdx = -1;
                // End particles have a null transform and get no transform slot, so tIdx stays -1.
                if (setup.Transform != null)
                {
                    tIdx = _particleTransforms.length;
                    _particleTransforms.Add(setup.Transform);
                    _transformToParticle.Add(currentParticleIdx);
                }

                // BoneIndex holds the dense index at registration time; UnregisterDynamicBone and
                // CompactParticles rewrite it when the bone moves.
                _particles.Add(new ParticleData
                {
                    BoneIndex = boneDenseIndex,
                    ParentLocalIndex = setup.ParentLocalIndex,
                    TransformIndex = tIdx,
                    ChildCount = setup.ChildCount,
                    Damping = d,
                    Elasticity = e,
                    Stiffness = s,
                    Inert = iw,
                    Radius = r,
                    BoneLength = setup.BoneLength,
                    Position = setup.Position,
                    PrevPosition = setup.Position,
                    EndOffset = setup.EndOffset,
                    InitLocalPosition = setup.InitLocalPosition,
                    InitLocalRotation = setup.InitLocalRotation,
                    TempWorldRotation = quaternion.identity
                });
                // One snapshot slot and one output slot are added per particle to keep these lists
                // aligned with _particles.
                _particleSnapshots.Add(default);
                _particleOutputs.Add(default);
            }

            // The handles are copied into a new range at the end of the shared list. Negative
            // entries, such as -1 from a rejected RegisterCollider, are dropped and not counted.
            // Handles are not checked against registered colliders here.
            int colliderStart = _boneColliderHandles.Length;
            int colliderCount = 0;
            if (reg.ColliderHandles != null)
            {
                int hCount = reg.ColliderHandles.Count;
                for (int i = 0; i < hCount; i++)
                {
                    int h = reg.ColliderHandles[i];
                    if (h >= 0)
                    {
                        _boneColliderHandles.Add(h);
                        colliderCount++;
                    }
                }
            }

            // Gravity is converted into the root's local space once, using the root's rotation at
            // registration time.
            Vector3 localGravity = reg.Root.InverseTransformDirection(reg.Gravity);
            // Only the x component of the owner's lossy scale is used, taken as an absolute value.
            float objectScale = Mathf.Abs(reg.OwnerTransform.lossyScale.x);

            // Time starts at 0, the per-frame flags start cleared, and a negative UpdateRate is
            // raised to 0.
            _bones.Add(new BoneState
            {
                ParticleStart = particleStart,
                ParticleCount = particleCount,
                ColliderStart = colliderStart,
                ColliderCount = colliderCount,
                RefTransformIndex = refIndex,
                UpdateRate = Mathf.Max(reg.UpdateRate, 0f),
                Time = 0f,
                Weight = reg.Weight,
                DistanceToObject = reg.DistanceToObject,
                ObjectScale = objectScale,
                Gravity = reg.Gravity,
                LocalGravity = localGravity,
                Force = reg.Force,
                ObjectMove = float3.zero,
                ObjectPrevPosition = reg.OwnerTransform.position,
                FreezeAxis = (byte)reg.FreezeAxis,
                DistantDisable = reg.DistantDisable ? (byte)1 : (byte)0,
                DistantDisabled = 0,
                IsAnimatePhysics = reg.IsAnimatePhysics ? (byte)1 : (byte)0,
                Enabled = reg.Enabled ? (byte)1 : (byte)0,
                NeedsReset = 0,
                AppliedThisFrame = 0
            });

            // Cleared again so the scratch list keeps no Transform references between
            // registrations.
            _setupScratch.Clear();
            return boneHandle;
        }

        /// <summary>
        /// Adds one entry for t, or an end point when t is null, and then recurses into each child
        /// that is not excluded. Entries therefore end up in depth-first pre-order, and every
        /// ParentLocalIndex points to an earlier entry. boneLength is the distance walked from the
        /// root to this entry, and boneTotalLength keeps the largest such distance.
        /// </summary>
        private void AppendParticlesRecursive(in DynamicBoneRegistration reg, Transform t, int parentLocalIndex, float boneLength, ref float boneTotalLength)
        {
            TempParticleSetup entry = new TempParticleSetup
            {
                Transform = t,
                ParentLocalIndex = parentLocalIndex,
                EndOffset = Vector3.zero,
                InitLocalPosition = Vector3.zero,
                InitLocalRotation = Quaternion.identity,
                ChildCount = 0
            };

            // ChildCount is the raw Transform child count, so it includes excluded children.
            if (t != null)
            {
                entry.Position = t.position;
                entry.InitLocalPosition = t.localPosition;
                entry.InitLocalRotation = t.localRotation;
                entry.ChildCount = t.childCount;
            }
            else
            {
                // A null t is passed only for an end point below a transform-backed entry, so
                // parentLocalIndex is valid here and that entry's Transform is non-null.
                Transform parent = _setupScratch[parentLocalIndex].Transform;
                // With EndLength set, the end point extends the grandparent-to-parent direction by
                // one segment and is then scaled. Example: grandparent at (0,0,0) and parent at
                // (0,1,0), unrotated and unscaled; the point (0,2,0) is (0,1,0) in the parent's
                // space, and an EndLength of 0.5 gives EndOffset (0,0.5,0).
                if (reg.EndLength > 0f)
                {
                    Transform grandParent = parent.parent;
                    if (grandParent != null)
                    {
                        entry.EndOffset = parent.InverseTransformPoint(parent.position * 2f - grandParent.position) * reg.EndLength;
                    }
                    else
                    {
                        // Without a grandparent there is no direction to extend, so the offset
                        // lies along the parent's local x axis.
                        entry.EndOffset = new Vector3(reg.EndLength, 0f, 0f);
                    }
                }
                else
                {
                    // Otherwise EndOffset is read in the owner's space, turned into a world
                    // direction, placed relative to the parent and then expressed in the parent's
                    // local space.
                    entry.EndOffset = parent.InverseTransformPoint(reg.OwnerTransform.TransformDirection(reg.EndOffset) + parent.position);
                }
                // The end particle's world position is that offset applied through the parent's
                // current transform.
                entry.Position = parent.TransformPoint(entry.EndOffset);
            }

            // The root, with parentLocalIndex -1, keeps BoneLength 0; every other entry adds the
            // straight-line distance to its parent.
            if (parentLocalIndex >= 0)
            {
                Transform parent = _setupScratch[parentLocalIndex].Transform;
                boneLength += (parent.position - entry.Position).magnitude;
                entry.BoneLength = boneLength;
                if (boneLength > boneTotalLength)
                {
                    boneTotalLength = boneLength;
                }
            }

            // The index is read before Add so that the children can store it as their
            // ParentLocalIndex.
            int currentIdx = _setupScratch.Count;
            _setupScratch.Add(entry);

            if (t == null)
            {
                return;
            }

            int childCount = t.childCount;
            IList<Transform> exclusions = reg.Exclusions;
            int exclusionCount = exclusions != null ? exclusions.Count : 0;

            // Each child is compared by reference against the exclusion list, so excluding a child
            // also drops its whole subtree.
            for (int i = 0; i < childCount; i++)
            {
                Transform child = t.GetChild(i);
                bool excluded = false;
                for (int k = 0; k < exclusionCount; k++)
                {
                    if (exclusions[k] == child)
                    {
                        excluded = true;
                        break;
                    }
                }
                if (!excluded)
                {
                    AppendParticlesRecursive(in reg, child, currentIdx, boneLength, ref boneTotalLength);
                }
            }

            // Only a leaf transform gets an end particle, and only when EndLength or EndOffset
            // requests one.
            if (childCount == 0 && (reg.EndLength > 0f || reg.EndOffset != Vector3.zero))
            {
                AppendParticlesRecursive(in reg, null, currentIdx, boneLength, ref boneTotalLength);
            }
        }

        /// <summary>
        /// Removes a bone in place. Its transform and reference slots are released right away, but
        /// its particles and collider-handle range stay in the flat lists and are counted as dead
        /// until compaction.
        /// </summary>
        public void UnregisterDynamicBone(int boneHandle)
        {
            if (_disposed || boneHandle < 0 || boneHandle >= _boneHandleToDense.Length)
            {
                return;
            }

            CompletePendingJobs();
            int denseIdx = _boneHandleToDense[boneHandle];
            if (denseIdx < 0)
            {
                return;
            }

            BoneState bone = _bones[denseIdx];

            // Unmap particle transforms
            int pStart = bone.ParticleStart;
            int pEnd = pStart + bone.ParticleCount;
            // _particles[j] is read again on every pass because a swap-back below can move a later
            // particle of this same bone into a new transform slot and rewrite its TransformIndex.
            for (int j = pStart; j < pEnd; j++)
            {
                ParticleData p = _particles[j];
                int tIdx = p.TransformIndex;
                if (tIdx >= 0)
                {
                    // Removing transform slot tIdx moves the last slot into it, and the particle
                    // that owns the moved transform gets TransformIndex set to tIdx. Example:
                    // slots for particles [4,9,12]; removing slot 0 leaves [12,9], and particle 12
                    // now has TransformIndex 0.
                    _particleTransforms.RemoveAtSwapBack(tIdx);
                    _transformToParticle.RemoveAtSwapBack(tIdx);

                    if (tIdx < _transformToParticle.Length)
                    {
                        int movedParticle = _transformToParticle[tIdx];
                        ParticleData updatedMover = _particles[movedParticle];
                        updatedMover.TransformIndex = tIdx;
                        _particles[movedParticle] = updatedMover;
                    }

                    p.TransformIndex = -1;
                    p.BoneIndex = -1;
                    _particles[j] = p;
                }
            }

            // The ranges are not removed here; their sizes feed the compaction thresholds.
            _deadParticleCount += bone.ParticleCount;
            _deadColliderRefCount += bone.ColliderCount;

            // Unmap reference transforms
            if (bone.RefTransformIndex >= 0)
            {
                // The same swap-back repair applies to reference slots: the bone whose reference
                // moved into rIdx is found by handle, and its RefTransformIndex is updated.
                int rIdx = bone.RefTransformIndex;
                _refTransforms.RemoveAtSwapBack(rIdx);
                _refSnapshots.RemoveAtSwapBack(rIdx);
                _refDenseToBoneHandle.RemoveAtSwapBack(rIdx);

                if (rIdx < _refDenseToBoneHandle.Length)
                {
                    int movedRefBoneHandle = _refDenseToBoneHandle[rIdx];
                    int movedRefBoneDense = _boneHandleToDense[movedRefBoneHandle];
                    if (movedRefBoneDense >= 0)
                    {
                        BoneState movedBone = _bones[movedRefBoneDense];
                        movedBone.RefTransformIndex = rIdx;
                        _bones[movedRefBoneDense] = movedBone;
                    }
                }
            }

            // Free bone dense slot & handles
            _boneHandleToDense[boneHandle] = -1;
            _freeBoneHandles.Push(boneHandle);

            // These four lists are removed at the same index so they stay aligned.
            _bones.RemoveAtSwapBack(denseIdx);
            _boneDenseToHandle.RemoveAtSwapBack(denseIdx);
            _ownerTransforms.RemoveAtSwapBack(denseIdx);
            _ownerSnapshots.RemoveAtSwapBack(denseIdx);

            // If another bone moved into denseIdx, its handle mapping and the BoneIndex of each of
            // its particles are updated to the new dense index.
            if (denseIdx < _bones.Length)
            {
                int movedHandle = _boneDenseToHandle[denseIdx];
                _boneHandleToDense[movedHandle] = denseIdx;

                BoneState movedBone = _bones[denseIdx];
                int start = movedBone.ParticleStart;
                int end = start + movedBone.ParticleCount;
                for (int k = start; k < end; k++)
                {
                    ParticleData p = _particles[k];
                    p.BoneIndex = denseIdx;
                    _particles[k] = p;
                }
            }
        }

        /// <summary>
        /// Like the other per-bone setters, this ignores an unknown or freed handle, and any call
        /// after disposal, without error.
        /// </summary>
        public void SetBoneEnabled(int boneHandle, bool enabled)
        {
            if (_disposed || !TryGetDenseBoneIndex(boneHandle, out int denseIdx))
            {
                return;
            }
            CompletePendingJobs();
            BoneState b = _bones[denseIdx];
            b.Enabled = enabled ? (byte)1 : (byte)0;
            _bones[denseIdx] = b;
        }

        public void SetBoneWeight(int boneHandle, float weight)
        {
            if (_disposed || !TryGetDenseBoneIndex(boneHandle, out int denseIdx))
            {
                return;
            }
            CompletePendingJobs();
            BoneState b = _bones[denseIdx];
            // An exact float match returns early, so repeating the same weight triggers no pose
            // restore or particle reseed.
            if (b.Weight == weight)
            {
                return;
            }

            float prevW = b.Weight;
            b.Weight = weight;
            _bones[denseIdx] = b;

            // Dropping to 0 restores each transform-backed particle to its registration-time local
            // pose right away, and rising from exactly 0 reseeds the particles from the
            // transforms' current positions. Example: 0.5 to 0 restores the pose, 0 to 0.3
            // reseeds, and 0.3 to 0.6 does neither.
            if (weight == 0f)
            {
                InitBoneTransformsImmediateInternal(denseIdx);
            }
            else if (prevW == 0f)
            {
                ResetBoneParticlesImmediateInternal(denseIdx);
            }
        }

        public float GetBoneWeight(int boneHandle)
        {
            if (_disposed || !TryGetDenseBoneIndex(boneHandle, out int denseIdx))
            {
                return 0f;
            }
            CompletePendingJobs();
            return _bones[denseIdx].Weight;
        }

        /// <summary>
        /// Updates the bone's parameters in place. A non-null colliderHandles replaces the bone's
        /// collider range: the old range is counted as dead and a new one is appended, with
        /// negative handles dropped. Passing null keeps the current colliders.
        /// </summary>
        public void SyncBoneDynamicParams(int boneHandle, Vector3 gravity, Vector3 force, float updateRate, float distanceToObject, bool distantDisable, BoneFreezeAxis freezeAxis, bool isAnimatePhysics, IList<int> colliderHandles = null)
        {
            if (_disposed || !TryGetDenseBoneIndex(boneHandle, out int denseIdx))
            {
                return;
            }

            CompletePendingJobs();
            BoneState b = _bones[denseIdx];
            b.Gravity = gravity;
            b.Force = force;
            b.UpdateRate = Mathf.Max(updateRate, 0f);
            b.DistanceToObject = distanceToObject;
            b.DistantDisable = distantDisable ? (byte)1 : (byte)0;
            b.FreezeAxis = (byte)freezeAxis;
            b.IsAnimatePhysics = isAnimatePhysics ? (byte)1 : (byte)0;

            if (colliderHandles != null)
            {
                _deadColliderRefCount += b.ColliderCount;

                int cStart = _boneColliderHandles.Length;
                int cCount = 0;
                int hCount = colliderHandles.Count;
                for (int i = 0; i < hCount; i++)
                {
                    int h = colliderHandles[i];
                    if (h >= 0)
                    {
                        _boneColliderHandles.Add(h);
                        cCount++;
                    }
                }
                b.ColliderStart = cStart;
                b.ColliderCount = cCount;
            }

            _bones[denseIdx] = b;
        }

        /// <summary>
        /// With immediate, the particles are reseeded now from the transforms. Otherwise only
        /// NeedsReset is set on the bone; ResetBoneParticlesImmediateInternal clears that flag when
        /// it runs.
        /// </summary>
        public void ResetBoneParticles(int boneHandle, bool immediate = false)
        {
            if (_disposed || !TryGetDenseBoneIndex(boneHandle, out int denseIdx))
            {
                return;
            }

            CompletePendingJobs();
            if (immediate)
            {
                ResetBoneParticlesImmediateInternal(denseIdx);
            }
            else
            {
                BoneState b = _bones[denseIdx];
                b.NeedsReset = 1;
                _bones[denseIdx] = b;
            }
        }

        /// <summary>
        /// Writes the stored initial local position and rotation back onto each transform-backed
        /// particle of the bone, on the main thread.
        /// </summary>
        public void InitBoneTransformsImmediate(int boneHandle)
        {
            if (_disposed || !TryGetDenseBoneIndex(boneHandle, out int denseIdx))
            {
                return;
            }
            CompletePendingJobs();
            InitBoneTransformsImmediateInternal(denseIdx);
        }

        private void InitBoneTransformsImmediateInternal(int denseIdx)
        {
            BoneState b = _bones[denseIdx];
            int pStart = b.ParticleStart;
            int pEnd = pStart + b.ParticleCount;
            for (int i = pStart; i < pEnd; i++)
            {
                ParticleData p = _particles[i];
                if (p.TransformIndex >= 0)
                {
                    Transform t = _particleTransforms[p.TransformIndex];
                    // Unity reports a destroyed Transform as null, so transforms destroyed after
                    // registration are skipped.
                    if (t != null)
                    {
                        t.localPosition = p.InitLocalPosition;
                        t.localRotation = p.InitLocalRotation;
                    }
                }
            }
        }

        /// <summary>
        /// Reseeds Position and PrevPosition of every particle in the bone from the scene.
        /// Transform-backed particles take their transform's world position, and end particles take
        /// the parent transform's point at EndOffset.
        /// </summary>
        private void ResetBoneParticlesImmediateInternal(int denseIdx)
        {
            BoneState b = _bones[denseIdx];
            int pStart = b.ParticleStart;
            int pCount = b.ParticleCount;

            for (int i = 0; i < pCount; i++)
            {
                int particleIdx = pStart + i;
                ParticleData p = _particles[particleIdx];

                if (p.TransformIndex >= 0)
                {
                    Transform t = _particleTransforms[p.TransformIndex];
                    if (t != null)
                    {
                        float3 pos = t.position;
                        p.Position = pos;
                        p.PrevPosition = pos;
                    }
                }
                else if (p.ParentLocalIndex >= 0)
                {
                    int parentIdx = pStart + p.ParentLocalIndex;
                    int transformIdx = _particles[parentIdx].TransformIndex;
                    if (transformIdx >= 0)
                    {
                        Transform t = _particleTransforms[transformIdx];
                        if (t != null)
                        {
                            float3 endPos = t.TransformPoint(p.EndOffset);
                            p.Position = endPos;
                            p.PrevPosition = endPos;
                        }
                    }
                }
                _particles[particleIdx] = p;
            }

            // The owner's current position becomes the previous position, and the deferred reset
            // flag is cleared.
            Transform owner = _ownerTransforms[denseIdx];
            if (owner != null)
            {
                b.ObjectPrevPosition = owner.position;
            }
            b.NeedsReset = 0;
            _bones[denseIdx] = b;
        }

        /// <summary>
        /// Example: with 40 particles of which 20 are dead, 20 is below 256, but 20 * 2 &gt;= 40,
        /// so the particle list is compacted. The collider-handle list is tested the same way,
        /// separately.
        /// </summary>
        private void CompactIfNeeded()
        {
            if (_deadParticleCount >= CompactionThreshold || (_deadParticleCount > 0 && _deadParticleCount * 2 >= _particles.Length))
            {
                CompactParticles();
            }

            if (_deadColliderRefCount >= CompactionThreshold || (_deadColliderRefCount > 0 && _deadColliderRefCount * 2 >= _boneColliderHandles.Length))
            {
                CompactColliderHandles();
            }
        }

        /// <summary>
        /// Rebuilds _particles from the live bones' ranges only, in dense bone order. It rewrites
        /// each bone's ParticleStart, each particle's BoneIndex and the _transformToParticle
        /// entries of transform-backed particles.
        /// </summary>
        private void CompactParticles()
        {
            int aliveCount = 0;
            int boneCount = _bones.Length;
            for (int i = 0; i < boneCount; i++)
            {
                aliveCount += _bones[i].ParticleCount;
            }

            // At least 64 slots are reserved even when few particles survive.
            NativeList<ParticleData> denseParticles = new NativeList<ParticleData>(math.max(aliveCount, 64), Allocator.Persistent);
            for (int i = 0; i < boneCount; i++)
            {
                BoneState b = _bones[i];
                int oldStart = b.ParticleStart;
                int newStart = denseParticles.Length;

                int count = b.ParticleCount;
                for (int j = 0; j < count; j++)
                {
                    ParticleData p = _particles[oldStart + j];
                    p.BoneIndex = i;
                    int newIdx = newStart + j;
                    if (p.TransformIndex >= 0)
                    {
                        _transformToParticle[p.TransformIndex] = newIdx;
                    }
                    denseParticles.Add(p);
                }

                b.ParticleStart = newStart;
                _bones[i] = b;
            }

            // The old list is disposed and replaced. The snapshot and output lists are only
            // resized to the new count, so their elements are not moved along with the particles.
            _particles.Dispose();
            _particles = denseParticles;
            _particleSnapshots.ResizeUninitialized(_particles.Length);
            _particleOutputs.ResizeUninitialized(_particles.Length);
            _deadParticleCount = 0;
        }

        /// <summary>
        /// Rebuilds the collider-handle list the same way: each live bone's range is copied in
        /// dense bone order and its ColliderStart is rewritten. Ranges of removed bones, and ranges
        /// replaced in SyncBoneDynamicParams, are dropped.
        /// </summary>
        private void CompactColliderHandles()
        {
            int validCount = 0;
            int boneCount = _bones.Length;
            for (int i = 0; i < boneCount; i++)
            {
                validCount += _bones[i].ColliderCount;
            }

            NativeList<int> denseHandles = new NativeList<int>(math.max(validCount, 32), Allocator.Persistent);
            for (int i = 0; i < boneCount; i++)
            {
                BoneState b = _bones[i];
                int oldStart = b.ColliderStart;
                int newStart = denseHandles.Length;
                int count = b.ColliderCount;

                for (int j = 0; j < count; j++)
                {
                    int handle = _boneColliderHandles[oldStart + j];
                    denseHandles.Add(handle);
                }
                b.ColliderStart = newStart;
                _bones[i] = b;
            }

            _boneColliderHandles.Dispose();
            _boneColliderHandles = denseHandles;
            _deadColliderRefCount = 0;
        }

        /// <summary>
        /// Returns false for out-of-range handles and for freed handles whose slot holds -1; in
        /// both cases denseIdx is -1.
        /// </summary>
        private bool TryGetDenseBoneIndex(int boneHandle, out int denseIdx)
        {
            if (boneHandle >= 0 && boneHandle < _boneHandleToDense.Length)
            {
                denseIdx = _boneHandleToDense[boneHandle];
                return denseIdx >= 0;
            }
            denseIdx = -1;
            return false;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(DynamicBoneJobManager));
            }
        }

        /// <summary>
        /// Schedules the init job over every transform-backed particle and stores its handle as
        /// pending. With no bones or no particle transforms, nothing is scheduled, default is
        /// returned and nothing is left pending.
        /// </summary>
        public JobHandle SchedulePreUpdate(bool animatePhysics)
        {
            ThrowIfDisposed();
            CompletePendingJobs();

            if (_bones.Length == 0 || _particleTransforms.length == 0)
            {
                return default;
            }

            // The job receives array views of the native lists, which is why every method that
            // grows or reorders them completes the pending job first.
            InitParticleTransformsJob initJob = new InitParticleTransformsJob
            {
                TargetAnimatePhysics = animatePhysics ? (byte)1 : (byte)0,
                TransformToParticle = _transformToParticle.AsArray(),
                Particles = _particles.AsArray(),
                Bones = _bones.AsArray()
            };

            _pendingHandle = initJob.Schedule(_particleTransforms);
            _hasPendingJob = true;
            return _pendingHandle;
        }

        public void CompletePreUpdate()
        {
            CompletePendingJobs();
        }

        /// <summary>
        /// Schedules the job and waits for it at once, for callers that do not overlap it with
        /// other main-thread work.
        /// </summary>
        public void RunPreUpdate(bool animatePhysics)
        {
            SchedulePreUpdate(animatePhysics);
            CompletePendingJobs();
        }

        /// <summary>
        /// Builds the per-frame chain: the owner, reference, particle and collider reads run side
        /// by side, the simulation waits for all of them, and the apply job writes back after the
        /// simulation. Only the apply handle is kept as pending; completing it also completes every
        /// job it depends on.
        /// </summary>
        public JobHandle ScheduleLateUpdate(float deltaTime, Camera mainCamera = null)
        {
            ThrowIfDisposed();
            CompletePendingJobs();
            // Compaction happens here, before any job is scheduled, because it replaces _particles
            // and _boneColliderHandles.
            CompactIfNeeded();

            if (_bones.Length == 0 || _particles.Length == 0 || _particleTransforms.length == 0)
            {
                return default;
            }

            // Without a camera, the position stays zero and HasMainCamera is 0.
            float3 camPos = float3.zero;
            byte hasCam = 0;
            if (mainCamera != null)
            {
                camPos = mainCamera.transform.position;
                hasCam = 1;
            }

            ReadOwnerTransformsJob readOwnersJob = new ReadOwnerTransformsJob
            {
                OwnerSnapshots = _ownerSnapshots.AsArray()
            };
            JobHandle readOwnersHandle = readOwnersJob.ScheduleReadOnly(_ownerTransforms, 32);

            // An optional read that is skipped keeps a default handle, and combining a default
            // handle adds no dependency.
            JobHandle readRefsHandle = default;
            if (_refTransforms.length > 0)
            {
                ReadReferenceTransformsJob readRefsJob = new ReadReferenceTransformsJob
                {
                    RefSnapshots = _refSnapshots.AsArray()
                };
                readRefsHandle = readRefsJob.ScheduleReadOnly(_refTransforms, 32);
            }

            ReadParticleTransformsJob readParticlesJob = new ReadParticleTransformsJob
            {
                TransformToParticle = _transformToParticle.AsArray(),
                ParticleSnapshots = _particleSnapshots.AsArray()
            };
            JobHandle readParticlesHandle = readParticlesJob.ScheduleReadOnly(_particleTransforms, 64);

            JobHandle prepareCollidersHandle = default;
            if (_colliderTransforms.length > 0)
            {
                PrepareCollidersJob prepareCollidersJob = new PrepareCollidersJob
                {
                    ColliderConfigs = _colliderConfigs.AsArray(),
                    CollidersWorld = _collidersWorld.AsArray()
                };
                prepareCollidersHandle = prepareCollidersJob.ScheduleReadOnly(_colliderTransforms, 32);
            }

            JobHandle combinedReadsHandle = JobHandle.CombineDependencies(readOwnersHandle, readRefsHandle, readParticlesHandle);
            combinedReadsHandle = JobHandle.CombineDependencies(combinedReadsHandle, prepareCollidersHandle);

            SimulateDynamicBonesJob simulateJob = new SimulateDynamicBonesJob
            {
                DeltaTime = deltaTime,
                MainCameraPosition = camPos,
                HasMainCamera = hasCam,
                Bones = _bones.AsArray(),
                Particles = _particles.AsArray(),
                ParticleOutputs = _particleOutputs.AsArray(),
                ParticleSnapshots = _particleSnapshots.AsArray(),
                OwnerSnapshots = _ownerSnapshots.AsArray(),
                RefSnapshots = _refSnapshots.AsArray(),
                BoneColliderHandles = _boneColliderHandles.AsArray(),
                ColliderHandleToDense = _colliderHandleToDense.AsArray(),
                CollidersWorld = _collidersWorld.AsArray()
            };

            // One work item per bone with a batch size of 1, so bones are handed to workers one at
            // a time.
            JobHandle simulateHandle = simulateJob.Schedule(_bones.Length, 1, combinedReadsHandle);

            ApplyParticleTransformsJob applyJob = new ApplyParticleTransformsJob
            {
                TransformToParticle = _transformToParticle.AsArray(),
                Particles = _particles.AsArray(),
                Bones = _bones.AsArray(),
                ParticleOutputs = _particleOutputs.AsArray()
            };

            _pendingHandle = applyJob.Schedule(_particleTransforms, simulateHandle);
            _hasPendingJob = true;
            // Sends the batched jobs to the workers now instead of waiting for the next
            // completion.
            JobHandle.ScheduleBatchedJobs();
            return _pendingHandle;
        }

        public void CompleteLateUpdate()
        {
            CompletePendingJobs();
        }

        public void RunLateUpdate(float deltaTime, Camera mainCamera = null)
        {
            ScheduleLateUpdate(deltaTime, mainCamera);
            CompletePendingJobs();
        }

        /// <summary>
        /// Waits only when a chain is pending and then clears the stored handle, so repeated calls
        /// do nothing extra.
        /// </summary>
        public void CompletePendingJobs()
        {
            if (_hasPendingJob)
            {
                _pendingHandle.Complete();
                _pendingHandle = default;
                _hasPendingJob = false;
            }
        }

        /// <summary>
        /// Running jobs are completed before the lists they use are released. _disposed is set
        /// first, so a second call returns at once and the public counts report 0; each list is
        /// disposed only if it was created.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            CompletePendingJobs();
            _disposed = true;

            if (_bones.IsCreated) _bones.Dispose();
            if (_boneDenseToHandle.IsCreated) _boneDenseToHandle.Dispose();
            if (_ownerTransforms.isCreated) _ownerTransforms.Dispose();
            if (_ownerSnapshots.IsCreated) _ownerSnapshots.Dispose();
            if (_boneHandleToDense.IsCreated) _boneHandleToDense.Dispose();

            if (_refTransforms.isCreated) _refTransforms.Dispose();
            if (_refSnapshots.IsCreated) _refSnapshots.Dispose();
            if (_refDenseToBoneHandle.IsCreated) _refDenseToBoneHandle.Dispose();

            if (_particles.IsCreated) _particles.Dispose();
            if (_particleSnapshots.IsCreated) _particleSnapshots.Dispose();
            if (_particleOutputs.IsCreated) _particleOutputs.Dispose();
            if (_particleTransforms.isCreated) _particleTransforms.Dispose();
            if (_transformToParticle.IsCreated) _transformToParticle.Dispose();

            if (_boneColliderHandles.IsCreated) _boneColliderHandles.Dispose();
            if (_colliderTransforms.isCreated) _colliderTransforms.Dispose();
            if (_colliderConfigs.IsCreated) _colliderConfigs.Dispose();
            if (_collidersWorld.IsCreated) _collidersWorld.Dispose();
            if (_colliderDenseToHandle.IsCreated) _colliderDenseToHandle.Dispose();
            if (_colliderHandleToDense.IsCreated) _colliderHandleToDense.Dispose();
        }

        /// <summary>
        /// Main-thread record of one particle, gathered during the recursive walk; Transform is
        /// null for an end point.
        /// </summary>
        private struct TempParticleSetup
        {
            public Transform Transform;
            public int ParentLocalIndex;
            /// <summary>
            /// Distance along the hierarchy from the root, summed over straight-line segments.
            /// </summary>
            public float BoneLength;
            public Vector3 Position;
            public Vector3 EndOffset;
            public Vector3 InitLocalPosition;
            public Quaternion InitLocalRotation;
            public int ChildCount;
        }
    }
}
