// Stand-in for the engine's Unity.Collections: allocators, native containers over managed storage, fixed strings (not the real engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public partial struct NativeArray<T> : IEnumerable<T>, IDisposable
    {
        T[] items;
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public bool IsCreated => items != null;
        public int Length => items.Length;
        public ref T this[int index] => ref items[index];
        public T[] ToArray() => (T[])items.Clone();
        /// <summary>
        /// Only this copy loses its storage and other copies keep working, unlike Unity, where
        /// disposing frees the memory that every copy points to.
        /// </summary>
        public void Dispose() => items = null;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Copies share one list (the engine's list is a handle to native memory).
    public partial struct NativeList<T> : IEnumerable<T>, IDisposable
    {
        List<T> items;
        public NativeList(Allocator allocator) { items = new List<T>(); }
        public NativeList(int capacity, Allocator allocator) { items = new List<T>(capacity); }
        public bool IsCreated => items != null;
        public int Length => items.Count;
        public ref T this[int index] => ref CollectionsMarshal.AsSpan(items)[index];
        public void Add(T item) => items.Add(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public void Clear() => items.Clear();
        public void Dispose() => items = null;
        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < items.Count; i++) yield return items[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial struct FixedString32Bytes
    {
        readonly string value;
        /// <summary>
        /// Any length is kept here, while Unity's fixed strings hold only as many UTF-8 bytes as
        /// their fixed size allows.
        /// </summary>
        public FixedString32Bytes(string value) { this.value = value; }
        public static implicit operator FixedString32Bytes(string value) => new(value);
        public override string ToString() => value ?? "";
    }

    public partial struct FixedString64Bytes
    {
        readonly string value;
        public FixedString64Bytes(string value) { this.value = value; }
        public static implicit operator FixedString64Bytes(string value) => new(value);
        public override string ToString() => value ?? "";
    }

    public partial struct FixedString128Bytes
    {
        readonly string value;
        public FixedString128Bytes(string value) { this.value = value; }
        public static implicit operator FixedString128Bytes(string value) => new(value);
        public override string ToString() => value ?? "";
    }

    public partial struct FixedString512Bytes
    {
        readonly string value;
        public FixedString512Bytes(string value) { this.value = value; }
        public static implicit operator FixedString512Bytes(string value) => new(value);
        public override string ToString() => value ?? "";
    }
}
