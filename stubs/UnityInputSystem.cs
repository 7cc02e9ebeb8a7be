// Stand-in for Unity's Input System package (UnityEngine.InputSystem): one keyboard whose keys a
// test or run presses as chords, actions bound to keyboard paths, input action assets with their
// maps, their JSON and the player's binding overrides, and the per-frame update that turns queued
// key presses into action changes (InputSystem.onActionChange) and then runs onAfterUpdate.
using System.Text;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>The keyboard's keys. Digit1 to Digit0 and LeftShift to RightCtrl are runs, in this order.</summary>
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum InputActionType { Value, Button, PassThrough }

    /// <summary>What happened to an action, as InputSystem.onActionChange reports it.</summary>
    public enum InputActionChange { ActionStarted, ActionPerformed, ActionCanceled }

    /// <summary>A control of a device, named as binding paths name it.</summary>
    public class InputControl : Il2CppSystem.Object
    {
        private string _name;
        private InputControl _parent;

        public InputControl() { }
        public InputControl(IntPtr pointer) : base(pointer) { }

        private InputControl Own => Self as InputControl ?? this;

        public string name { get => Own._name; internal set => Own._name = value; }
        public InputControl parent { get => Own._parent; internal set => Own._parent = value; }
    }

    /// <summary>
    /// The keyboard: knows which keys are held. <see cref="Press"/> queues a chord; the next update
    /// puts its keys down together, and the update after lets them go.
    /// </summary>
    public class Keyboard : InputControl
    {
        public static Keyboard current { get; } = new Keyboard();

        private readonly Dictionary<Key, KeyControl> _keys = new();
        private readonly ButtonControl _ctrl, _shift, _alt;

        public Keyboard()
        {
            name = "Keyboard";
            foreach (Key key in Enum.GetValues<Key>())
                if (key != Key.None)
                    _keys[key] = new KeyControl(key) { parent = this };
            _ctrl = new ButtonControl { name = "ctrl", parent = this };
            _shift = new ButtonControl { name = "shift", parent = this };
            _alt = new ButtonControl { name = "alt", parent = this };
        }

        public Keyboard(IntPtr pointer) : base(pointer) { }

        private Keyboard Own => Self as Keyboard ?? this;

        public KeyControl this[Key key] => Own._keys.TryGetValue(key, out var k) ? k : throw new ArgumentOutOfRangeException(nameof(key));

        /// <summary>Held while either Ctrl key is.</summary>
        public ButtonControl ctrlKey => Own._ctrl;
        public ButtonControl shiftKey => Own._shift;
        public ButtonControl altKey => Own._alt;

        /// <summary>
        /// Presses a chord, e.g. <c>Press(Key.LeftCtrl, Key.H)</c>: on the next update all its keys go
        /// down (the actions bound to them fire, in the order given), on the update after they are let go.
        /// </summary>
        public void Press(params Key[] keys) => InputSystem.Queue(Own, keys, true);

        internal void SetKey(KeyControl key, bool down, int update)
        {
            key.Set(down, update);
            ctrlKey.Set(this[Key.LeftCtrl].isPressed || this[Key.RightCtrl].isPressed, update);
            shiftKey.Set(this[Key.LeftShift].isPressed || this[Key.RightShift].isPressed, update);
            altKey.Set(this[Key.LeftAlt].isPressed || this[Key.RightAlt].isPressed, update);
        }
    }

    /// <summary>A binding of an action to a control path, with the player's override.</summary>
    public struct InputBinding
    {
        public string name { get; set; }
        public string id { get; set; }
        public string path { get; set; }
        /// <summary>The player's rebinding; null when there is none.</summary>
        public string overridePath { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    /// <summary>An action: fires when a control its bindings match changes, while enabled.</summary>
    public class InputAction : Il2CppSystem.Object
    {
        private readonly List<InputBinding> _bindings = new();
        private string _name;
        private InputActionType _type;
        private string _id;
        private InputActionMap _map;
        private bool _enabled;
        private InputControl _active;
        private InputControl _held;

        public InputAction(IntPtr pointer) : base(pointer) { }

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            _name = name;
            _type = type;
            _id = Guid.NewGuid().ToString();
            if (binding != null)
                _bindings.Add(new InputBinding { id = Guid.NewGuid().ToString(), path = binding, action = name });
        }

        private InputAction Own => Self as InputAction ?? this;

        public string name => Own._name;
        public InputActionType type => Own._type;
        public string id { get => Own._id; internal set => Own._id = value; }
        public InputActionMap actionMap { get => Own._map; internal set => Own._map = value; }
        public bool enabled => Own._enabled;
        public IReadOnlyList<InputBinding> bindings => Own._bindings;
        internal List<InputBinding> Bindings => Own._bindings;

        /// <summary>The control that last drove the action.</summary>
        public InputControl activeControl => Own._active;

        public void Enable()
        {
            var own = Own;
            if (own._enabled) return;
            own._enabled = true;
            InputSystem.Enabled.Add(own);
        }

        public void Disable()
        {
            var own = Own;
            if (!own._enabled) return;
            own._enabled = false;
            own._held = null;
            InputSystem.Enabled.Remove(own);
        }

        public void Dispose()
        {
            var own = Own;
            own.Disable();
            own._map?.Actions.Remove(own);
            own._map = null;
        }

        /// <summary>A key changed; reports what that does to this action (called on the action's object).</summary>
        internal void OnControl(ButtonControl control)
        {
            if (!_bindings.Any(b => !b.isComposite && InputSystem.Matches(b.effectivePath, control))) return;
            if (_type == InputActionType.PassThrough)
            {
                _active = control;
                InputSystem.RaiseActionChange(this, InputActionChange.ActionPerformed);
            }
            else if (control.isPressed && _held == null)
            {
                _held = control;
                _active = control;
                InputSystem.RaiseActionChange(this, InputActionChange.ActionStarted);
                InputSystem.RaiseActionChange(this, InputActionChange.ActionPerformed);
            }
            else if (!control.isPressed && _held == control)
            {
                _held = null;
                InputSystem.RaiseActionChange(this, InputActionChange.ActionCanceled);
            }
        }

        public override string ToString() => (actionMap != null ? actionMap.name + "/" : "") + name;
    }

    /// <summary>A named set of actions within an asset.</summary>
    public class InputActionMap : Il2CppSystem.Object
    {
        private readonly List<InputAction> _actions = new();
        private string _name;
        private string _id;
        private InputActionAsset _asset;

        public InputActionMap() : this(null) { }
        public InputActionMap(IntPtr pointer) : base(pointer) { }
        public InputActionMap(string name) { _name = name; _id = Guid.NewGuid().ToString(); }

        private InputActionMap Own => Self as InputActionMap ?? this;

        public string name => Own._name;
        public string id { get => Own._id; internal set => Own._id = value; }
        public InputActionAsset asset { get => Own._asset; internal set => Own._asset = value; }
        public IReadOnlyList<InputAction> actions => Own._actions;
        internal List<InputAction> Actions => Own._actions;

        public InputAction FindAction(string nameOrId) =>
            Actions.FirstOrDefault(a => string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase) || a.id == nameOrId);

        public void Enable() { foreach (var a in Actions) a.Enable(); }
        public void Disable() { foreach (var a in Actions) a.Disable(); }
    }

    /// <summary>An asset of action maps, as the game keeps its controls; reads and writes its JSON.</summary>
    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> _maps = new();

        public InputActionAsset() { }
        public InputActionAsset(IntPtr pointer) : base(pointer) { }

        internal List<InputActionMap> Maps => (Self as InputActionAsset ?? this)._maps;

        /// <summary>"Map/Action", or an action's name in any map.</summary>
        public InputAction FindAction(string actionNameOrId)
        {
            var slash = actionNameOrId.IndexOf('/');
            if (slash > 0)
                return Maps.FirstOrDefault(m => string.Equals(m.name, actionNameOrId[..slash], StringComparison.OrdinalIgnoreCase))
                    ?.FindAction(actionNameOrId[(slash + 1)..]);
            return Maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
        }

        public void Enable() { foreach (var m in Maps) m.Enable(); }
        public void Disable() { foreach (var m in Maps) m.Disable(); }

        // Paths keep their angle brackets as written.
        internal static readonly System.Text.Encodings.Web.JavaScriptEncoder Plain =
            System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

        /// <summary>The asset's maps, actions and default bindings (overrides are not part of it).</summary>
        public string ToJson()
        {
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = Plain }))
            {
                w.WriteStartObject();
                w.WriteString("name", name);
                w.WriteStartArray("maps");
                foreach (var map in Maps)
                {
                    w.WriteStartObject();
                    w.WriteString("name", map.name);
                    w.WriteString("id", map.id);
                    w.WriteStartArray("actions");
                    foreach (var a in map.Actions)
                    {
                        w.WriteStartObject();
                        w.WriteString("name", a.name);
                        w.WriteString("type", a.type.ToString());
                        w.WriteString("id", a.id);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteStartArray("bindings");
                    foreach (var a in map.Actions)
                        foreach (var b in a.Bindings)
                        {
                            w.WriteStartObject();
                            w.WriteString("name", b.name ?? "");
                            w.WriteString("id", b.id);
                            w.WriteString("path", b.path ?? "");
                            w.WriteString("action", a.name);
                            w.WriteBoolean("isComposite", b.isComposite);
                            w.WriteBoolean("isPartOfComposite", b.isPartOfComposite);
                            w.WriteEndObject();
                        }
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    /// <summary>
    /// A collection of actions (an asset or a map), as IL2CPP hands out the interface: a view over
    /// the same object, which it reaches through the object's pointer.
    /// </summary>
    public class IInputActionCollection2 : Il2CppSystem.Object
    {
        public IInputActionCollection2(IntPtr pointer) : base(pointer) { }

        /// <summary>The actions of the object behind this view.</summary>
        internal IEnumerable<InputAction> Actions => ObjectAt(Pointer) switch
        {
            InputActionAsset asset => asset.Maps.SelectMany(m => m.Actions),
            InputActionMap map => map.Actions,
            _ => Enumerable.Empty<InputAction>(),
        };
    }

    /// <summary>Building assets in code.</summary>
    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name) { asset = asset };
            asset.Maps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = map };
            map.Actions.Add(action);
            return action;
        }
    }

    /// <summary>The player's rebindings: applied per binding, saved and loaded as JSON.</summary>
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            var b = action.Bindings[bindingIndex];
            b.overridePath = path;
            action.Bindings[bindingIndex] = b;
        }

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            for (int i = 0; i < action.Bindings.Count; i++) action.ApplyBindingOverride(i, null);
        }

        /// <summary>The overrides, as <c>{"bindings":[{"action":"Map/Action","id":..,"path":..}]}</c>.</summary>
        public static string SaveBindingOverridesAsJson(this IInputActionCollection2 actions)
        {
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = InputActionAsset.Plain }))
            {
                w.WriteStartObject();
                w.WriteStartArray("bindings");
                foreach (var a in actions.Actions)
                    foreach (var b in a.Bindings.Where(b => b.overridePath != null))
                    {
                        w.WriteStartObject();
                        w.WriteString("action", a.ToString());
                        w.WriteString("id", b.id);
                        w.WriteString("path", b.overridePath);
                        w.WriteString("interactions", "");
                        w.WriteString("processors", "");
                        w.WriteEndObject();
                    }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

    }

    /// <summary>
    /// The Input System's update, once per frame: queued key changes reach the keyboard and, through
    /// the enabled actions, <see cref="onActionChange"/>; then <see cref="onAfterUpdate"/> runs.
    /// </summary>
    public static class InputSystem
    {
        // The update runs in every frame of the stand-in engine, before the behaviours' Update.
        static InputSystem() => Frame.BeforeUpdate += Update;

        public static Il2CppSystem.Action<Il2CppSystem.Object, InputActionChange> onActionChange { get; set; }
        public static Il2CppSystem.Action onAfterUpdate { get; set; }

        internal static readonly List<InputAction> Enabled = new();

        private static readonly List<(Keyboard Keyboard, Key[] Keys, bool Down)> Queued = new();
        private static int _updates;

        internal static void Queue(Keyboard keyboard, Key[] keys, bool down)
        {
            lock (Queued) Queued.Add((keyboard, keys, down));
        }

        /// <summary>One update: the key changes queued so far, then onAfterUpdate.</summary>
        public static void Update()
        {
            _updates++;
            (Keyboard Keyboard, Key[] Keys, bool Down)[] events;
            lock (Queued) { events = Queued.ToArray(); Queued.Clear(); }
            foreach (var (kb, keys, down) in events)
            {
                // A chord's keys all go down first, so its modifiers are held when its key's actions fire.
                var changed = keys.Select(k => kb[k]).Where(k => k.isPressed != down).Distinct().ToList();
                foreach (var k in changed) kb.SetKey(k, down, _updates);
                foreach (var k in changed)
                    foreach (var action in Enabled.ToArray())
                        if (action.enabled) action.OnControl(k);
                // A pressed chord is let go on the update after.
                if (down) Queue(kb, keys, false);
            }
            onAfterUpdate?.Invoke();
        }

        internal static int UpdateCount => _updates;

        internal static void RaiseActionChange(InputAction action, InputActionChange change)
        {
            try { onActionChange?.Invoke(action, change); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Whether a binding path (e.g. <c>&lt;Keyboard&gt;/h</c>, <c>&lt;Keyboard&gt;/&lt;Key&gt;</c>) names a control.</summary>
        internal static bool Matches(string path, InputControl control)
        {
            if (string.IsNullOrEmpty(path) || control.parent == null) return false;
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return false;
            var device = parts[0].Trim('<', '>');
            if (!string.Equals(device, control.parent.name, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(parts[1], "<Key>", StringComparison.OrdinalIgnoreCase)) return control is KeyControl;
            return string.Equals(parts[1], control.name, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A control that is pressed or not, and knows the update it went down in.</summary>
    public class ButtonControl : InputControl
    {
        private bool _pressed;
        private int _pressedIn = -1;

        public ButtonControl() { }
        public ButtonControl(IntPtr pointer) : base(pointer) { }

        private ButtonControl Own => Self as ButtonControl ?? this;

        public bool isPressed => Own._pressed;
        public bool wasPressedThisFrame => Own._pressed && Own._pressedIn == InputSystem.UpdateCount;

        internal void Set(bool down, int update)
        {
            var own = Own;
            if (down == own._pressed) return;
            own._pressed = down;
            if (down) own._pressedIn = update;
        }
    }

    /// <summary>One key of the keyboard, named as paths name it: <c>h</c>, <c>1</c>, <c>leftArrow</c>.</summary>
    public class KeyControl : ButtonControl
    {
        private Key _keyCode;

        public KeyControl() { }
        public KeyControl(IntPtr pointer) : base(pointer) { }

        internal KeyControl(Key key)
        {
            _keyCode = key;
            var s = key.ToString();
            name = key >= Key.Digit1 && key <= Key.Digit0 ? s[5..] : char.ToLowerInvariant(s[0]) + s[1..];
        }

        public Key keyCode => (Self as KeyControl ?? this)._keyCode;
    }
}
