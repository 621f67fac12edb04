// Stand-in for Unity.Collections: NativeArray and NativeList as structs over one shared storage,
// so a job that writes through list.AsArray() changes the list, as in the engine.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent,
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class WriteOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute
    {
    }

    internal sealed class NativeStorage<T>
    {
        public T[] Items;
        public int Length;
    }

    /// <summary>
    /// A view of the first Length items of a storage, which it shares with its list.
    /// </summary>
    public struct NativeArray<T> where T : struct
    {
        private readonly NativeStorage<T> m_Storage;

        internal NativeArray(NativeStorage<T> storage)
        {
            m_Storage = storage;
            Length = storage.Length;
        }

        public int Length { get; }

        public T this[int index]
        {
            get => m_Storage.Items[CheckIndex(index)];
            set => m_Storage.Items[CheckIndex(index)] = value;
        }

        // The backing array is larger than the view, so the bound is checked against Length.
        private int CheckIndex(int index) => (uint)index < (uint)Length ? index : throw new IndexOutOfRangeException();
    }

    public struct NativeList<T> where T : struct
    {
        private NativeStorage<T> m_Storage;

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_Storage = new NativeStorage<T> { Items = new T[Math.Max(initialCapacity, 1)] };
        }

        public bool IsCreated => m_Storage != null && m_Storage.Items != null;
        public int Length => m_Storage.Length;

        public T this[int index]
        {
            get => AsArray()[index];
            set
            {
                NativeArray<T> array = AsArray();
                array[index] = value;
            }
        }

        public void Add(in T value)
        {
            if (m_Storage.Length == m_Storage.Items.Length)
            {
                Array.Resize(ref m_Storage.Items, m_Storage.Items.Length * 2);
            }
            m_Storage.Items[m_Storage.Length++] = value;
        }

        /// <summary>
        /// Moves the last item into index, so order is not kept.
        /// </summary>
        public void RemoveAtSwapBack(int index)
        {
            int last = m_Storage.Length - 1;
            m_Storage.Items[index] = AsArray()[last];
            m_Storage.Items[last] = default;
            m_Storage.Length = last;
        }

        /// <summary>
        /// Sets the length; new items keep whatever the storage held.
        /// </summary>
        public void ResizeUninitialized(int length)
        {
            if (length > m_Storage.Items.Length)
            {
                Array.Resize(ref m_Storage.Items, length);
            }
            m_Storage.Length = length;
        }

        public NativeArray<T> AsArray() => new NativeArray<T>(m_Storage);

        public void Dispose()
        {
            m_Storage.Items = null;
            m_Storage.Length = 0;
            m_Storage = null;
        }
    }
}
