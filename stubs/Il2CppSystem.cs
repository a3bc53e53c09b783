// Stand-in for the game's Il2Cpp corlib (Il2CppSystem): delegates with combine and remove, and the
// generic List and Dictionary the game's fields hold.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    /// <summary>An interop delegate: one or more managed delegates invoked in order.</summary>
    public abstract class Delegate : Il2CppObjectBase
    {
        internal readonly System.Delegate[] Targets;

        protected Delegate(System.Delegate target)
        {
            Targets = new[] { target };
        }

        protected Delegate(System.Delegate[] targets)
        {
            Targets = targets;
        }

        internal static System.Delegate[] Combine(Delegate a, Delegate b)
        {
            var all = new List<System.Delegate>();
            if (a != null) all.AddRange(a.Targets);
            if (b != null) all.AddRange(b.Targets);
            return all.ToArray();
        }

        internal static System.Delegate[] Remove(Delegate a, Delegate b)
        {
            var all = new List<System.Delegate>(a == null ? new System.Delegate[0] : a.Targets);
            if (b != null)
            {
                foreach (var target in b.Targets)
                {
                    // Each of b's targets is removed on its own, at its last occurrence. The .NET
                    // Delegate.Remove that Il2CppSystem mirrors works differently: it removes b's
                    // invocation list only where that list appears whole and in order, and
                    // otherwise leaves a unchanged.
                    int at = all.LastIndexOf(target);
                    if (at >= 0) all.RemoveAt(at);
                }
            }
            return all.ToArray();
        }
    }

    public sealed class Action<T> : Delegate
    {
        public Action(System.Action<T> action) : base(action) { }

        private Action(System.Delegate[] targets) : base(targets) { }

        public void Invoke(T arg)
        {
            foreach (var target in Targets) ((System.Action<T>)target)(arg);
        }

        public static Action<T> operator +(Action<T> a, Action<T> b)
        {
            var all = Combine(a, b);
            return all.Length == 0 ? null : new Action<T>(all);
        }

        public static Action<T> operator -(Action<T> a, Action<T> b)
        {
            var all = Remove(a, b);
            return all.Length == 0 ? null : new Action<T>(all);
        }
    }

    public sealed class Action<T1, T2> : Delegate
    {
        public Action(System.Action<T1, T2> action) : base(action) { }

        private Action(System.Delegate[] targets) : base(targets) { }

        public void Invoke(T1 arg1, T2 arg2)
        {
            foreach (var target in Targets) ((System.Action<T1, T2>)target)(arg1, arg2);
        }

        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b)
        {
            var all = Combine(a, b);
            return all.Length == 0 ? null : new Action<T1, T2>(all);
        }

        public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b)
        {
            var all = Remove(a, b);
            return all.Length == 0 ? null : new Action<T1, T2>(all);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppObjectBase
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public void Clear() => _items.Clear();
    }

    public class Dictionary<TKey, TValue> : Il2CppObjectBase
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items =
            new System.Collections.Generic.Dictionary<TKey, TValue>();

        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public Enumerator GetEnumerator() => new Enumerator(_items.GetEnumerator());

        public sealed class Enumerator
        {
            private System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator _inner;

            internal Enumerator(System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator inner)
            {
                _inner = inner;
            }

            public KeyValuePair<TKey, TValue> Current => _inner.Current;

            public bool MoveNext() => _inner.MoveNext();
        }
    }
}
