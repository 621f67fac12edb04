// Stand-in for Unity.Jobs, UnityEngine.Jobs and Unity.Burst. Every Schedule runs Execute for each
// index at once on the calling thread and hands back a finished JobHandle; Burst's attribute is a
// plain attribute.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Jobs;

namespace Unity.Burst
{
    public enum FloatMode
    {
        Fast,
    }

    public enum FloatPrecision
    {
        Standard,
    }

    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public bool CompileSynchronously { get; set; }
        public FloatMode FloatMode { get; set; }
        public FloatPrecision FloatPrecision { get; set; }
    }
}

namespace Unity.Jobs
{
    /// <summary>
    /// Jobs finish as they are scheduled, so every handle is already complete.
    /// </summary>
    public struct JobHandle
    {
        public void Complete()
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;

        public static void ScheduleBatchedJobs()
        {
        }
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>
        /// innerloopBatchCount and dependsOn are ignored here, unlike Unity, which hands indices to
        /// worker threads in batches of innerloopBatchCount and starts the job only after dependsOn
        /// completes.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
            return default;
        }
    }
}

namespace UnityEngine.Jobs
{
    /// <summary>
    /// A transform as a job sees it; not valid once the transform is destroyed.
    /// </summary>
    public struct TransformAccess
    {
        private readonly Transform m_Transform;

        internal TransformAccess(Transform transform)
        {
            m_Transform = transform;
        }

        public bool isValid => m_Transform != null;

        public Vector3 position => m_Transform.position;
        public Quaternion rotation => m_Transform.rotation;
        public Matrix4x4 localToWorldMatrix => m_Transform.localToWorldMatrix;

        public Vector3 localPosition
        {
            get => m_Transform.localPosition;
            set => m_Transform.localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_Transform.localRotation;
            set => m_Transform.localRotation = value;
        }

        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = m_Transform.position;
            rotation = m_Transform.rotation;
        }

        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation)
        {
            localPosition = m_Transform.localPosition;
            localRotation = m_Transform.localRotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            m_Transform.localPosition = localPosition;
            m_Transform.localRotation = localRotation;
        }
    }

    public struct TransformAccessArray
    {
        private List<Transform> m_Transforms;

        public TransformAccessArray(int capacity)
        {
            m_Transforms = new List<Transform>(capacity);
        }

        public bool isCreated => m_Transforms != null;
        public int length => m_Transforms.Count;
        /// <summary>
        /// Get only in this stub; Unity's TransformAccessArray indexer can also set a transform.
        /// </summary>
        public Transform this[int index] => m_Transforms[index];

        public void Add(Transform transform) => m_Transforms.Add(transform);

        /// <summary>
        /// Moves the last transform into index, so order is not kept.
        /// </summary>
        public void RemoveAtSwapBack(int index)
        {
            int last = m_Transforms.Count - 1;
            m_Transforms[index] = m_Transforms[last];
            m_Transforms.RemoveAt(last);
        }

        public void Dispose() => m_Transforms = null;
    }

    public interface IJobParallelForTransform
    {
        void Execute(int index, TransformAccess transform);
    }

    public static class IJobParallelForTransformExtensions
    {
        public static Unity.Jobs.JobHandle Schedule<T>(this T jobData, TransformAccessArray transforms, Unity.Jobs.JobHandle dependsOn = default)
            where T : struct, IJobParallelForTransform
        {
            for (int i = 0; i < transforms.length; i++)
            {
                jobData.Execute(i, new TransformAccess(transforms[i]));
            }
            return default;
        }

        /// <summary>
        /// batchSize is ignored and the job runs like Schedule, unlike Unity, which splits the
        /// transforms into batches of batchSize for worker threads.
        /// </summary>
        public static Unity.Jobs.JobHandle ScheduleReadOnly<T>(this T jobData, TransformAccessArray transforms, int batchSize, Unity.Jobs.JobHandle dependsOn = default)
            where T : struct, IJobParallelForTransform
        {
            return jobData.Schedule(transforms, dependsOn);
        }
    }
}
