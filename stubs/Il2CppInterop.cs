// Stand-in for the Il2CppInterop runtime: plain managed objects play the native ones, each with a
// unique non-zero Pointer, and interop casts, arrays, delegates and type injection work on them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        private static readonly Dictionary<Type, Func<Il2CppObjectBase, Il2CppObjectBase>> Casts =
            new Dictionary<Type, Func<Il2CppObjectBase, Il2CppObjectBase>>();

        protected Il2CppObjectBase()
        {
            Pointer = NewPointer();
        }

        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        /// <summary>The address of the native object; wrappers of one object share it.</summary>
        public IntPtr Pointer { get; internal set; }

        /// <summary>True once the native object behind this wrapper is gone.</summary>
        public virtual bool WasCollected => false;

        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _nextPointer, 0x10));

        /// <summary>The same native object seen as T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            if (this is T same)
            {
                return same;
            }

            // An interface wrapper registers its cast when its type is first initialised.
            RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
            lock (Casts)
            {
                return Casts.TryGetValue(typeof(T), out var cast) ? cast(this) as T : null;
            }
        }

        protected static void RegisterCast(Type target, Func<Il2CppObjectBase, Il2CppObjectBase> cast)
        {
            lock (Casts)
            {
                Casts[target] = cast;
            }
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : Il2CppObjectBase where T : Il2CppObjectBase
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(long size)
        {
            _items = new T[size];
        }

        public Il2CppReferenceArray(T[] items)
        {
            _items = items;
        }

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the interop delegate type T.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Il2CppSystem.Delegate
        {
            if (@delegate == null)
            {
                return null;
            }

            return (T)Activator.CreateInstance(typeof(T), @delegate);
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered)
            {
                Registered.Add(typeof(T));
            }
        }

        /// <summary>Whether a managed type was made known to the native side.</summary>
        internal static bool IsRegistered(Type type)
        {
            lock (Registered)
            {
                return Registered.Contains(type);
            }
        }
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>The runtime's own namespace; the plug-in imports it and calls nothing in it.</summary>
    internal static class RuntimeNamespace
    {
    }
}
