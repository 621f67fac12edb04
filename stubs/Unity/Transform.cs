// Stand-in for UnityEngine.Transform: a real hierarchy of local position, rotation and scale,
// with the world pose and the matrix derived through every parent.
using System.Collections.Generic;
using Num = System.Numerics;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform m_Parent;
        private readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => m_Parent;
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];

        /// <summary>
        /// With worldPositionStays the world position and rotation are kept, else the local ones.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => Vector3.FromNumerics(World.Translation);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? localRotation : m_Parent.rotation * localRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        /// <summary>
        /// The world matrix with the rotation taken out leaves the scale on its diagonal.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                Num.Matrix4x4 scale = World * Num.Matrix4x4.CreateFromQuaternion(Num.Quaternion.Inverse(rotation.ToNumerics()));
                return new Vector3(scale.M11, scale.M22, scale.M33);
            }
        }

        public Matrix4x4 localToWorldMatrix => new Matrix4x4(World);

        public Vector3 TransformPoint(Vector3 position) => Vector3.FromNumerics(Num.Vector3.Transform(position.ToNumerics(), World));

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Num.Matrix4x4.Invert(World, out Num.Matrix4x4 worldToLocal);
            return Vector3.FromNumerics(Num.Vector3.Transform(position.ToNumerics(), worldToLocal));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        // Row vectors: scale, then rotate, then move, then the parent's own matrix.
        private Num.Matrix4x4 World
        {
            get
            {
                Num.Matrix4x4 local = Num.Matrix4x4.CreateScale(localScale.ToNumerics())
                    * Num.Matrix4x4.CreateFromQuaternion(localRotation.ToNumerics())
                    * Num.Matrix4x4.CreateTranslation(localPosition.ToNumerics());
                return m_Parent == null ? local : local * m_Parent.World;
            }
        }
    }
}
