// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Camera, Time and DefaultExecutionOrderAttribute. A destroyed object compares
// equal to null but keeps its identity as a dictionary key; messages are sent by FrameRunner.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        // Set when a queued Destroy takes effect; == null is true from then on.
        internal bool m_Destroyed;

        public string name { get; set; }

        /// <summary>
        /// Takes effect at the end of the frame, or before the next frame when called between
        /// frames.
        /// </summary>
        public static void Destroy(Object obj) => FrameRunner.QueueDestroy(obj);

        // The stand-in never loads a scene, so every object already lives on.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);

        // Reference identity, so a destroyed object still finds its own dictionary entry.
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.m_Destroyed;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();

        public GameObject(string name = null)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_Components.Add(transform);
        }

        public Transform transform { get; }

        /// <summary>
        /// Runs Awake, then OnEnable when the component is enabled.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_Components.Add(component);
            if (component is Behaviour behaviour)
            {
                FrameRunner.Add(behaviour);
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        internal bool m_Started;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                if (!m_Destroyed)
                {
                    FrameRunner.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The first live, enabled camera, or null.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Behaviour behaviour in FrameRunner.s_Behaviours)
                {
                    if (behaviour is Camera camera && camera.isActiveAndEnabled)
                    {
                        return camera;
                    }
                }
                return null;
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// Lower orders run first within each phase of the frame.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
