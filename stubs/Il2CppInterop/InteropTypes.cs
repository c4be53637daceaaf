// Stand-in for Il2CppInterop's object model, not the real runtime: here every object is managed,
// and Pointer is only a unique number standing for the native object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Add(ref _nextPointer, 16);
        }

        public IntPtr Pointer { get; }

        public bool WasCollected { get; protected set; }

        public T Cast<T>() where T : Il2CppObjectBase
            => TryCast<T>() ?? throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");

        // A managed type goes by its own type; a class registered with ClassInjector also casts to
        // the interfaces it was registered with, through a wrapper that calls back into it.
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            if (this is T same) return same;
            if (Injection.ClassInjector.Implements(GetType(), typeof(T)))
                return (T)Activator.CreateInstance(typeof(T), this);
            return null;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items) : base(IntPtr.Zero) => _items = items ?? Array.Empty<T>();

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public Il2CppReferenceArray(long size) : base(new T[size]) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public sealed class RegisterTypeOptions
    {
        public Type[] Interfaces { get; init; } = Array.Empty<Type>();

        public bool LogSuccess { get; init; } = true;
    }

    public static class ClassInjector
    {
        private static readonly Dictionary<Type, Type[]> Registered = new();

        // Host control: the runtime refuses to inject classes, as Il2CppInterop does when it cannot.
        public static bool Refuse { get; set; }

        public static bool IsTypeRegisteredInIl2Cpp<T>() => Registered.ContainsKey(typeof(T));

        public static void RegisterTypeInIl2Cpp<T>(RegisterTypeOptions options)
        {
            if (Refuse) throw new NotSupportedException("Il2CppInterop could not inject " + typeof(T).Name);
            Registered[typeof(T)] = options?.Interfaces ?? Array.Empty<Type>();
        }

        /// <summary>
        /// Always zero here, so the base constructor makes up a pointer; Il2CppInterop allocates a
        /// new native object of T's class instead.
        /// </summary>
        public static IntPtr DerivedConstructorPointer<T>() => IntPtr.Zero;

        /// <summary>
        /// Does nothing here; Il2CppInterop ties the managed object to its new native object.
        /// </summary>
        public static void DerivedConstructorBody(InteropTypes.Il2CppObjectBase obj) { }

        internal static bool Implements(Type type, Type iface)
            => Registered.TryGetValue(type, out var interfaces) && Array.IndexOf(interfaces, iface) >= 0;
    }
}
