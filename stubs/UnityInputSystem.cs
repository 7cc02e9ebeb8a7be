// Stand-in for Unity's Input System package (UnityEngine.InputSystem): one keyboard (letters, digits,
// modifiers, Space, Escape, F1-F12) whose keys a test or run presses as chords, actions bound to
// keyboard paths, input action assets with their maps, their JSON and the player's binding
// overrides, and the per-frame update that turns queued key presses into performed actions
// (InputSystem.onActionChange) and then runs onAfterUpdate.
using System.Text;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>The keyboard's keys. Digit1 to Digit0 and LeftShift to RightCtrl are runs, in this order.</summary>
    public enum Key
    {
        None,
        Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum InputActionType { Button = 1, PassThrough = 2 }

    /// <summary>What happened to an action, as InputSystem.onActionChange reports it.</summary>
    public enum InputActionChange { ActionPerformed = 1 }

    /// <summary>A control of a device, named as binding paths name it.</summary>
    public class InputControl : Il2CppSystem.Object
    {
        private string _name;
        private InputControl _parent;

        public InputControl() { }

        public string name { get => _name; internal set => _name = value; }
        public InputControl parent { get => _parent; internal set => _parent = value; }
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


        public KeyControl this[Key key] => _keys[key];

        /// <summary>Held while either Ctrl key is.</summary>
        public ButtonControl ctrlKey => _ctrl;
        public ButtonControl shiftKey => _shift;
        public ButtonControl altKey => _alt;

        /// <summary>
        /// Presses a chord, e.g. <c>Press(Key.LeftCtrl, Key.H)</c>: on the next update all its keys go
        /// down (the actions bound to them fire, in the order given), on the update after they are let go.
        /// </summary>
        public void Press(params Key[] keys) => InputSystem.Queue(this, keys, true);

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
        public string id { get; set; }
        public string path { get; set; }
        /// <summary>The player's rebinding; null when there is none.</summary>
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    /// <summary>An action: fires when a control its bindings match changes, while enabled.</summary>
    public class InputAction : Il2CppSystem.Object
    {
        private readonly List<InputBinding> _bindings = new();
        private string _name;
        private InputActionType _type;
        private bool _enabled;
        private InputControl _active;
        private InputControl _held;


        public InputAction(string name, InputActionType type, string binding)
        {
            _name = name;
            _type = type;
            _bindings.Add(new InputBinding { id = Guid.NewGuid().ToString(), path = binding });
        }

        public string name => _name;
        public bool enabled => _enabled;
        internal List<InputBinding> Bindings => _bindings;

        /// <summary>The control that last drove the action.</summary>
        public InputControl activeControl => _active;

        public void Enable()
        {
            if (_enabled) return;
            _enabled = true;
            InputSystem.Enabled.Add(this);
        }

        public void Disable()
        {
            if (!_enabled) return;
            _enabled = false;
            _held = null;
            InputSystem.Enabled.Remove(this);
        }

        /// <summary>The actions disposed are ModCore's own, which belong to no map.</summary>
        public void Dispose() => Disable();

        /// <summary>A key changed; reports what that does to this action (called on the action's object).</summary>
        internal void OnControl(ButtonControl control)
        {
            if (!_bindings.Any(b => InputSystem.Matches(b.effectivePath, control))) return;
            if (_type == InputActionType.PassThrough)
            {
                _active = control;
                InputSystem.RaiseActionChange(this, InputActionChange.ActionPerformed);
            }
            else if (control.isPressed && _held == null)
            {
                _held = control;
                _active = control;
                InputSystem.RaiseActionChange(this, InputActionChange.ActionPerformed);
            }
            else if (!control.isPressed && _held == control) _held = null;
        }
    }

    /// <summary>A named set of actions within an asset.</summary>
    public class InputActionMap : Il2CppSystem.Object
    {
        private readonly List<InputAction> _actions = new();
        private string _name;

        public InputActionMap(string name) { _name = name; }

        public string name => _name;
        internal List<InputAction> Actions => _actions;

        public InputAction FindAction(string name) =>
            Actions.FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));

    }

    /// <summary>An asset of action maps, as the game keeps its controls; reads and writes its JSON.</summary>
    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> _maps = new();

        public InputActionAsset() { }

        internal List<InputActionMap> Maps => (Self as InputActionAsset ?? this)._maps;

        /// <summary>"Map/Action".</summary>
        public InputAction FindAction(string actionNameOrId)
        {
            var slash = actionNameOrId.IndexOf('/');
            return Maps.FirstOrDefault(m => string.Equals(m.name, actionNameOrId[..slash], StringComparison.OrdinalIgnoreCase))
                ?.FindAction(actionNameOrId[(slash + 1)..]);
        }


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
                w.WriteStartArray("maps");
                foreach (var map in Maps)
                {
                    w.WriteStartObject();
                    w.WriteString("name", map.name);
                    w.WriteStartArray("bindings");
                    foreach (var a in map.Actions)
                        foreach (var b in a.Bindings)
                        {
                            w.WriteStartObject();
                            w.WriteString("id", b.id);
                            w.WriteString("path", b.path);
                            w.WriteString("action", a.name);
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
            var map = new InputActionMap(name);
            asset.Maps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type, string binding)
        {
            var action = new InputAction(name, type, binding);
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

        /// <summary>The overrides, as <c>{"bindings":[{"id":..,"path":..}]}</c>.</summary>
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
                        w.WriteString("id", b.id);
                        w.WriteString("path", b.overridePath);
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

        internal static void RaiseActionChange(InputAction action, InputActionChange change) =>
            onActionChange?.Invoke(action, change);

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
        private int _pressedIn;

        public ButtonControl() { }

        public bool isPressed => _pressed;
        public bool wasPressedThisFrame => _pressed && _pressedIn == InputSystem.UpdateCount;

        internal void Set(bool down, int update)
        {
            if (down == _pressed) return;
            _pressed = down;
            if (down) _pressedIn = update;
        }
    }

    /// <summary>One key of the keyboard, named as paths name it: <c>h</c>, <c>1</c>, <c>leftArrow</c>.</summary>
    public class KeyControl : ButtonControl
    {
        private Key _keyCode;


        internal KeyControl(Key key)
        {
            _keyCode = key;
            var s = key.ToString();
            name = key >= Key.Digit1 && key <= Key.Digit0 ? s[5..] : char.ToLowerInvariant(s[0]) + s[1..];
        }

        public Key keyCode => _keyCode;
    }
}
