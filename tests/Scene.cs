using System;
using System.Collections.Generic;
using DynamicBoneBurst;
using UnityEngine;
using Xunit;

// The engine stand-in's objects and Harmony's patches are global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamicBoneBurst.Tests
{
    /// <summary>
    /// Builds the small hierarchies the tests run on and destroys them afterwards.
    /// </summary>
    public abstract class Scene : IDisposable
    {
        protected const float Dt = 1f / 60f;
        private readonly List<GameObject> _objects = new();

        protected GameObject NewObject(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.localPosition = position;
            _objects.Add(go);
            return go;
        }

        /// <summary>
        /// An owner at position with a chain of count transforms along +X, one unit apart, the
        /// first at the owner.
        /// </summary>
        protected Transform[] Chain(Vector3 position, int count = 3)
        {
            var chain = new Transform[count];
            Transform parent = NewObject("owner", position).transform;
            for (int i = 0; i < count; i++)
            {
                chain[i] = new GameObject("bone" + i).transform;
                chain[i].SetParent(parent, false);
                chain[i].localPosition = i == 0 ? Vector3.zero : new Vector3(1f, 0f, 0f);
                parent = chain[i];
            }
            return chain;
        }

        protected static DynamicBoneRegistration Bone(Transform[] chain) => new()
        {
            OwnerTransform = chain[0].parent,
            Root = chain[0],
            Damping = 0.1f,
            Weight = 1f,
            Enabled = true,
        };

        protected static void Step(DynamicBoneJobManager manager, int frames, float dt = Dt, Camera camera = null)
        {
            for (int i = 0; i < frames; i++)
            {
                manager.RunPreUpdate(false);
                manager.RunLateUpdate(dt, camera);
            }
        }

        protected static Vector3 Tip(Transform[] chain) => chain[chain.Length - 1].position;

        public virtual void Dispose()
        {
            foreach (GameObject go in _objects)
            {
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}
