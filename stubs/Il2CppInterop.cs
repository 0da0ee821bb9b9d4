/*
 * Stand-in for Il2CppInterop (the layer that wraps the game's IL2CPP objects for managed code)
 * and for the game's runtime library Il2CppSystem: only the members the mod calls. Here every
 * "IL2CPP" object is a plain managed object, so a cast and a type name are the managed ones.
 */
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Root of the engine's and the game's classes.</summary>
    public class Il2CppObjectBase
    {
        /// <summary>This object as a T when its runtime class is one, else null.</summary>
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppTypeExtensions
    {
        /// <summary>The object's runtime class; its Name is the class name.</summary>
        public static Type GetIl2CppType(this Il2CppObjectBase obj) => obj.GetType();
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items) => _items = items;

        public int Length => _items.Length;

        public T this[int index] => _items[index];
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        private readonly global::System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);
    }
}
