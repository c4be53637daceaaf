// Stand-in for the game's Il2Cpp copy of the base class library (Il2CppSystem), not the real one:
// each type here hands on to the .NET type of this process.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object(System.IntPtr pointer) : base(pointer) { }

        public Object() : base(System.IntPtr.Zero) { }

        public Type GetIl2CppType() => Type.From(GetType());
    }

    public class Type : Object
    {
        private readonly System.Type _type;

        private Type(System.Type type) => _type = type;

        public static Type From(System.Type type) => new(type);

        public System.Type ManagedType => _type;

        public string Name => _type.Name;

        public Il2CppReferenceArray<Reflection.FieldInfo> GetFields(Reflection.BindingFlags flags)
            => _type.GetFields((System.Reflection.BindingFlags)(int)flags)
                .Select(f => new Reflection.FieldInfo(f)).ToArray();
    }

    public class Exception : Object
    {
        public Exception(string message, string stackTrace = "")
        {
            Message = message;
            StackTrace = stackTrace;
        }

        public string Message { get; }

        public string StackTrace { get; }

        /// <summary>
        /// Gives only the message, a line break and the stack trace, while the base class library's
        /// Exception.ToString starts with the exception's type name.
        /// </summary>
        public override string ToString() => Message + "\n" + StackTrace;
    }

    // Hands on to this process's own garbage collector.
    public static class GC
    {
        public static int CollectionCount(int generation) => System.GC.CollectionCount(generation);

        public static long GetTotalMemory(bool forceFullCollection) => System.GC.GetTotalMemory(forceFullCollection);

        public static void Collect() => System.GC.Collect();
    }
}

namespace Il2CppSystem.Reflection
{
    /// <summary>
    /// Only five flags are declared here, fewer than the base class library's BindingFlags has;
    /// their numbers match System.Reflection.BindingFlags, which is why Type.GetFields can cast
    /// them through int.
    /// </summary>
    [System.Flags]
    public enum BindingFlags
    {
        Default = 0,
        Instance = 4,
        Static = 8,
        Public = 16,
        NonPublic = 32,
    }

    public class FieldInfo : Object
    {
        private readonly System.Reflection.FieldInfo _field;

        public FieldInfo(System.Reflection.FieldInfo field) => _field = field;

        public string Name => _field.Name;

        public Object GetValue(Object obj)
        {
            var value = _field.GetValue(obj);
            return value as Object ?? (value == null ? null : new Boxed(value));
        }

        private sealed class Boxed : Object
        {
            private readonly object _value;

            public Boxed(object value) => _value = value;

            public override string ToString() => _value.ToString();
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public bool Remove(T item) => _items.Remove(item);

        public void RemoveAt(int index) => _items.RemoveAt(index);

        public bool Contains(T item) => _items.Contains(item);

        public void Clear() => _items.Clear();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
