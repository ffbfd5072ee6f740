// Stand-in for the IL2CPP interop layer: type injection, the base of engine objects, IL2CPP arrays and lists.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }
        public IntPtr Pointer { get; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        public Il2CppArrayBase(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int index] => _items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>Managed types must be registered before the engine can create them; a derived object gets its
    /// pointer from DerivedConstructorPointer and is bound to it by DerivedConstructorBody.</summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new HashSet<Type>();
        private static long _nextPointer = 0x1000;

        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registered.Add(typeof(T));

        public static IntPtr DerivedConstructorPointer<T>()
        {
            if (!_registered.Contains(typeof(T))) throw new InvalidOperationException(typeof(T).FullName + " is not registered in IL2CPP");
            return new IntPtr(_nextPointer++);
        }

        public static void DerivedConstructorBody(Il2CppObjectBase obj)
        {
            if (obj.Pointer == IntPtr.Zero) throw new InvalidOperationException(obj.GetType().FullName + " has no IL2CPP object");
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();
        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
    }
}
