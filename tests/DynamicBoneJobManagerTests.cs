/*
 * Drives DynamicBoneJobManager through xunit tests that register chains and colliders, step frames
 * and read where the chain tips end up. Most tests register two or three chains set apart from
 * each other, with one parameter changed, and compare their tips after the same steps, so each
 * chain is the control for the others. Each test gets its own _manager, because xunit builds a new
 * class instance per test and disposes it afterwards. The handles returned by the Register calls
 * are the only way the tests address a bone or collider later, and several tests check how freed
 * handles are reused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace DynamicBoneBurst.Tests
{
    public sealed class DynamicBoneJobManagerTests : Scene
    {
        /// <summary>
        /// Small downward push given as Force in most tests; the sag checks compare the tip against
        /// thresholds such as -0.5 after tens of steps.
        /// </summary>
        private static readonly Vector3 Down = new(0f, -0.05f, 0f);
        /// <summary>
        /// Fresh for each test because xunit makes a new instance per test, which is why the first
        /// handle in a test can be asserted to be 0.
        /// </summary>
        private readonly DynamicBoneJobManager _manager = new();

        [Fact]
        public void Register_walks_the_chain_skips_exclusions_and_adds_end_particles()
        {
            Transform[] chain = Chain(Vector3.zero);
            Transform excluded = new GameObject("excluded").transform;
            // SetParent with false keeps the local pose, so the excluded child hangs under the
            // middle bone; listing it in Exclusions must keep it out of the particle count checked
            // below.
            excluded.SetParent(chain[1], false);

            int handle = _manager.RegisterDynamicBone(Bone(chain) with { Force = Down, EndLength = 1f, Exclusions = new[] { excluded } });
            Transform[] plain = Chain(new Vector3(0f, 0f, 5f));
            _manager.RegisterDynamicBone(Bone(plain) with { Force = Down });
            Transform[] offset = Chain(new Vector3(0f, 0f, 10f));
            _manager.RegisterDynamicBone(Bone(offset) with { Force = Down, EndOffset = new Vector3(1f, 0f, 0f) });

            Assert.Equal(0, handle);
            // A missing owner or root is refused with -1 and, as the count below shows, registers
            // nothing.
            Assert.Equal(-1, _manager.RegisterDynamicBone(Bone(chain) with { OwnerTransform = null }));
            Assert.Equal(-1, _manager.RegisterDynamicBone(Bone(chain) with { Root = null }));
            Assert.Equal(3, _manager.ActiveBoneCount);
            // Nine particle transforms for three chains of three transforms each: neither the
            // excluded child nor the end particles made from EndLength and EndOffset add to this
            // count.
            Assert.Equal(9, _manager.ActiveParticleTransformCount);

            Step(_manager, 30);
            // Only an end particle gives the last bone a tip to turn toward.
            Assert.NotEqual(Quaternion.identity, chain[2].localRotation);
            // EndOffset gives the last bone an end particle just as EndLength does.
            Assert.NotEqual(Quaternion.identity, offset[2].localRotation);
            Assert.Equal(Quaternion.identity, plain[2].localRotation);
        }

        [Fact]
        public void Distrib_curves_scale_the_parameters_along_the_chain()
        {
            Transform[] stiff = Chain(Vector3.zero);
            Transform[] loosened = Chain(new Vector3(0f, 0f, 5f));
            // Evaluated linearly by the curve type used here, this falls from 1 at time 0 to 0 at
            // time 1, so Stiffness 1 scaled by it cannot hold the whole chain the way the unscaled
            // Stiffness does.
            var tipLoose = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            _manager.RegisterDynamicBone(Bone(stiff) with { Force = Down, Stiffness = 1f });
            _manager.RegisterDynamicBone(Bone(loosened) with { Force = Down, Stiffness = 1f, StiffnessDistrib = tipLoose });

            Step(_manager, 60);

            // Stiffness 1 alone must hold the tip at y 0 to four places through 60 steps of Down.
            Assert.Equal(0f, Tip(stiff).y, 4);
            Assert.True(Tip(loosened).y < -0.5f, $"tip {Tip(loosened)}");
        }

        [Fact]
        public void A_horizontal_chain_sags_under_force_keeps_its_lengths_and_settles()
        {
            Transform[] chain = Chain(Vector3.zero);
            // Damping 0.3 lets the chain come to rest within the 300 steps, which the extra single
            // step below checks.
            _manager.RegisterDynamicBone(Bone(chain) with { Force = Down, Damping = 0.3f });

            Step(_manager, 300);
            Vector3 settled = Tip(chain);
            // One more step after the snapshot; a tip that moves less than 1e-3 during it counts
            // as settled.
            Step(_manager, 1);

            Assert.True(settled.y < -1.5f, $"tip {settled}");
            // Links of length 1 at rest must still be 1 to three places after sagging, so the
            // force bends the chain without stretching it.
            Assert.Equal(1f, (chain[1].position - chain[0].position).magnitude, 3);
            Assert.Equal(1f, (chain[2].position - chain[1].position).magnitude, 3);
            Assert.True((Tip(chain) - settled).magnitude < 1e-3f);
        }

        [Fact]
        public void Gravity_is_cancelled_in_the_registered_pose_and_acts_once_the_root_turns()
        {
            Transform[] chain = Chain(Vector3.zero);
            // Gravity here, not Force: in the pose it was registered in, the test expects it to be
            // fully cancelled, so 30 steps leave the tip at y 0 to four places.
            _manager.RegisterDynamicBone(Bone(chain) with { Gravity = new Vector3(0f, -0.05f, 0f) });

            Step(_manager, 30);
            Assert.Equal(0f, Tip(chain).y, 4);

            // A roll about the chain's own axis keeps the chain horizontal but turns the root's
            // registered gravity sideways, so none of the real gravity is cancelled any more.
            chain[0].parent.localRotation = Quaternion.AngleAxis(90f, new Vector3(1f, 0f, 0f));
            Step(_manager, 30);
            Assert.True(Tip(chain).y < -0.5f, $"tip {Tip(chain)}");
        }

        [Fact]
        public void Stiffness_and_elasticity_hold_the_chain_toward_its_animated_pose()
        {
            Transform[] free = Chain(Vector3.zero);
            Transform[] elastic = Chain(new Vector3(0f, 0f, 5f));
            Transform[] stiff = Chain(new Vector3(0f, 0f, 10f));
            _manager.RegisterDynamicBone(Bone(free) with { Force = Down });
            _manager.RegisterDynamicBone(Bone(elastic) with { Force = Down, Elasticity = 0.2f });
            _manager.RegisterDynamicBone(Bone(stiff) with { Force = Down, Stiffness = 1f });

            Step(_manager, 60);

            // Elasticity 0.2 must leave the tip at least 0.5 higher than the free chain's.
            Assert.True(Tip(elastic).y > Tip(free).y + 0.5f, $"{Tip(elastic)} {Tip(free)}");
            // With Stiffness 1 the tip stays at its rest place, two links along x from the chain's
            // origin at z 10.
            Assert.Equal(new Vector3(2f, 0f, 10f), Round(Tip(stiff)));
        }

        [Fact]
        public void Owner_movement_carries_through_inert()
        {
            Transform[] lagging = Chain(Vector3.zero);
            Transform[] carried = Chain(new Vector3(5f, 0f, 0f));
            // Damping 1 on both chains, so any difference between them comes from Inert alone.
            _manager.RegisterDynamicBone(Bone(lagging) with { Damping = 1f });
            _manager.RegisterDynamicBone(Bone(carried) with { Damping = 1f, Inert = 1f });

            // Five frames move each owner 0.2 along z, 1 in all.
            for (int i = 0; i < 5; i++)
            {
                lagging[0].parent.localPosition += new Vector3(0f, 0f, 0.2f);
                carried[0].parent.localPosition += new Vector3(0f, 0f, 0.2f);
                Step(_manager, 1);
            }

            // Without Inert the tip trails behind: it has covered less than 0.9 of that 1.
            Assert.True(Tip(lagging).z < 0.9f, $"tip {Tip(lagging)}");
            // Inert 1 carries the whole chain with its owner: rest tip (7, 0, 0) plus the 1 along
            // z.
            Assert.Equal(new Vector3(7f, 0f, 1f), Round(Tip(carried)));
        }

        [Fact]
        public void Update_rate_runs_whole_substeps_and_zero_steps_carry_the_chain_along()
        {
            Transform[] perFrame = Chain(Vector3.zero);
            Transform[] substepped = Chain(new Vector3(0f, 0f, 5f));
            _manager.RegisterDynamicBone(Bone(perFrame) with { Force = Down });
            _manager.RegisterDynamicBone(Bone(substepped) with { Force = Down, UpdateRate = 30f });

            // 1/15 s holds two steps at 30 per second, so ten frames match twenty single steps.
            for (int i = 0; i < 20; i++)
            {
                _manager.RunPreUpdate(false);
                // The last ten frames pass 0 s, on which the substepped bone takes no step; for
                // both bones to end at twenty steps, the per-frame bone must take one step on each
                // of the twenty frames, the 0 s ones included.
                _manager.RunLateUpdate(i < 10 ? 1f / 15f : 0f);
            }
            Assert.Equal(Tip(perFrame).y, Tip(substepped).y, 4);

            // 1/120 s is a quarter step: three frames take no step and only carry the chain with
            // its owner, the fourth steps.
            Transform[] slow = Chain(new Vector3(0f, 0f, 10f));
            _manager.RegisterDynamicBone(Bone(slow) with { Force = Down, UpdateRate = 30f });
            // The owner moves 1 along z, so a chain that is only carried along ends with its tip
            // at (2, 0, 11).
            slow[0].parent.localPosition += new Vector3(0f, 0f, 1f);
            Step(_manager, 3, 1f / 120f);
            Assert.Equal(new Vector3(2f, 0f, 11f), Round(Tip(slow)));
            // Four frames of 1/120 s add up to 1/30 s, one whole step at 30 per second, and only
            // then does Down lower the tip.
            Step(_manager, 1, 1f / 120f);
            Assert.True(Tip(slow).y < 0f);
        }

        [Fact]
        public void Sphere_and_capsule_colliders_keep_the_tip_outside_or_inside()
        {
            // Two-transform chains, whose rest tips sit 1 along x from their origins, at (1, 0, 0)
            // and (1, 0, 5).
            Transform[] outside = Chain(Vector3.zero, 2);
            Transform[] inside = Chain(new Vector3(0f, 0f, 5f), 2);
            Transform colliders = NewObject("colliders", Vector3.zero).transform;
            // Height 0 against radius 0.3 gives spheres: below sits 0.5 under the first tip, in
            // its path as it falls, and around is centred on the second tip and bounds it from
            // inside.
            int below = _manager.RegisterCollider(colliders, new Vector3(1f, -0.5f, 0f), 0.3f, 0f, ColliderDirection.Y, ColliderBound.Outside, true);
            int around = _manager.RegisterCollider(colliders, new Vector3(1f, 0f, 5f), 0.3f, 0f, ColliderDirection.Y, ColliderBound.Inside, true);
            _manager.RegisterDynamicBone(Bone(outside) with { Force = Down, ColliderHandles = new[] { below } });
            _manager.RegisterDynamicBone(Bone(inside) with { Force = Down, ColliderHandles = new[] { around } });

            Step(_manager, 60);

            Assert.True((Tip(outside) - new Vector3(1f, -0.5f, 0f)).magnitude > 0.29f, $"tip {Tip(outside)}");
            // Ending above the sphere's centre and short of x 1, the tip rests on the side of the
            // sphere nearer the chain's root instead of passing under it.
            Assert.True(Tip(outside).y > -0.5f && Tip(outside).x < 1f, $"tip {Tip(outside)}");
            // Inside bound: the tip stays within radius 0.3 of the centre, with 0.001 of slack.
            Assert.True((Tip(inside) - new Vector3(1f, 0f, 5f)).magnitude <= 0.301f, $"tip {Tip(inside)}");
        }

        [Theory]
        [InlineData(ColliderDirection.X)]
        [InlineData(ColliderDirection.Y)]
        [InlineData(ColliderDirection.Z)]
        public void A_capsule_lies_along_its_direction_and_needs_a_height_over_its_diameter(ColliderDirection direction)
        {
            // Indexed by the enum's int value, so X, Y and Z must be 0, 1 and 2 for axis to match
            // direction.
            var axis = new Vector3[] { new(1f, 0f, 0f), new(0f, 1f, 0f), new(0f, 0f, 1f) }[(int)direction];
            // Beside the tip, off the capsule's axis, so the push is not along the chain.
            Vector3 side = direction == ColliderDirection.Y ? new Vector3(0f, 0f, 0.2f) : new Vector3(0f, 0.2f, 0f);
            // The offset of 1.5 along axis equals height 4 / 2 minus radius 0.5, so the test
            // expects one end of a height-4 capsule lying along axis to be centred 0.2 from the
            // resting tip at (1, 0, 0), within its radius; lying along another axis, or shrunk to
            // a sphere, it stays more than 0.5 away.
            Vector3 center = new Vector3(1f, 0f, 0f) + axis * 1.5f + side;
            var moved = new List<ColliderDirection>();
            foreach (ColliderDirection tried in new[] { ColliderDirection.X, ColliderDirection.Y, ColliderDirection.Z })
            {
                foreach (float height in new[] { 4f, 1f })
                {
                    // A new manager and chain for each of the six tries, disposed at the end of
                    // the iteration, so no earlier capsule is present.
                    using var manager = new DynamicBoneJobManager();
                    Transform[] chain = Chain(Vector3.zero, 2);
                    int capsule = manager.RegisterCollider(chain[0].parent, center, 0.5f, height, tried, ColliderBound.Outside, true);
                    // Damping 1 and no force or gravity, so after one step only the capsule can
                    // have moved the tip more than 0.1.
                    manager.RegisterDynamicBone(Bone(chain) with { Damping = 1f, ColliderHandles = new[] { capsule } });
                    Step(manager, 1);
                    if ((Tip(chain) - new Vector3(1f, 0f, 0f)).magnitude > 0.1f)
                    {
                        moved.Add(tried);
                        // Height 1 equals the diameter 1, so that try must leave the tip where it
                        // was.
                        Assert.Equal(4f, height);
                    }
                }
            }
            // Exactly one try moves the tip: the height-4 capsule lying along direction.
            Assert.Equal(new[] { direction }, moved);
        }

        [Fact]
        public void Collider_updates_enabling_and_removal_change_what_the_bone_meets()
        {
            Transform[] chain = Chain(Vector3.zero, 2);
            Transform colliderTransform = NewObject("collider", Vector3.zero).transform;
            // An inside sphere of radius 0.3 centred on the resting tip at (1, 0, 0).
            int collider = _manager.RegisterCollider(colliderTransform, new Vector3(1f, 0f, 0f), 0.3f, 0f, ColliderDirection.Y, ColliderBound.Inside, true);
            _manager.RegisterDynamicBone(Bone(chain) with { Force = Down, ColliderHandles = new[] { collider } });

            Step(_manager, 60);
            // Held means no lower than the radius 0.3 below the centre, with 0.01 of slack.
            Assert.True(Tip(chain).y > -0.31f, $"held {Tip(chain)}");
            _manager.SetColliderEnabled(collider, false);
            Step(_manager, 60);
            Assert.True(Tip(chain).y < -0.5f, $"disabled {Tip(chain)}");
            _manager.SetColliderEnabled(collider, true);
            Step(_manager, 60);
            Assert.True(Tip(chain).y > -0.31f, $"enabled {Tip(chain)}");
            // Moved to (0.7, 0.7, 0), whose lowest inside point is at y 0.4, so the tip must be
            // lifted up into it.
            _manager.UpdateCollider(collider, new Vector3(0.7f, 0.7f, 0f), 0.3f, 0f, ColliderDirection.Y, ColliderBound.Inside, true);
            Step(_manager, 60);
            Assert.True(Tip(chain).y > 0.4f, $"updated {Tip(chain)}");
            _manager.UnregisterCollider(collider);
            Step(_manager, 60);
            Assert.True(Tip(chain).y < -0.5f, $"removed {Tip(chain)}");
            // Unregistering removes the collider from the count as well as from the bone.
            Assert.Equal(0, _manager.ActiveColliderCount);
            // The next collider takes the freed handle, which the bone listed but never this one.
            _manager.RegisterCollider(colliderTransform, new Vector3(1f, 0f, 0f), 0.3f, 0f, ColliderDirection.Y, ColliderBound.Inside, true);
            Step(_manager, 60);
            Assert.True(Tip(chain).y < -0.5f, $"reused {Tip(chain)}");
        }

        [Fact]
        public void Freeze_axis_keeps_the_chain_in_the_plane_through_its_parent()
        {
            Transform[] free = Chain(Vector3.zero);
            Transform[] frozen = Chain(new Vector3(0f, 5f, 0f));
            // Half of the force pushes along z; the free chain follows it and the frozen one must
            // not.
            var force = new Vector3(0f, -0.05f, 0.05f);
            _manager.RegisterDynamicBone(Bone(free) with { Force = force });
            _manager.RegisterDynamicBone(Bone(frozen) with { Force = force, FreezeAxis = BoneFreezeAxis.Z });

            Step(_manager, 60);

            Assert.True(Tip(free).z > 0.5f, $"free {Tip(free)}");
            // With FreezeAxis Z the frozen tip keeps z 0, the plane of its parent, yet still drops
            // more than 0.5 from y 5.
            Assert.Equal(0f, Tip(frozen).z, 4);
            Assert.True(Tip(frozen).y < 4.5f, $"frozen {Tip(frozen)}");
        }

        [Fact]
        public void Distant_disable_stops_bones_out_of_range_of_the_reference_or_camera()
        {
            Transform[] byCamera = Chain(Vector3.zero);
            Transform[] byReference = Chain(new Vector3(0f, 0f, 5f));
            // The reference sits at the byReference chain's own origin, at distance 0, while the
            // camera at z 100 is beyond DistanceToObject 10 from both chains' origins.
            Transform reference = NewObject("reference", new Vector3(0f, 0f, 5f)).transform;
            Camera camera = NewObject("camera", new Vector3(0f, 0f, 100f)).AddComponent<Camera>();
            _manager.RegisterDynamicBone(Bone(byCamera) with { Force = Down, DistantDisable = true, DistanceToObject = 10f });
            _manager.RegisterDynamicBone(Bone(byReference) with { Force = Down, DistantDisable = true, DistanceToObject = 10f, ReferenceObject = reference });

            Step(_manager, 20, camera: camera);
            // Exactly 0: a bone out of range is not moved at all, not merely slowed.
            Assert.Equal(0f, Tip(byCamera).y);
            // For the second bone the reference counts instead of the camera, so this bone moves
            // although the camera is far away.
            Assert.True(Tip(byReference).y < -0.1f);

            camera.transform.localPosition = Vector3.zero;
            reference.localPosition = new Vector3(0f, 0f, 100f);
            // One frame passes before the snapshot, so the test requires the reference bone to
            // stay still only from the frame after the move onward.
            Step(_manager, 1, camera: camera);
            Vector3 stopped = Tip(byReference);
            Step(_manager, 20, camera: camera);
            Assert.True(Tip(byCamera).y < -0.1f);
            Assert.Equal(stopped, Tip(byReference));
        }

        [Fact]
        public void Enabled_and_weight_stop_restore_and_restart_the_bone()
        {
            Transform[] chain = Chain(Vector3.zero);
            int handle = _manager.RegisterDynamicBone(Bone(chain) with { Force = Down });
            Step(_manager, 20);

            _manager.SetBoneEnabled(handle, false);
            Vector3 stopped = Tip(chain);
            // Disabled, the tip must stay exactly where it was through five steps.
            Step(_manager, 5);
            Assert.Equal(stopped, Tip(chain));
            _manager.SetBoneEnabled(handle, true);
            Step(_manager, 5);
            Assert.NotEqual(stopped, Tip(chain));

            _manager.SetBoneWeight(handle, 0f);
            Assert.Equal(0f, _manager.GetBoneWeight(handle));
            // Checked before any step: weight 0 puts the chain back to its rest pose at once, tip
            // (2, 0, 0).
            Assert.Equal(new Vector3(2f, 0f, 0f), Round(Tip(chain)));
            Step(_manager, 5);
            Assert.Equal(new Vector3(2f, 0f, 0f), Round(Tip(chain)));

            // From 0 the particles restart at the rest pose, not where the chain hung before.
            _manager.SetBoneWeight(handle, 1f);
            Assert.Equal(1f, _manager.GetBoneWeight(handle));
            Step(_manager, 1);
            Assert.True(Tip(chain).y > -0.2f, $"tip {Tip(chain)}");
            // Only handle is registered, so handle + 1 names no bone, and reading its weight
            // answers 0 rather than throwing.
            Assert.Equal(0f, _manager.GetBoneWeight(handle + 1));
        }

        [Fact]
        public void Reset_and_init_put_the_chain_back_to_its_current_and_rest_pose()
        {
            Transform[] deferred = Chain(Vector3.zero);
            Transform[] immediate = Chain(new Vector3(0f, 0f, 5f));
            Transform[] none = Chain(new Vector3(0f, 0f, 10f));
            int deferredHandle = _manager.RegisterDynamicBone(Bone(deferred) with { Force = Down });
            int immediateHandle = _manager.RegisterDynamicBone(Bone(immediate) with { Force = Down });
            int noneHandle = _manager.RegisterDynamicBone(Bone(none) with { Force = Down });
            Step(_manager, 40);

            foreach (int handle in new[] { deferredHandle, immediateHandle, noneHandle })
            {
                // All three have their transforms put back to rest, none included, so after the
                // step only the ResetBoneParticles calls tell them apart.
                _manager.InitBoneTransformsImmediate(handle);
            }
            // Immediate: the tip is back at rest (2, 0, 5) before any step.
            Assert.Equal(new Vector3(2f, 0f, 5f), Round(Tip(immediate)));
            _manager.ResetBoneParticles(deferredHandle);
            // true asks for the immediate form; the deferred form must still have taken effect by
            // the next step.
            _manager.ResetBoneParticles(immediateHandle, true);
            Step(_manager, 1);

            Assert.True(Tip(deferred).y > -0.2f, $"deferred {Tip(deferred)}");
            Assert.True(Tip(immediate).y > -0.2f, $"immediate {Tip(immediate)}");
            // none's particles keep the sag they had, so one step pulls its freshly reset
            // transforms back down below -0.5.
            Assert.True(Tip(none).y < -0.5f, $"none {Tip(none)}");
        }

        [Fact]
        public void Synced_parameters_act_on_the_next_frame()
        {
            Transform[] gravity = Chain(Vector3.zero);
            Transform[] slow = Chain(new Vector3(0f, 0f, 5f));
            Transform[] distant = Chain(new Vector3(0f, 0f, 10f));
            Transform[] frozen = Chain(new Vector3(0f, 0f, 15f));
            Transform[] physics = Chain(new Vector3(0f, 0f, 20f));
            Transform[] held = Chain(new Vector3(0f, 0f, 25f), 2);
            var handles = new List<int>();
            foreach (Transform[] chain in new[] { gravity, slow, distant, frozen, physics, held })
            {
                // All six are registered without force or gravity; every behaviour checked below
                // comes from the Sync calls made after registration.
                handles.Add(_manager.RegisterDynamicBone(Bone(chain)));
            }
            // With centre (1, 0, 0) given on held[0], the test expects it in that transform's
            // space, on the resting tip at (1, 0, 25).
            int collider = _manager.RegisterCollider(held[0], new Vector3(1f, 0f, 0f), 0.2f, 0f, ColliderDirection.Y, ColliderBound.Inside, true);
            Camera camera = NewObject("camera", new Vector3(0f, 0f, 100f)).AddComponent<Camera>();
            var zero = Vector3.zero;
            var side = new Vector3(0f, -0.05f, 0.05f);

            // Going by the chain each call targets, the arguments are gravity, force, update rate,
            // distance, distant disable, freeze axis, the AnimatePhysics flag and collider
            // handles.
            _manager.SyncBoneDynamicParams(handles[0], Down, zero, 0f, 0f, false, BoneFreezeAxis.None, false);
            _manager.SyncBoneDynamicParams(handles[1], zero, Down, 30f, 0f, false, BoneFreezeAxis.None, false);
            _manager.SyncBoneDynamicParams(handles[2], zero, Down, 0f, 10f, true, BoneFreezeAxis.None, false);
            _manager.SyncBoneDynamicParams(handles[3], zero, side, 0f, 0f, false, BoneFreezeAxis.Z, false);
            _manager.SyncBoneDynamicParams(handles[4], zero, Down, 0f, 0f, false, BoneFreezeAxis.None, true);
            _manager.SyncBoneDynamicParams(handles[5], zero, Down, 0f, 0f, false, BoneFreezeAxis.None, false, new[] { collider });
            // 30 frames of 1/120 s make 0.25 s: the bone synced to 30 per second gets about seven
            // whole steps while the others step every frame, so it must hang at least 0.2 higher.
            Step(_manager, 30, 1f / 120f, camera);

            Assert.True(Tip(gravity).y < -0.5f, $"gravity {Tip(gravity)}");
            Assert.True(Tip(slow).y > Tip(gravity).y + 0.2f, $"slow {Tip(slow)}");
            // The camera is 90 from this chain's origin at z 10, past distance 10, so the chain
            // never moves.
            Assert.Equal(0f, Tip(distant).y);
            Assert.True(Tip(frozen).y < -0.5f && Math.Abs(Tip(frozen).z - 15f) < 1e-4f, $"frozen {Tip(frozen)}");
            // Radius 0.2 below the centre, plus 0.01 of slack.
            Assert.True(Tip(held).y > -0.21f, $"held {Tip(held)}");

            // AnimatePhysics bones are put back to rest by the physics pre-update only.
            _manager.RunPreUpdate(false);
            Assert.True(Tip(physics).y < -0.5f, $"physics {Tip(physics)}");
            _manager.RunPreUpdate(true);
            // Rest pose of the physics chain, two links along x from its origin at z 20.
            Assert.Equal(new Vector3(2f, 0f, 20f), Round(Tip(physics)));
        }

        [Fact]
        public void Unregistering_among_several_keeps_the_rest_simulating()
        {
            using var twins = new DynamicBoneJobManager();
            var kept = new List<(Transform[] Chain, Transform[] Twin)>();
            var handles = new List<int>();
            for (int i = 0; i < 4; i++)
            {
                Transform[] chain = Chain(new Vector3(0f, 0f, 5f * i));
                Transform[] twin = Chain(new Vector3(0f, 0f, 5f * i));
                // Each bone's inside collider and reference sit at its own tip, so a bone that
                // reads another's slot after a swap-back hangs differently from its twin.
                var bone = Bone(chain) with { Force = Down, DistantDisable = true, DistanceToObject = 1f, Weight = 1f - 0.1f * i };
                // Collider i gets radius 0.2 * (i + 1) and bone i weight 1 - 0.1 * i, so every
                // bone differs from its neighbours.
                int collider = _manager.RegisterCollider(chain[0], new Vector3(1f, 0f, 0f), 0.2f * (i + 1), 0f, ColliderDirection.Y, ColliderBound.Inside, true);
                handles.Add(_manager.RegisterDynamicBone(bone with { ReferenceObject = chain[0].parent, ColliderHandles = new[] { collider } }));
                int twinCollider = twins.RegisterCollider(twin[0], new Vector3(1f, 0f, 0f), 0.2f * (i + 1), 0f, ColliderDirection.Y, ColliderBound.Inside, true);
                twins.RegisterDynamicBone(Bone(twin) with { Force = Down, DistantDisable = true, DistanceToObject = 1f, Weight = 1f - 0.1f * i, ReferenceObject = twin[0].parent, ColliderHandles = new[] { twinCollider } });
                // Bones 2 and 3 stay registered and are compared with their twins at the end.
                if (i >= 2)
                {
                    kept.Add((chain, twin));
                }
            }

            Step(_manager, 10);
            Step(twins, 10);
            _manager.UnregisterDynamicBone(handles[0]);
            // The test expects colliders registered in order to get handles 0 to 3, so these two
            // literals are the first two bones' colliders.
            _manager.UnregisterCollider(0);
            _manager.UnregisterDynamicBone(handles[1]);
            _manager.UnregisterCollider(1);
            // One frame runs with the gaps left open before a new bone is added.
            Step(_manager, 1);
            Step(twins, 1);
            Transform[] added = Chain(new Vector3(0f, 0f, 30f));
            // Freed after handles[0], handles[1] is the handle the new bone must get.
            int reused = _manager.RegisterDynamicBone(Bone(added) with { Force = Down });
            Transform[] addedTwin = Chain(new Vector3(0f, 0f, 30f));
            twins.RegisterDynamicBone(Bone(addedTwin) with { Force = Down });
            kept.Add((added, addedTwin));
            Step(_manager, 60);
            Step(twins, 60);

            Assert.Equal(handles[1], reused);
            // Bone 3 keeps its own weight 1 - 0.1 * 3 through the removals, so a handle still
            // reaches its bone after others leave.
            Assert.Equal(0.7f, _manager.GetBoneWeight(handles[3]));
            Assert.Equal(3, _manager.ActiveBoneCount);
            Assert.Equal(2, _manager.ActiveColliderCount);
            // Three chains of three transforms: the two removed chains' transforms are gone from
            // the count.
            Assert.Equal(9, _manager.ActiveParticleTransformCount);
            foreach ((Transform[] chain, Transform[] twin) in kept)
            {
                // Each remaining bone must match its twin, which never saw a removal, to three
                // places.
                Assert.Equal(Round(Tip(twin)), Round(Tip(chain)));
            }
        }

        [Fact]
        public void Scheduled_forms_match_run_forms_and_dispose_ends_the_manager()
        {
            Transform[] run = Chain(Vector3.zero);
            Transform[] scheduled = Chain(new Vector3(0f, 0f, 5f));
            // A second manager, disposed at the end of the method, runs the Schedule and Complete
            // pairs in the same order as the Run calls.
            using var other = new DynamicBoneJobManager();
            int handle = _manager.RegisterDynamicBone(Bone(run) with { Force = Down });
            other.RegisterDynamicBone(Bone(scheduled) with { Force = Down });
            for (int i = 0; i < 30; i++)
            {
                _manager.RunPreUpdate(false);
                _manager.RunLateUpdate(Dt);
                other.SchedulePreUpdate(false);
                other.CompletePreUpdate();
                other.ScheduleLateUpdate(Dt);
                other.CompleteLateUpdate();
            }
            // Both managers ran the same 30 frames, so the scheduled form must give the same tip
            // to five places.
            Assert.Equal(Tip(run).y, Tip(scheduled).y, 5);

            _manager.Dispose();
            Assert.Equal(0, _manager.ActiveBoneCount);
            Assert.Equal(0, _manager.ActiveColliderCount);
            Assert.Equal(0, _manager.ActiveParticleTransformCount);
            Assert.Throws<ObjectDisposedException>(() => _manager.RegisterDynamicBone(Bone(run)));
            Assert.Throws<ObjectDisposedException>(() => _manager.RegisterCollider(run[0], Vector3.zero, 1f, 0f, ColliderDirection.X, ColliderBound.Outside, true));
            // After Dispose only the two Register calls throw; every call from here on must return
            // quietly, a second Dispose included, or the test fails.
            _manager.UnregisterDynamicBone(handle);
            _manager.UnregisterCollider(0);
            _manager.UpdateCollider(0, Vector3.zero, 1f, 0f, ColliderDirection.X, ColliderBound.Outside, true);
            _manager.SetColliderEnabled(0, false);
            _manager.SetBoneEnabled(handle, false);
            _manager.SetBoneWeight(handle, 0f);
            _manager.SyncBoneDynamicParams(handle, Down, Down, 0f, 0f, false, BoneFreezeAxis.None, false);
            _manager.ResetBoneParticles(handle, true);
            _manager.InitBoneTransformsImmediate(handle);
            _manager.CompletePendingJobs();
            _manager.Dispose();
            // A disposed manager answers weight 0 for a handle it once held.
            Assert.Equal(0f, _manager.GetBoneWeight(handle));
        }

        /// <summary>
        /// Vector3 equality compares exactly, so positions are rounded to three decimals before
        /// Assert.Equal.
        /// </summary>
        private static Vector3 Round(Vector3 v) =>
            new((float)Math.Round(v.x, 3), (float)Math.Round(v.y, 3), (float)Math.Round(v.z, 3));

        /// <summary>
        /// Called by xunit after each test; _manager may already be disposed, as in the test above,
        /// so its Dispose must tolerate being called again.
        /// </summary>
        public override void Dispose()
        {
            _manager.Dispose();
            base.Dispose();
        }
    }
}
