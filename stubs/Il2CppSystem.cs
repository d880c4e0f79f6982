/*
 * Stand-in for the game's Il2Cpp corlib (Il2CppSystem): the object and type roots, the event
 * handler delegates, which the interop layer turns into classes cast from managed delegates, and
 * the generic collections, each over its managed counterpart.
 */
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => new(GetType());
    }

    public sealed class Type : Object
    {
        internal Type(System.Type managed) => Managed = managed;

        internal System.Type Managed { get; }

        public string Name => Managed.Name;
    }

    public class EventArgs : Object { }

    public sealed class EventHandler : Object
    {
        private readonly Action<Object, EventArgs> _handler;

        private EventHandler(Action<Object, EventArgs> handler) => _handler = handler;

        public static implicit operator EventHandler(Action<Object, EventArgs> handler) => new(handler);

        public void Invoke(Object sender, EventArgs e) => _handler(sender, e);
    }

    public sealed class EventHandler<TEventArgs> : Object
    {
        private readonly Action<Object, TEventArgs> _handler;

        private EventHandler(Action<Object, TEventArgs> handler) => _handler = handler;

        public static implicit operator EventHandler<TEventArgs>(Action<Object, TEventArgs> handler) => new(handler);

        public void Invoke(Object sender, TEventArgs e) => _handler(sender, e);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// This stub has only Count, the indexer and Add. The corlib's List also has Remove, Contains,
    /// Clear and the rest of the .NET List surface.
    /// </summary>
    public sealed class List<T> : Object
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);
    }

    public sealed class HashSet<T> : Object
    {
        private readonly System.Collections.Generic.HashSet<T> _items = new();

        public bool Add(T item) => _items.Add(item);

        public System.Collections.Generic.HashSet<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// This stub has only Add and enumeration, and it enumerates System pairs. The corlib's
    /// Dictionary also has an indexer, ContainsKey, TryGetValue and Remove.
    /// </summary>
    public sealed class Dictionary<TKey, TValue> : Object where TKey : notnull
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public void Add(TKey key, TValue value) => _items.Add(key, value);

        public System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }
}
