/*
 * Connects DynamicBone and DynamicBoneCollider components to a DynamicBoneJobManager through one
 * persistent MonoBehaviour. The public On... methods take a component, register it with the
 * manager, and store the returned integer handle twice: in a dictionary for lookup and in a list
 * for scanning each frame. Colliders are registered lazily, the first time a bone that lists them
 * starts. Before each FixedUpdate, Update and LateUpdate pass is handed to the manager, destroyed
 * components are unregistered and changes to collider enabled flags are pushed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicBoneBurst.BepInExExample
{
    /// <summary>
    /// An execution order of 100 makes Unity call this component's FixedUpdate, Update and
    /// LateUpdate after scripts left at the default order of 0 in the same frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class DynamicBoneJobDriver : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake of the first instance and cleared only by that same instance's OnDestroy.
        /// </summary>
        public static DynamicBoneJobDriver Instance { get; private set; }

        /// <summary>
        /// Null before Awake and after OnDestroy; every entry point checks it and does nothing
        /// while it is null.
        /// </summary>
        private DynamicBoneJobManager _manager;
        /// <summary>
        /// Component-to-handle maps for the public entry points; the tracked lists below hold the
        /// same pairs for the per-frame scan, and every removal updates both.
        /// </summary>
        private readonly Dictionary<DynamicBone, int> _boneToHandle = new(128);
        private readonly Dictionary<DynamicBoneCollider, int> _colliderToHandle = new(128);

        private readonly List<TrackedBone> _trackedBones = new(128);
        private readonly List<TrackedCollider> _trackedColliders = new(128);

        /// <summary>
        /// Reused by every OnDynamicBoneStart call, so its contents are valid only until the next
        /// bone registration.
        /// </summary>
        private readonly List<int> _colliderHandleScratch = new(8);

        /// <summary>
        /// AddComponent runs Awake at once, which already sets Instance and creates the manager;
        /// the assignment after it stores the same component.
        /// </summary>
        public static DynamicBoneJobDriver EnsureCreated()
        {
            if (Instance != null)
            {
                return Instance;
            }

            var go = new GameObject("DynamicBoneJobDriver");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<DynamicBoneJobDriver>();
            return Instance;
        }

        private void Awake()
        {
            // A second instance removes its whole GameObject; its OnDestroy then leaves Instance
            // alone and finds no manager to dispose.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            _manager = new DynamicBoneJobManager(64, 512, 64);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            _manager?.Dispose();
            _manager = null;

            _boneToHandle.Clear();
            _colliderToHandle.Clear();
            _trackedBones.Clear();
            _trackedColliders.Clear();
        }

        private void FixedUpdate()
        {
            if (_manager == null)
            {
                return;
            }

            // Pruning first means destroyed components are unregistered, and collider enabled
            // changes pushed, before the manager pass runs.
            PruneDestroyedObjects();
            // FixedUpdate passes true and Update passes false, so the manager can tell the two
            // pre-update passes apart.
            _manager.RunPreUpdate(true);
        }

        private void Update()
        {
            if (_manager == null)
            {
                return;
            }

            PruneDestroyedObjects();
            _manager.RunPreUpdate(false);
        }

        private void LateUpdate()
        {
            if (_manager == null)
            {
                return;
            }

            PruneDestroyedObjects();
            // Camera.main is null when no camera is tagged MainCamera, and that null is passed on
            // unchanged.
            _manager.RunLateUpdate(Time.deltaTime, Camera.main);
        }

        public void OnDynamicBoneStart(DynamicBone bone)
        {
            if (bone == null || _manager == null)
            {
                return;
            }

            // Starting a bone that already has a handle unregisters the old one first, so repeated
            // starts leave one registration per component.
            if (_boneToHandle.TryGetValue(bone, out int existingHandle))
            {
                _manager.UnregisterDynamicBone(existingHandle);
                _boneToHandle.Remove(bone);
                RemoveTrackedBone(existingHandle);
            }

            _colliderHandleScratch.Clear();
            // Null entries and colliders the manager refused (negative handle) are skipped; a
            // collider listed twice adds its handle twice, because EnsureColliderRegistered
            // returns the cached handle.
            if (bone.m_Colliders is not null)
            {
                for (int i = 0; i < bone.m_Colliders.Count; i++)
                {
                    var col = bone.m_Colliders[i];
                    if (col == null)
                    {
                        continue;
                    }

                    int colHandle = EnsureColliderRegistered(col);
                    if (colHandle >= 0)
                    {
                        _colliderHandleScratch.Add(colHandle);
                    }
                }
            }


            // Settings are copied from the component only here; afterwards this class forwards
            // only enabled state and weight. Enabled comes from isActiveAndEnabled, so a bone
            // started while inactive registers as disabled.
            var registration = new DynamicBoneRegistration
            {
                OwnerTransform = bone.transform,
                Root = bone.m_Root,
                UpdateRate = bone.m_UpdateRate,
                IsAnimatePhysics = bone.m_UpdateMode == DynamicBone.UpdateMode.AnimatePhysics,
                Damping = bone.m_Damping,
                DampingDistrib = bone.m_DampingDistrib,
                Elasticity = bone.m_Elasticity,
                ElasticityDistrib = bone.m_ElasticityDistrib,
                Stiffness = bone.m_Stiffness,
                StiffnessDistrib = bone.m_StiffnessDistrib,
                Inert = bone.m_Inert,
                InertDistrib = bone.m_InertDistrib,
                Radius = bone.m_Radius,
                RadiusDistrib = bone.m_RadiusDistrib,
                EndLength = bone.m_EndLength,
                EndOffset = bone.m_EndOffset,
                Gravity = bone.m_Gravity,
                Force = bone.m_Force,
                FreezeAxis = (BoneFreezeAxis)bone.m_FreezeAxis,
                DistantDisable = bone.m_DistantDisable,
                ReferenceObject = bone.m_ReferenceObject,
                DistanceToObject = bone.m_DistanceToObject,
                Weight = bone.GetWeight(),
                Enabled = bone.isActiveAndEnabled,
                Exclusions = bone.m_Exclusions,
                ColliderHandles = _colliderHandleScratch,
            };

            int handle = _manager.RegisterDynamicBone(in registration);
            // A negative handle means registration failed; the bone is then untracked and every
            // later callback for it does nothing.
            if (handle >= 0)
            {
                _boneToHandle[bone] = handle;
                _trackedBones.Add(new TrackedBone { Component = bone, Handle = handle });
            }
        }

        public void OnDynamicBoneEnable(DynamicBone bone)
        {
            if (bone == null || _manager == null)
            {
                return;
            }

            // Bones never registered, or whose registration failed, are ignored by enable, disable
            // and weight calls.
            if (_boneToHandle.TryGetValue(bone, out int handle))
            {
                _manager.SetBoneEnabled(handle, true);
                _manager.ResetBoneParticles(handle, false);
            }
        }

        public void OnDynamicBoneDisable(DynamicBone bone)
        {
            if (bone == null || _manager == null)
            {
                return;
            }

            if (_boneToHandle.TryGetValue(bone, out int handle))
            {
                _manager.SetBoneEnabled(handle, false);
                _manager.InitBoneTransformsImmediate(handle);
            }
        }

        public void OnDynamicBoneSetWeight(DynamicBone bone, float weight)
        {
            if (bone == null || _manager == null)
            {
                return;
            }

            if (_boneToHandle.TryGetValue(bone, out int handle))
            {
                _manager.SetBoneWeight(handle, weight);
            }
        }

        public bool TryGetDynamicBoneWeight(DynamicBone bone, out float weight)
        {
            if (bone != null && _manager != null && _boneToHandle.TryGetValue(bone, out int handle))
            {
                weight = _manager.GetBoneWeight(handle);
                return true;
            }

            // Unregistered bones, or calls after the manager is gone, yield a weight of 1 and
            // false.
            weight = 1f;
            return false;
        }

        public int EnsureColliderRegistered(DynamicBoneCollider col)
        {
            if (col == null || _manager == null)
            {
                return -1;
            }

            // A collider already registered returns its existing handle, so many bones share one
            // collider registration.
            if (_colliderToHandle.TryGetValue(col, out int existing))
            {
                return existing;
            }

            // The enabled flag is captured once as LastEnabled; PruneDestroyedObjects compares
            // against it each frame and pushes only changes, while centre, radius, height,
            // direction and bound are read only here.
            bool enabledNow = col.enabled;
            int handle = _manager.RegisterCollider(
                col.transform,
                col.m_Center,
                col.m_Radius,
                col.m_Height,
                (ColliderDirection)col.m_Direction,
                (ColliderBound)col.m_Bound,
                enabledNow);

            // A failed registration is returned to the caller without being cached, so the next
            // call tries again.
            if (handle >= 0)
            {
                _colliderToHandle[col] = handle;
                _trackedColliders.Add(new TrackedCollider
                {
                    Component = col,
                    Handle = handle,
                    LastEnabled = enabledNow,
                });
            }

            return handle;
        }

        /// <summary>
        /// Swap-with-last removal runs in constant time but reorders the list; it stops at the
        /// first match because each handle is tracked once.
        /// </summary>
        private void RemoveTrackedBone(int handle)
        {
            for (int i = _trackedBones.Count - 1; i >= 0; i--)
            {
                if (_trackedBones[i].Handle == handle)
                {
                    int last = _trackedBones.Count - 1;
                    _trackedBones[i] = _trackedBones[last];
                    _trackedBones.RemoveAt(last);
                    return;
                }
            }
        }

        /// <summary>
        /// Unity's overloaded == reports a destroyed component as null while the managed reference
        /// survives, so this scan can detect destruction and still remove the dictionary entry
        /// keyed by that reference.
        /// </summary>
        private void PruneDestroyedObjects()
        {
            // Walking backwards keeps swap-removal from skipping entries: the element moved into
            // slot i comes from a higher, already checked index. With three entries and slot 1
            // destroyed, entry 2 moves to slot 1 and the list shrinks to two.
            for (int i = _trackedBones.Count - 1; i >= 0; i--)
            {
                var tracked = _trackedBones[i];
                if (tracked.Component == null)
                {
                    _manager.UnregisterDynamicBone(tracked.Handle);
                    _boneToHandle.Remove(tracked.Component);

                    int last = _trackedBones.Count - 1;
                    _trackedBones[i] = _trackedBones[last];
                    _trackedBones.RemoveAt(last);
                }
            }

            for (int i = _trackedColliders.Count - 1; i >= 0; i--)
            {
                var tracked = _trackedColliders[i];
                if (tracked.Component == null)
                {
                    _manager.UnregisterCollider(tracked.Handle);
                    _colliderToHandle.Remove(tracked.Component);

                    int last = _trackedColliders.Count - 1;
                    _trackedColliders[i] = _trackedColliders[last];
                    _trackedColliders.RemoveAt(last);
                    continue;
                }

                bool enabledNow = tracked.Component.enabled;
                if (enabledNow != tracked.LastEnabled)
                {
                    tracked.LastEnabled = enabledNow;
                    // tracked is a copy of the struct, so the new LastEnabled must be written back
                    // or the same change would be pushed every frame.
                    _trackedColliders[i] = tracked;
                    _manager.SetColliderEnabled(tracked.Handle, enabledNow);
                }
            }
        }

        /// <summary>
        /// Pairs a component with its manager handle; entries mirror the dictionaries above.
        /// </summary>
        private struct TrackedBone
        {
            public DynamicBone Component;
            public int Handle;
        }

        private struct TrackedCollider
        {
            public DynamicBoneCollider Component;
            public int Handle;
            public bool LastEnabled;
        }
    }
}
