// Stand-in for the interop layer between managed code and the game's native runtime. Objects are
// plain managed objects here; each gets a unique Pointer, and casts are managed casts.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long nextPointer = 0x1000;
        /// <summary>
        /// Pointers here are made-up distinct numbers that count up from a start value, not
        /// addresses of native objects as in Il2CppInterop.
        /// </summary>
        private readonly IntPtr pointer = new(Interlocked.Add(ref nextPointer, 16));
        public IntPtr Pointer => pointer;
        public bool WasCollected { get; protected set; }
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase => (T)(object)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;
        protected Il2CppArrayBase(long length) => items = new T[length];
        protected Il2CppArrayBase(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long length) : base(length) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long length) : base(length) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new();
        public static bool IsTypeRegisteredInIl2Cpp<T>() => registered.Contains(typeof(T));
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            if (!registered.Add(typeof(T))) throw new InvalidOperationException($"{typeof(T).Name} is already registered");
        }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
