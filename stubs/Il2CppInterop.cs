/*
 * Stand-in for the Il2Cpp interop runtime (Il2CppInterop.Runtime): the base of every wrapped
 * object, type lookup, delegate conversion and the array wrappers, all over plain managed objects.
 */
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _nextPointer;

        /// <summary>Stands for the native object's address: distinct and non-zero for each object.</summary>
        public IntPtr Pointer { get; } = new(Interlocked.Increment(ref _nextPointer));

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;

        protected Il2CppArrayBase(T[] items) => _items = items;

        public int Length => _items.Length;

        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>Re-binds the managed delegate's target and method to the interop delegate type.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Registers managed classes with the Il2Cpp domain; nothing here needs one registered.</summary>
    public static class ClassInjector { }
}
