// Stand-in for Il2CppSystem, the game's own copy of the .NET base library as Il2CppInterop wraps it:
// every type here is a wrapper over an unmanaged block (Il2CppObjectBase). Delegates keep the
// managed handlers they were made from; the stand-in game raises them through Invoke.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// A value boxed as IL2CPP boxes it: the header's class pointer is
        /// Il2CppClassPointerStore&lt;T&gt;.NativeClassPtr and the value sits at +16.
        /// </summary>
        public static Object Box<T>(T value) where T : unmanaged => new Boxed<T>(value);

        private sealed class Boxed<T> : Object where T : unmanaged
        {
            public unsafe Boxed(T value)
            {
                Marshal.WriteIntPtr(Pointer, Il2CppClassPointerStore<T>.NativeClassPtr);
                *(T*)((byte*)Pointer + 16) = value;
            }

            public override string ToString() => Unbox<T>().ToString();
        }
    }

    /// <summary>An IL2CPP string; the text is kept managed.</summary>
    public sealed class String : Object
    {
        private readonly string _value;

        public String(string value) { _value = value; }

        public string Value => _value;

        public override string ToString() => Value;

        public static implicit operator String(string value) => value == null ? null : new String(value);

    }

    /// <summary>
    /// An IL2CPP delegate: the managed handlers it was made from or combined of, in order.
    /// </summary>
    public class Delegate : Object
    {
        private System.Delegate[] _handlers = System.Array.Empty<System.Delegate>();

        public Delegate() { }

        /// <summary>The managed handlers, in call order.</summary>
        public System.Delegate[] Handlers
        {
            get => _handlers;
            internal set => _handlers = value;
        }

        /// <summary>A delegate of the same type calling a's handlers, then b's; null when both are null.</summary>
        public static Delegate Combine(Delegate a, Delegate b)
        {
            if (a == null) return b;
            if (b == null) return a;
            var combined = (Delegate)Activator.CreateInstance(a.GetType());
            combined.Handlers = a.Handlers.Concat(b.Handlers).ToArray();
            return combined;
        }

        /// <summary>a without the last run of b's handlers; null when nothing is left.</summary>
        public static Delegate Remove(Delegate a, Delegate b)
        {
            if (a == null || b == null) return a;
            var list = a.Handlers.ToList();
            var remove = b.Handlers;
            for (int i = list.Count - remove.Length; i >= 0; i--)
            {
                bool match = true;
                for (int j = 0; j < remove.Length && match; j++)
                    match = Equals(list[i + j], remove[j]);
                if (!match) continue;
                list.RemoveRange(i, remove.Length);
                if (list.Count == 0) return null;
                var rest = (Delegate)Activator.CreateInstance(a.GetType());
                rest.Handlers = list.ToArray();
                return rest;
            }
            return a;
        }

        internal static T Join<T>(T a, T b) where T : Delegate => Combine(a, b)?.Cast<T>();
        internal static T Drop<T>(T a, T b) where T : Delegate => Remove(a, b)?.Cast<T>();
    }

    public sealed class Action : Delegate
    {
        public Action() { }

        public void Invoke()
        {
            foreach (var h in Handlers)
                if (h is System.Action a) a(); else h.DynamicInvoke();
        }

        public static Action operator +(Action a, Action b) => Join(a, b);
        public static Action operator -(Action a, Action b) => Drop(a, b);
    }

    public sealed class Action<T> : Delegate
    {
        public Action() { }

        public void Invoke(T arg)
        {
            foreach (var h in Handlers)
                if (h is System.Action<T> a) a(arg); else h.DynamicInvoke(arg);
        }

        public static Action<T> operator +(Action<T> a, Action<T> b) => Join(a, b);
    }

    public sealed class Action<T1, T2> : Delegate
    {
        public Action() { }

        public void Invoke(T1 arg1, T2 arg2)
        {
            foreach (var h in Handlers)
                if (h is System.Action<T1, T2> a) a(arg1, arg2); else h.DynamicInvoke(arg1, arg2);
        }

        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) => Join(a, b);
    }

    public sealed class Action<T1, T2, T3> : Delegate
    {
        public Action() { }

        public void Invoke(T1 arg1, T2 arg2, T3 arg3)
        {
            foreach (var h in Handlers)
                if (h is System.Action<T1, T2, T3> a) a(arg1, arg2, arg3); else h.DynamicInvoke(arg1, arg2, arg3);
        }

        public static Action<T1, T2, T3> operator +(Action<T1, T2, T3> a, Action<T1, T2, T3> b) => Join(a, b);
    }

    /// <summary>A composite format string and its boxed arguments.</summary>
    public class FormattableString : Object
    {
        private string _format;
        private Il2CppReferenceArray<Object> _arguments;


        internal FormattableString(string format, Il2CppReferenceArray<Object> arguments)
        {
            _format = format;
            _arguments = arguments ?? new Il2CppReferenceArray<Object>(0);
        }

        public string Format => _format;
        public Il2CppReferenceArray<Object> GetArguments() => _arguments;

        /// <summary>The format filled in with its arguments' texts.</summary>
        public override string ToString() =>
            string.Format(Format, GetArguments().Select(a => (object)a?.ToString()).ToArray());
    }
}

namespace Il2CppSystem.Runtime.CompilerServices
{
    using Il2CppInterop.Runtime.InteropTypes.Arrays;

    public static class FormattableStringFactory
    {
        public static FormattableString Create(string format, Il2CppReferenceArray<Object> arguments) =>
            new FormattableString(format, arguments);
    }
}

namespace Il2CppSystem.Collections
{
    /// <summary>IL2CPP's IEnumerator, a class here as Il2CppInterop makes interfaces; a stand-in enumerator derives from it.</summary>
    public abstract class IEnumerator : Object
    {
        public abstract bool MoveNext();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>IL2CPP's IEnumerator&lt;T&gt; over a managed enumerator.</summary>
    public class IEnumerator<T> : Il2CppSystem.Collections.IEnumerator
    {
        private readonly System.Collections.Generic.IEnumerator<T> _inner;

        public IEnumerator(System.Collections.Generic.IEnumerator<T> inner) { _inner = inner; }

        public override bool MoveNext() => _inner.MoveNext();
        public T Current => _inner.Current;
    }

    /// <summary>IL2CPP's IEnumerable&lt;T&gt; over a managed sequence.</summary>
    public class IEnumerable<T> : Object
    {
        private readonly System.Collections.Generic.IEnumerable<T> _inner;

        public IEnumerable(System.Collections.Generic.IEnumerable<T> inner) { _inner = inner; }

        public IEnumerator<T> GetEnumerator() => new IEnumerator<T>(_inner.GetEnumerator());
    }

    /// <summary>IL2CPP's List&lt;T&gt;; the items are kept managed.</summary>
    public class List<T> : Object, System.Collections.Generic.IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public List() { }

        private System.Collections.Generic.List<T> Items => _items;

        public int Count => Items.Count;

        public T this[int index]
        {
            get => Items[index];
        }

        public void Add(T item) => Items.Add(item);
        public bool Remove(T item) => Items.Remove(item);

        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Il2CppSystem.IO
{
    /// <summary>IL2CPP's Stream: bytes read and written one at a time.</summary>
    public abstract class Stream : Object
    {
        protected Stream() { }

        /// <summary>The next byte, or -1 at the end.</summary>
        public abstract int ReadByte();
        public abstract void WriteByte(byte value);
        public abstract long Position { get; set; }
    }

    /// <summary>A stream over a growable byte buffer.</summary>
    public sealed class MemoryStream : Stream
    {
        private readonly System.IO.MemoryStream _inner;

        public MemoryStream() { _inner = new System.IO.MemoryStream(); }
        public MemoryStream(byte[] buffer) { _inner = new System.IO.MemoryStream(buffer); }

        private System.IO.MemoryStream Inner => _inner;

        public override int ReadByte() => Inner.ReadByte();
        public override void WriteByte(byte value) => Inner.WriteByte(value);
        public override long Position { get => Inner.Position; set => Inner.Position = value; }
    }
}
