// Stand-in for Unity's engine core: UnityEngine.Object and the scene graph (GameObject, Component,
// Behaviour, MonoBehaviour, ScriptableObject, Transform), Resources, Time, Application, Debug, scenes and
// the frame loop. Not the real engine: plain objects that keep their state in fields.
//
// How the host drives it:
//   Frame.Run()           one frame: Time.frameCount goes up, Time.time by Time.deltaTime, then the
//                         Frame.BeforeUpdate callbacks run (the Input System's update), then every
//                         enabled MonoBehaviour on an active object gets its `Update`, then the
//                         objects Object.Destroy was called on during the frame are destroyed.
//   Assets.Add(obj)       makes an object (a GameObject with its children) one of the game's loaded
//                         assets, like a prefab: outside every scene, never awake, never updated,
//                         found by Resources.FindObjectsOfTypeAll only. Add it before its components.
// Script messages (`Awake`, `OnEnable`, `OnDisable`, `Update`) are found by name, as Unity does: a
// MonoBehaviour wakes when its object is (or becomes) active in a scene, and gets OnEnable/OnDisable
// when it starts or stops being enabled and active.
// Instantiate copies an object, or a GameObject with its children and components: each copy is
// made as its type is (public parameterless constructor, else the (IntPtr) constructor over a new
// block, as IL2CPP builds injected types), then gets CopyStateFrom(original, clones). The default
// copies the object's native block and the fields the stand-ins declare; references to objects
// inside the copied hierarchy point at their copies. Fields declared outside the stand-ins (an
// injected type's own managed fields) start fresh, as in IL2CPP. A type whose state holds
// collections of its own overrides CopyStateFrom to copy them.
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61,
    }

    /// <summary>Marks a stand-in field that Instantiate does not copy (identity and links).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NotCopiedAttribute : Attribute { }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object : Il2CppSystem.Object
    {
        // Every object alive, in the order it was made.
        private static readonly List<Object> Live = new();
        private static int _lastId;

        [NotCopied] private int _id;
        [NotCopied] private bool _destroyed;
        [NotCopied] private HideFlags _hideFlags;
        [NotCopied] internal bool asset;
        private string _name = "";

        public Object()
        {
            Register();
        }

        public Object(IntPtr pointer) : base(pointer)
        {
            // Only the object of a block is live; a later wrapper over it is a view.
            if (ObjectAt(pointer) == (Il2CppObjectBase)this) Register();
        }

        private void Register()
        {
            _id = Interlocked.Increment(ref _lastId);
            lock (Live) Live.Add(this);
        }

        private Object Me => Self as Object ?? this;

        public virtual string name
        {
            get => Me._name;
            set => Me._name = value ?? "";
        }

        public HideFlags hideFlags
        {
            get => Me._hideFlags;
            set => Me._hideFlags = value;
        }

        public int GetInstanceID() => Me._id;

        internal bool IsDestroyed => Me._destroyed;

        // ---- null checks as Unity does them: a destroyed object equals null ----

        public static bool operator ==(Object x, Object y)
        {
            var xNull = x is null || x.IsDestroyed;
            var yNull = y is null || y.IsDestroyed;
            if (xNull || yNull) return xNull && yNull;
            return x.Pointer == y.Pointer;
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => exists != null;

        public override bool Equals(object other) =>
            other is Object o ? this == o : other is null && IsDestroyed;

        public override int GetHashCode() => Pointer.GetHashCode();

        // ---- finding objects ----

        internal static List<Object> Snapshot()
        {
            lock (Live) return new List<Object>(Live);
        }

        /// <summary>Whether Object.FindObjectsOfType sees it: not an asset, and for scene objects active.</summary>
        private bool IsLoadedInScene()
        {
            var go = this as GameObject ?? (this as Component)?.gameObject;
            if (go != null) return go.scene.IsValid() && go.activeInHierarchy;
            return !asset;
        }

        public static Il2CppReferenceArray<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Snapshot().OfType<T>().Where(o => o.IsLoadedInScene()).ToArray());

        public static T FindObjectOfType<T>() where T : Object =>
            Snapshot().OfType<T>().FirstOrDefault(o => o.IsLoadedInScene());

        internal static T[] AllOf<T>() where T : Object => Snapshot().OfType<T>().ToArray();

        // ---- destroying ----

        private static readonly List<Object> Doomed = new();

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            lock (Doomed) Doomed.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.Me.OnDestroying();
        }

        internal static void DestroyDoomed()
        {
            List<Object> doomed;
            lock (Doomed)
            {
                doomed = new List<Object>(Doomed);
                Doomed.Clear();
            }
            foreach (var o in doomed) DestroyImmediate(o);
        }

        /// <summary>The object's own part of being destroyed; subclasses take their parts down first.</summary>
        internal virtual void OnDestroying()
        {
            _destroyed = true;
            lock (Live) Live.Remove(this);
        }

        /// <summary>Kept when scenes change; the stand-in loads no other scene, so only marked.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // ---- copying ----

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>The copy goes under the parent, keeping the original's local position and rotation.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var clones = new Dictionary<Object, Object>();
            var root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null)
            {
                var copy = Create(original.GetType());
                clones[original] = copy;
                copy.CopyStateFrom(original, clones);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }

            var rootCopy = Build(root, clones);
            foreach (var pair in clones) pair.Value.CopyStateFrom(pair.Key, clones);
            rootCopy.name = root.name + "(Clone)";
            if (parent != null) rootCopy.transform.Link(parent);
            Behaviours.Refresh(rootCopy);
            return (T)clones[original];
        }

        // The copies of a GameObject and everything under it, made but not yet filled in.
        private static GameObject Build(GameObject original, Dictionary<Object, Object> clones)
        {
            var copy = new GameObject(original.name);
            clones[original] = copy;
            clones[original.transform] = copy.transform;
            foreach (var component in original.components)
            {
                if (component is Transform) continue;
                var made = (Component)Create(component.GetType());
                copy.Attach(made);
                clones[component] = made;
            }
            foreach (var child in original.transform.children)
                Build(child.gameObject, clones).transform.Link(copy.transform);
            return copy;
        }

        /// <summary>
        /// A new object of the type: through its public parameterless constructor, else through its
        /// (IntPtr) constructor over a fresh block, as IL2CPP builds an injected type.
        /// </summary>
        internal static Object Create(Type type)
        {
            if (type.GetConstructor(Type.EmptyTypes) is { } plain) return (Object)plain.Invoke(null);
            var byPointer = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                null, new[] { typeof(IntPtr) }, null)
                            ?? throw new MissingMethodException(type.FullName + " has no constructor Unity can call");
            var block = Memory.Alloc(Il2CppObjectBase.BlockSize);
            Marshal.WriteIntPtr(block, Il2CppClassPointerStore.Of(type));
            return (Object)byPointer.Invoke(new object[] { block });
        }

        /// <summary>
        /// Fills a fresh copy from its original during Instantiate; clones maps every original of the
        /// copy to its copy. The default copies the native block (past the header) and the fields the
        /// stand-ins declare, references into the copied set pointing at the copies.
        /// </summary>
        protected virtual void CopyStateFrom(Object original, IReadOnlyDictionary<Object, Object> clones)
        {
            CopyBlock(original.Pointer, Pointer, clones);
            foreach (var field in CopiedFields(GetType()))
            {
                var value = field.GetValue(original);
                if (value is Object o) value = Remap(o, clones);
                field.SetValue(this, value);
            }
        }

        /// <summary>The copy of an object when it is among those copied, else the object itself.</summary>
        protected static T Remap<T>(T value, IReadOnlyDictionary<Object, Object> clones) where T : Object =>
            value is not null && clones.TryGetValue(value, out var copy) ? (T)copy : value;

        private static unsafe void CopyBlock(IntPtr from, IntPtr to, IReadOnlyDictionary<Object, Object> clones)
        {
            var pointers = new Dictionary<IntPtr, IntPtr>();
            foreach (var pair in clones) pointers[pair.Key.Pointer] = pair.Value.Pointer;
            var source = (IntPtr*)from;
            var target = (IntPtr*)to;
            for (int i = 16 / IntPtr.Size; i < Il2CppObjectBase.BlockSize / IntPtr.Size; i++)
                target[i] = pointers.TryGetValue(source[i], out var copy) ? copy : source[i];
        }

        private static readonly Dictionary<Type, FieldInfo[]> Fields = new();

        // The instance fields the stand-ins declare, from the type up to Object, less the NotCopied.
        private static FieldInfo[] CopiedFields(Type type)
        {
            lock (Fields)
            {
                if (Fields.TryGetValue(type, out var known)) return known;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && typeof(Object).IsAssignableFrom(t); t = t.BaseType)
                {
                    if (t.Assembly != typeof(Object).Assembly) continue;
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                                  | BindingFlags.DeclaredOnly))
                        if (!f.IsDefined(typeof(NotCopiedAttribute)))
                            list.Add(f);
                }
                return Fields[type] = list.ToArray();
            }
        }
    }

    public struct Scene
    {
        internal int handle;

        public bool IsValid() => handle != 0;
    }

    /// <summary>The host's part: the game's loaded assets (see the top of this file).</summary>
    public static class Assets
    {
        /// <summary>The object, and a GameObject's whole hierarchy, becomes an asset.</summary>
        public static void Add(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.root.gameObject.asset = true;
                Behaviours.Refresh(go.transform.root.gameObject);
            }
            else if (obj != null) obj.asset = true;
        }
    }

    public sealed class GameObject : Object
    {
        [NotCopied] internal readonly List<Component> components = new();
        [NotCopied] internal bool dontDestroyOnLoad;
        private bool _activeSelf = true;
        private int _layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public GameObject(IntPtr pointer) : base(pointer) { }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public Transform transform => components.Count > 0 ? components[0] as Transform : null;


        public int layer
        {
            get => _layer;
            set => _layer = value;
        }


        public bool activeInHierarchy =>
            _activeSelf && (transform?.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            Behaviours.Refresh(this);
        }

        public Scene scene
        {
            get
            {
                var root = transform.root.gameObject;
                return new Scene { handle = root.asset ? 0 : root.dontDestroyOnLoad ? 2 : 1 };
            }
        }

        /// <summary>Whether this object lives in a scene (not an asset).</summary>
        internal bool InScene => !transform.root.gameObject.asset;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Create(componentType);
            Attach(component);
            Behaviours.Refresh(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public Il2CppReferenceArray<T> GetComponents<T>() where T : Component =>
            new Il2CppReferenceArray<T>(components.OfType<T>().ToArray());

        public T GetComponentInChildren<T>() where T : Component => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
            InChildren<T>(includeInactive).FirstOrDefault();


        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            new Il2CppReferenceArray<T>(InChildren<T>(includeInactive).ToArray());

        // Depth first, this object before its children; inactive objects only when asked for.
        internal IEnumerable<T> InChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in components.OfType<T>().ToArray()) yield return c;
            foreach (var child in transform.children.ToArray())
            foreach (var c in child.gameObject.InChildren<T>(includeInactive))
                yield return c;
        }

        internal override void OnDestroying()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.OnDestroying();
            _activeSelf = false;
            Behaviours.Refresh(this);
            transform.Link(null);
            foreach (var component in components.ToArray()) component.Gone();
            components.Clear();
            base.OnDestroying();
        }
    }

    public class Component : Object
    {
        [NotCopied] internal GameObject owner;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        /// <summary>A component's name is its GameObject's.</summary>
        public override string name
        {
            get => owner?.name ?? base.name;
            set
            {
                if (owner != null) owner.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() where T : Component => owner?.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => owner?.GetComponentInChildren<T>();
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            owner?.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroying()
        {
            if (owner != null && !owner.IsDestroyed)
            {
                if (this is MonoBehaviour mb) mb.Stop();
                owner.components.Remove(this);
            }
            base.OnDestroying();
        }

        // Taken down with its GameObject.
        internal void Gone()
        {
            if (this is Transform) base.OnDestroying();
            else OnDestroying();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Behaviours.Refresh(this);
            }
        }

    }

    public class MonoBehaviour : Behaviour
    {
        [NotCopied] internal bool awoken;
        [NotCopied] internal bool running;

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        // Disabled and gone: OnDisable if it was running.
        internal void Stop()
        {
            if (!running) return;
            running = false;
            Behaviours.Send(this, "OnDisable");
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)Create(typeof(T));
    }

    /// <summary>The script messages: Awake, OnEnable/OnDisable and Update, found by name.</summary>
    internal static class Behaviours
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var method = Find(behaviour.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs a script's exception and carries on.
                Debug.LogException(e.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, message), out var known)) return known;
                MethodInfo found = null;
                for (var t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                                 | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Messages[(type, message)] = found;
            }
        }

        /// <summary>Wakes and enables or disables the behaviours of an object and its children as their state now says.</summary>
        internal static void Refresh(GameObject go)
        {
            if (go == null) return;
            foreach (var mb in go.InChildren<MonoBehaviour>(true)) Refresh(mb);
        }

        internal static void Refresh(Component component)
        {
            if (component is not MonoBehaviour mb || mb.IsDestroyed) return;
            var go = mb.gameObject;
            var live = go != null && go.InScene && go.activeInHierarchy;
            if (live && !mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
                if (mb.IsDestroyed) return;
            }
            var run = live && mb.enabled;
            if (run == mb.running) return;
            mb.running = run;
            Send(mb, run ? "OnEnable" : "OnDisable");
        }

        internal static void Update()
        {
            foreach (var o in Object.Snapshot())
                if (o is MonoBehaviour { running: true } mb && !mb.IsDestroyed)
                    Send(mb, "Update");
        }
    }

    public class Transform : Component
    {
        [NotCopied] private Transform _parent;
        [NotCopied] internal readonly List<Transform> children = new();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = _localPosition + _localRotation * Vector3.Scale(_localScale, point);
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = _parent == null ? point : _parent.InverseTransformPoint(point);
            p = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Divide(p.x, _localScale.x), Divide(p.y, _localScale.y), Divide(p.z, _localScale.z));
        }

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;




        /// <summary>Keeps the local position, rotation and scale, as every caller asks (worldPositionStays false).</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Link(parent);
            Behaviours.Refresh(gameObject);
        }

        // The bare parent link, local values untouched.
        internal void Link(Transform parent)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            var at = this;
            foreach (var part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: scene objects, inactive ones and assets.</summary>
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Object.AllOf<T>());
    }

    /// <summary>The host's frame loop (see the top of this file).</summary>
    public static class Frame
    {
        /// <summary>Run each frame before the behaviours update: the Input System's update registers here.</summary>
        public static event Action BeforeUpdate;

        /// <summary>One frame of the given length in seconds.</summary>
        public static void Run(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            BeforeUpdate?.Invoke();
            Behaviours.Update();
            Object.DestroyDoomed();
        }

    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    /// <summary>Unity's log: script exceptions, to the error stream.</summary>
    public static class Debug
    {
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Application
    {
        /// <summary>The version of the stand-in game's build.</summary>
        public static string version { get; } = "1.0.0";
    }
}
