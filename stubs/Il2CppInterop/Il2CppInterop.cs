// Stand-in for Il2CppInterop (host interop runtime): object base with Pointer/Cast/TryCast, class injection registry, HideFromIl2Cpp, Il2CppStructArray.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long s_nextPointer;

        /// <summary>
        /// This is a per-process counter value, not an address, while the real Pointer is the
        /// native IL2CPP object the wrapper refers to.
        /// </summary>
        public IntPtr Pointer { get; } = (IntPtr)Interlocked.Increment(ref s_nextPointer);

        public T Cast<T>() where T : Il2CppObjectBase => (T)this;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;

        public Il2CppStructArray(long size) => _items = new T[size];

        public int Length => _items.Length;

        public T this[int index] { get => _items[index]; set => _items[index] = value; }

        // Like the interop arrays, conversions copy into / out of separate storage.
        public static implicit operator Il2CppStructArray<T>(T[] items)
        {
            if (items == null) return null;
            var array = new Il2CppStructArray<T>(items.Length);
            items.CopyTo(array._items, 0);
            return array;
        }

        public static implicit operator T[](Il2CppStructArray<T> array) => array?._items.ToArray();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> s_registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => s_registered.Add(typeof(T));

        public static bool IsRegistered(Type type) => s_registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class HideFromIl2CppAttribute : Attribute
    {
    }
}
