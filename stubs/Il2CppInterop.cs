// Stand-in for Il2CppInterop, the bridge the mod loader puts between managed code and the game's
// IL2CPP objects. Not the real library: every stand-in object lives in an unmanaged block laid out
// as IL2CPP lays it out (a 16-byte header whose first word is the class pointer, then the fields),
// so code that reads or writes memory at an offset meets the same bytes as the wrapper's members.
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>Bytes every stand-in object owns, header included.</summary>
        public const int BlockSize = 0x200;

        // The first wrapper made for a block is its object; a later wrapper over it is a view.
        private static readonly Dictionary<IntPtr, Il2CppObjectBase> Objects = new();

        public IntPtr Pointer { get; }

        /// <summary>A new object: a fresh block headed by its class pointer.</summary>
        protected Il2CppObjectBase() : this(IntPtr.Zero, 0) { }

        /// <summary>A block of the given size, for arrays.</summary>
        protected Il2CppObjectBase(int size) : this(IntPtr.Zero, size) { }

        private Il2CppObjectBase(IntPtr unused, int size)
        {
            Pointer = Memory.Alloc(size > 0 ? size : BlockSize);
            Marshal.WriteIntPtr(Pointer, Il2CppClassPointerStore.Of(GetType()));
            lock (Objects) Objects[Pointer] = this;
        }

        /// <summary>A wrapper over a block that already exists.</summary>
        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
            if (pointer != IntPtr.Zero)
                lock (Objects) Objects.TryAdd(pointer, this);
        }

        /// <summary>The object a block belongs to, or null.</summary>
        public static Il2CppObjectBase ObjectAt(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return null;
            lock (Objects) return Objects.TryGetValue(pointer, out var o) ? o : null;
        }

        /// <summary>The object this wrapper stands for (itself, unless it is a view).</summary>
        protected Il2CppObjectBase Self => ObjectAt(Pointer) ?? this;

        public T TryCast<T>() where T : Il2CppObjectBase =>
            this as T ?? Self as T;

        public T Cast<T>() where T : Il2CppObjectBase
        {
            var cast = TryCast<T>();
            if (cast != null) return cast;
            // A view of another wrapper type over the same block (IL2CPP's interfaces are classes).
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) })
                ?? throw new InvalidCastException(GetType().Name + " is not " + typeof(T).Name);
            return (T)ctor.Invoke(new object[] { Pointer });
        }

        public unsafe T Unbox<T>() where T : unmanaged => *(T*)((byte*)Pointer + 16);
    }

    /// <summary>Unmanaged blocks for the stand-in objects; never freed, as the game's live for the run.</summary>
    public static unsafe class Memory
    {
        public static IntPtr Alloc(int size) => (IntPtr)NativeMemory.AllocZeroed((nuint)size);

        public static int ReadInt(IntPtr p, int offset) => *(int*)((byte*)p + offset);
        public static void WriteInt(IntPtr p, int offset, int value) => *(int*)((byte*)p + offset) = value;
        public static IntPtr ReadPtr(IntPtr p, int offset) => *(IntPtr*)((byte*)p + offset);
        public static void WritePtr(IntPtr p, int offset, IntPtr value) => *(IntPtr*)((byte*)p + offset) = value;

        /// <summary>The object stored as a pointer at an offset, or null.</summary>
        public static T ReadObject<T>(IntPtr p, int offset) where T : Il2CppObjectBase =>
            Il2CppObjectBase.ObjectAt(ReadPtr(p, offset)) as T;
        public static void WriteObject(IntPtr p, int offset, Il2CppObjectBase value) =>
            WritePtr(p, offset, value?.Pointer ?? IntPtr.Zero);
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>One class pointer per managed type: the word a block's header starts with.</summary>
    public static class Il2CppClassPointerStore
    {
        private static readonly Dictionary<Type, IntPtr> Classes = new();

        public static IntPtr Of(Type type)
        {
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out var p))
                    Classes[type] = p = Memory.Alloc(16);
                return p;
            }
        }
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr => Il2CppClassPointerStore.Of(typeof(T));
    }

    public static class IL2CPP
    {
        public static IntPtr il2cpp_object_get_class(IntPtr obj) => Marshal.ReadIntPtr(obj);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An IL2CPP array: length at +24, elements from +32.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected const int Data = 32;

        protected Il2CppArrayBase(long length, int elementSize) : base(Data + (int)length * elementSize)
        {
            Memory.WriteInt(Pointer, 24, (int)length);
        }

        protected Il2CppArrayBase(IntPtr pointer) : base(pointer) { }

        public int Length => Memory.ReadInt(Pointer, 24);

        public abstract T this[int index] { get; set; }

        protected void Check(int index)
        {
            if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public T[] ToArray()
        {
            var a = new T[Length];
            for (int i = 0; i < a.Length; i++) a[i] = this[i];
            return a;
        }
    }

    public sealed unsafe class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(int length) : base(length, sizeof(T)) { }   // an int length would otherwise pick the IntPtr constructor
        public Il2CppStructArray(long length) : base(length, sizeof(T)) { }
        public Il2CppStructArray(T[] values) : base(values.Length, sizeof(T))
        {
            for (int i = 0; i < values.Length; i++) this[i] = values[i];
        }
        public Il2CppStructArray(IntPtr pointer) : base(pointer) { }

        public override T this[int index]
        {
            get { Check(index); return ((T*)((byte*)Pointer + Data))[index]; }
            set { Check(index); ((T*)((byte*)Pointer + Data))[index] = value; }
        }

        public static implicit operator Il2CppStructArray<T>(T[] values) => values == null ? null : new Il2CppStructArray<T>(values);
        public static implicit operator T[](Il2CppStructArray<T> array) => array?.ToArray();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(int length) : base(length, IntPtr.Size) { }   // an int length would otherwise pick the IntPtr constructor
        public Il2CppReferenceArray(long length) : base(length, IntPtr.Size) { }
        public Il2CppReferenceArray(T[] values) : base(values.Length, IntPtr.Size)
        {
            for (int i = 0; i < values.Length; i++) this[i] = values[i];
        }
        public Il2CppReferenceArray(IntPtr pointer) : base(pointer) { }

        public override T this[int index]
        {
            get { Check(index); return Memory.ReadObject<T>(Pointer, Data + index * IntPtr.Size); }
            set { Check(index); Memory.WriteObject(Pointer, Data + index * IntPtr.Size, value); }
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] values) => values == null ? null : new Il2CppReferenceArray<T>(values);
        public static implicit operator T[](Il2CppReferenceArray<T> array) => array?.ToArray();
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>Turns managed delegates into the game's (Il2CppSystem) delegate objects.</summary>
    public static class DelegateSupport
    {
        /// <summary>
        /// A new IL2CPP delegate of type T whose one handler is the managed delegate; the game
        /// stand-in raises it with T.Invoke (see Il2CppSystem.Action).
        /// </summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Il2CppObjectBase
        {
            if (@delegate == null) return null;
            var converted = (Il2CppSystem.Delegate)Activator.CreateInstance(typeof(T));
            converted.Handlers = new[] { @delegate };
            return (T)(Il2CppObjectBase)converted;
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>
    /// Managed classes made known to the game (MonoBehaviours a mod defines). Here a registry of
    /// types.
    /// </summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class
        {
            lock (Registered) return Registered.Contains(typeof(T));
        }

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered) Registered.Add(typeof(T));
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// <summary>A value field of an injected class. (src/ only imports this namespace.)</summary>
    public sealed class Il2CppValueField<T> where T : unmanaged { }
}

namespace Il2CppInterop.Common
{
    /// <summary>
    /// Finds the static field that holds a generated method's native method-info pointer. A game
    /// stand-in declares it as Il2CppInterop generates it: a static IntPtr field named
    /// "NativeMethodInfoPtr_" + the method's name (optionally followed by "_" and more), on the
    /// method's declaring type, whose value is a block whose first word is the native function
    /// pointer (see BepInEx.Unity.IL2CPP.Hook.NativeFunctions.MethodInfo).
    /// </summary>
    public static class Il2CppInteropUtils
    {
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method)
        {
            if (method?.DeclaringType == null) return null;
            string name = "NativeMethodInfoPtr_" + method.Name;
            foreach (var field in method.DeclaringType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType != typeof(IntPtr)) continue;
                if (field.Name == name || field.Name.StartsWith(name + "_", StringComparison.Ordinal))
                    return field;
            }
            return null;
        }
    }
}
