// Stand-in for Il2CppInterop (the IL2CPP interop layer BepInEx uses) and the Il2CppSystem types the
// game's members take: plain managed objects with a fake native pointer. Not Il2CppInterop.
namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        private static long _next = 0x10000;
        /// <summary>A fresh, never reused pointer for a new object.</summary>
        public static IntPtr NewObject() => new(Interlocked.Add(ref _next, 16));
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer == IntPtr.Zero ? IL2CPP.NewObject() : pointer;
        public IntPtr Pointer { get; }
        /// <summary>
        /// Cast here is a plain managed type test, whereas Il2CppInterop checks the object's IL2CPP
        /// class.
        /// </summary>
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException(GetType().Name + " -> " + typeof(T).Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;
        /// <summary>
        /// Elements live in a managed T[] held by the wrapper, whereas an Il2CppInterop array wraps
        /// an array in IL2CPP native memory.
        /// </summary>
        protected Il2CppArrayBase(T[] items) : base(IntPtr.Zero) => _items = items;
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long size) : base(new T[size]) { }
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    using Il2CppInterop.Runtime.InteropTypes;

    public interface ICollection<T>
    {
        void Add(T item);
    }

    public sealed class List<T> : Il2CppObjectBase, ICollection<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public List() : base(IntPtr.Zero) { }
        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public void Add(T item) => _items.Add(item);
    }
}
