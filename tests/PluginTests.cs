/*
 * Runs whole frames through the BepInEx plug-in and its job driver, checking registration,
 * restoring of the rest pose and teardown as seen from DynamicBone components. The plug-in is
 * attached once per process, so every test shares one driver and manager. Each test builds its own
 * chains with the Scene helpers and reads the manager's counts by reflection. Counts are compared
 * against a value read earlier in the same test, because the shared manager outlives each test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DynamicBoneBurst.BepInExExample;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DynamicBoneBurst.Tests
{
    /// <summary>
    /// Runs frames through the plug-in as BepInEx loads it, once for the whole test run.
    /// </summary>
    public sealed class PluginTests : Scene
    {
        /// <summary>
        /// This small downward force drops the default chain's tip from its rest point at (2,0,0)
        /// below y −0.5 within 30 frames.
        /// </summary>
        private static readonly Vector3 Down = new(0f, -0.05f, 0f);

        /// <summary>
        /// The static constructor runs once for the whole run. The loader object survives scene
        /// loads, and the tests then rely on DynamicBoneJobDriver.Instance being present.
        /// </summary>
        static PluginTests()
        {
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            loader.AddComponent<DynamicBoneBurstPlugin>();
        }

        public PluginTests()
        {
            // Lets what earlier tests destroyed take effect, so the driver holds none of it.
            Frames(1);
        }

        /// <summary>
        /// Reads the driver's private manager field so tests can inspect ActiveBoneCount and
        /// ActiveColliderCount. It follows whatever Instance is at the time of the call.
        /// </summary>
        private static DynamicBoneJobManager Manager => (DynamicBoneJobManager)typeof(DynamicBoneJobDriver)
            .GetField("_manager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(DynamicBoneJobDriver.Instance);

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                FrameRunner.RunFrame(Dt);
            }
        }

        /// <summary>
        /// Puts the bone on the parent of the chain root, with that root as m_Root. The colliders
        /// are copied into a new list, so a null entry reaches the bone as given.
        /// </summary>
        private DynamicBone Bone(Transform[] chain, Vector3 force, params DynamicBoneCollider[] colliders)
        {
            DynamicBone bone = chain[0].parent.gameObject.AddComponent<DynamicBone>();
            bone.m_Root = chain[0];
            bone.m_Damping = 0.1f;
            bone.m_Force = force;
            bone.m_Colliders = new List<DynamicBoneCollider>(colliders);
            return bone;
        }

        [Fact]
        public void Loading_creates_one_driver_and_a_started_bone_moves()
        {
            DynamicBoneJobDriver driver = DynamicBoneJobDriver.Instance;
            // A second driver added by hand must end up destroyed, leaving Instance unchanged.
            DynamicBoneJobDriver second = NewObject("second", Vector3.zero).AddComponent<DynamicBoneJobDriver>();
            Transform[] chain = Chain(Vector3.zero);
            Bone(chain, Down);

            Frames(30);

            Assert.NotNull(driver);
            // Unity's overloaded equality reports a destroyed component as null, which a plain
            // null assertion would not see.
            Assert.True(second == null);
            Assert.Same(driver, DynamicBoneJobDriver.Instance);
            Assert.True(Tip(chain).y < -0.5f, $"tip {Tip(chain)}");
        }

        [Fact]
        public void Colliders_are_registered_once_and_follow_their_components()
        {
            Transform[] first = Chain(Vector3.zero, 2);
            Transform[] second = Chain(Vector3.zero, 2);
            DynamicBoneCollider collider = NewObject("collider", new Vector3(1f, 0f, 0f)).AddComponent<DynamicBoneCollider>();
            collider.m_Radius = 0.2f;
            collider.m_Bound = DynamicBoneCollider.Bound.Inside;
            // The null entry and the collider shared by both bones must still add exactly one
            // registration.
            Bone(first, Down, null, collider);
            Bone(second, Down, collider);
            int before = Manager.ActiveColliderCount;

            Frames(30);
            Assert.Equal(before + 1, Manager.ActiveColliderCount);
            // The inside-bound collider keeps both tips from dropping past about −0.21.
            Assert.True(Tip(first).y > -0.21f && Tip(second).y > -0.21f, $"{Tip(first)} {Tip(second)}");

            // Disabling the component, without destroying it, must be enough for both bones to
            // stop using it.
            collider.enabled = false;
            Frames(30);
            Assert.True(Tip(first).y < -0.5f && Tip(second).y < -0.5f, $"{Tip(first)} {Tip(second)}");

            Object.Destroy(collider);
            // A single frame is enough for the destroyed collider to leave the count.
            Frames(1);
            Assert.Equal(before, Manager.ActiveColliderCount);
        }

        [Fact]
        public void A_repeated_start_replaces_the_registration()
        {
            Transform[] chain = Chain(Vector3.zero);
            DynamicBone bone = Bone(chain, Down);
            Frames(1);
            int before = Manager.ActiveBoneCount;

            // Calls the private Start a second time. The count staying equal shows the old
            // registration is replaced rather than duplicated.
            typeof(DynamicBone).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bone, null);
            Frames(30);

            Assert.Equal(before, Manager.ActiveBoneCount);
            Assert.True(Tip(chain).y < -0.5f, $"tip {Tip(chain)}");
        }

        [Fact]
        public void Disabling_restores_the_rest_pose_and_enabling_restarts_from_it()
        {
            Transform[] chain = Chain(Vector3.zero);
            DynamicBone bone = Bone(chain, Down);
            Frames(30);

            bone.enabled = false;
            // This is checked before any frame runs, so disabling restores the rest pose at once.
            Assert.Equal(new Vector3(2f, 0f, 0f), Tip(chain));
            Frames(5);
            Assert.Equal(new Vector3(2f, 0f, 0f), Tip(chain));

            bone.enabled = true;
            Frames(1);
            // After one frame the tip has only just started to fall, so the simulation restarted
            // from rest rather than from the fallen pose.
            Assert.True(Tip(chain).y < 0f && Tip(chain).y > -0.2f, $"tip {Tip(chain)}");
        }

        [Fact]
        public void Weights_go_through_the_driver_for_tracked_bones_only()
        {
            Transform[] chain = Chain(Vector3.zero);
            DynamicBone bone = Bone(chain, Down);
            DynamicBone untracked = NewObject("untracked", Vector3.zero).AddComponent<DynamicBone>();
            Frames(30);

            // A weight of zero restores the rest pose immediately.
            bone.SetWeight(0f);
            Assert.Equal(new Vector3(2f, 0f, 0f), Tip(chain));
            // A weight set through the driver must be visible through the bone's own GetWeight.
            DynamicBoneJobDriver.Instance.OnDynamicBoneSetWeight(bone, 0.25f);
            Assert.Equal(0.25f, bone.GetWeight());

            // This bone has no m_Root set, yet its SetWeight and GetWeight must still round-trip.
            untracked.SetWeight(0.5f);
            Assert.Equal(0.5f, untracked.GetWeight());
        }

        [Fact]
        public void Destroyed_bones_are_unregistered_before_the_next_step_and_the_rest_keep_moving()
        {
            Transform[] component = Chain(Vector3.zero);
            Transform[] whole = Chain(new Vector3(0f, 0f, 5f));
            Transform[] kept = Chain(new Vector3(0f, 0f, 10f));
            DynamicBone destroyed = Bone(component, Down);
            Bone(whole, Down);
            Bone(kept, Down);
            Frames(10);
            int before = Manager.ActiveBoneCount;
            Vector3 keptTip = Tip(kept);

            // Covers both ways a bone goes away: destroying only the component, and destroying its
            // whole GameObject.
            Object.Destroy(destroyed);
            Object.Destroy(whole[0].parent.gameObject);
            Frames(1);

            Assert.Equal(before - 2, Manager.ActiveBoneCount);
            Assert.Equal(new Vector3(2f, 0f, 0f), Tip(component));
            // The remaining bone must still move in the same frame in which the others were
            // removed.
            Assert.NotEqual(keptTip, Tip(kept));
        }

        [Fact]
        public void Animate_physics_bones_are_restored_in_FixedUpdate_and_normal_ones_in_Update()
        {
            Transform[] physics = Chain(Vector3.zero);
            Transform[] normal = Chain(new Vector3(0f, 0f, 5f));
            Bone(physics, Down).m_UpdateMode = DynamicBone.UpdateMode.AnimatePhysics;
            Bone(normal, Down);
            Probe probe = NewObject("probe", Vector3.zero).AddComponent<Probe>();
            probe.Tips = new[] { physics[2], normal[2] };
            Frames(10);

            // In FixedUpdate only the AnimatePhysics tip is back at 0, while the normal tip is
            // still displaced. By Update both tips are back at rest height.
            Assert.Equal(new[] { 0f, probe.InFixedUpdate[1] }, probe.InFixedUpdate);
            Assert.True(probe.InFixedUpdate[1] < -0.1f);
            Assert.Equal(new[] { 0f, 0f }, probe.InUpdate);
        }

        [Fact]
        public void Destroying_the_driver_disposes_its_manager_and_later_hooks_are_ignored()
        {
            DynamicBoneJobDriver driver = DynamicBoneJobDriver.Instance;
            DynamicBoneJobManager manager = Manager;
            Transform[] chain = Chain(Vector3.zero);
            DynamicBone bone = Bone(chain, Down);
            try
            {
                // The destruction completes during the frames that follow, after which Instance
                // must be null.
                Object.Destroy(driver.gameObject);
                Frames(10);

                Assert.Null(DynamicBoneJobDriver.Instance);
                // The manager captured earlier must now reject use as disposed.
                Assert.Throws<ObjectDisposedException>(() => manager.RegisterCollider(chain[0], Vector3.zero, 1f, 0f, ColliderDirection.X, ColliderBound.Outside, true));
                // The calls below go to the dead driver and must not fail. The collider call gets
                // −1, and weight and rest pose are still handled by the bone.
                driver.OnDynamicBoneStart(bone);
                Assert.Equal(-1, driver.EnsureColliderRegistered(NewObject("collider", Vector3.zero).AddComponent<DynamicBoneCollider>()));
                bone.SetWeight(0.5f);
                Assert.Equal(0.5f, bone.GetWeight());
                bone.enabled = false;
                Assert.Equal(new Vector3(2f, 0f, 0f), Tip(chain));
            }
            finally
            {
                // Recreates the driver so that later tests, which share the one-time setup, still
                // find one.
                DynamicBoneJobDriver.EnsureCreated();
            }
        }

        /// <summary>
        /// Reads the tips' heights after the driver's FixedUpdate and Update.
        /// </summary>
        [DefaultExecutionOrder(200)]
        private sealed class Probe : MonoBehaviour
        {
            /// <summary>
            /// Set by the test before any frames run. Both result arrays are replaced on every
            /// callback.
            /// </summary>
            public Transform[] Tips;
            public float[] InFixedUpdate;
            public float[] InUpdate;

            private void FixedUpdate() => InFixedUpdate = Array.ConvertAll(Tips, t => t.position.y);
            private void Update() => InUpdate = Array.ConvertAll(Tips, t => t.position.y);
        }
    }
}
