// Stand-in for the game's native base library types as the interop layer exposes them.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase { }

    public struct Boolean
    {
        public bool m_value;
        public static implicit operator bool(Boolean b) => b.m_value;
        public static implicit operator Boolean(bool b) => new() { m_value = b };
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        /// <summary>
        /// This stub keeps the items in a managed list; the interop library's List&lt;T&gt; instead
        /// wraps a list object held by the native runtime.
        /// </summary>
        private readonly System.Collections.Generic.List<T> items = new();
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppSystem.Reflection
{
    /// <summary>Keeps the namespace present for its imports.</summary>
    public static class ReflectionNamespace { }
}
