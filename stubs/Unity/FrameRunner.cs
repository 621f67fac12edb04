// Stand-in for the engine's player loop: it sends MonoBehaviour messages by name, as the engine
// does, and RunFrame plays one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class FrameRunner
    {
        // Live behaviours in creation order; the order of each phase sorts a copy.
        internal static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        private static readonly List<Object> s_PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame: objects destroyed between frames go first, then Start where it is due,
        /// FixedUpdate, Update and LateUpdate on every live, enabled behaviour in
        /// DefaultExecutionOrder, and last the objects destroyed during the frame.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            FlushDestroyed();
            RunPhase("FixedUpdate");
            RunPhase("Update");
            RunPhase("LateUpdate");
            FlushDestroyed();
        }

        internal static void Add(Behaviour behaviour)
        {
            s_Behaviours.Add(behaviour);
            Send(behaviour, "Awake");
            if (behaviour.isActiveAndEnabled)
            {
                Send(behaviour, "OnEnable");
            }
        }

        /// <summary>
        /// Finds the message on the type or its bases, private or public, and does nothing where
        /// none is declared.
        /// </summary>
        internal static void Send(Behaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!s_Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_Messages[(type, message)] = method;
            }
            method?.Invoke(behaviour, null);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj != null && !s_PendingDestroy.Contains(obj))
            {
                s_PendingDestroy.Add(obj);
            }
        }

        private static void RunPhase(string message)
        {
            // OrderBy is a stable sort, so equal orders keep creation order.
            foreach (Behaviour behaviour in s_Behaviours.OrderBy(ExecutionOrder).ToList())
            {
                if (!behaviour.isActiveAndEnabled)
                {
                    continue;
                }
                if (!behaviour.m_Started)
                {
                    behaviour.m_Started = true;
                    Send(behaviour, "Start");
                }
                if (behaviour.isActiveAndEnabled)
                {
                    Send(behaviour, message);
                }
            }
        }

        private static int ExecutionOrder(Behaviour behaviour) =>
            behaviour.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0;

        private static void FlushDestroyed()
        {
            while (s_PendingDestroy.Count > 0)
            {
                Object obj = s_PendingDestroy[0];
                s_PendingDestroy.RemoveAt(0);
                if (obj is GameObject gameObject)
                {
                    DestroyGameObject(gameObject);
                }
                else if (obj is Component component && !(obj is Transform))
                {
                    DestroyComponent(component);
                    component.gameObject.m_Components.Remove(component);
                }
            }
        }

        private static void DestroyGameObject(GameObject gameObject)
        {
            if (gameObject.m_Destroyed)
            {
                return;
            }

            foreach (Component component in gameObject.m_Components.ToArray())
            {
                DestroyComponent(component);
            }

            // Each child leaves the hierarchy as it is destroyed, so the list shrinks.
            Transform transform = gameObject.transform;
            while (transform.childCount > 0)
            {
                DestroyGameObject(transform.GetChild(0).gameObject);
            }

            transform.SetParent(null, false);
            gameObject.m_Destroyed = true;
        }

        private static void DestroyComponent(Component component)
        {
            if (component.m_Destroyed)
            {
                return;
            }

            if (component is Behaviour behaviour)
            {
                if (behaviour.isActiveAndEnabled)
                {
                    Send(behaviour, "OnDisable");
                }
                Send(behaviour, "OnDestroy");
                s_Behaviours.Remove(behaviour);
            }
            component.m_Destroyed = true;
        }
    }
}
