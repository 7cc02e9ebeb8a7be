using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MelsaNex.ModCore;

/// <summary>
/// A key chord a mod asked for, listed in the platform's keybinds panel so every
/// mod's keys sit in one place and rebind consistently. Bound through the Input
/// System like the game's own actions rather than polled, and it does nothing while
/// its mod is switched off, while typing into a field, or while a key is being captured.
/// </summary>
public sealed class Hotkey
{
    private readonly ConfigEntry<string> _entry;
    private InputAction _action;
    private readonly string _title;

    internal Hotkey(LobbyMod mod, ConfigEntry<string> entry, string id, string title, string defaultKeys, Func<bool> when)
    {
        Mod = mod;
        _entry = entry;
        Id = id;
        _title = title;
        Default = defaultKeys;
        When = when;
        // The setting may change from inside an input callback, so the rebind waits until after
        // the Input System's update.
        _entry.SettingChanged += (_, _) => HotkeyKeys.Later(() => { Bind(); Hotkeys.RaiseChanged(this); });
    }

    /// <summary>Stable within the mod, for the mod that asked.</summary>
    public string Id { get; }

    /// <summary>Follows the mod's language, falling back to the title it was registered with.</summary>
    public string Title => Texts.Lookup(Mod?.AssemblyName, "hotkey." + Id + ".title", _title);

    /// <summary>e.g. <c>Ctrl+H</c>. Empty disables the key.</summary>
    public string Keys => _entry.Value ?? "";

    public string Default { get; }
    /// <summary>The mod's stable id, as the framework keeps it.</summary>
    public string ModId => Mod.Id;
    /// <summary>The mod's display name, for telling two mods apart in the panel.</summary>
    public string ModName => Mod.Name;

    /// <summary>
    /// When set and false at the moment of the press, the key does nothing - a
    /// chord for a screen's buttons is no use when that screen is not open. Runs
    /// on the game's main thread.
    /// </summary>
    public Func<bool> When { get; set; }

    /// <summary>Runs when the chord is pressed. Runs on the game's main thread.</summary>
    public event Action Pressed;

    internal LobbyMod Mod { get; }

    /// <summary>
    /// Text with no valid main key normalises to empty, which switches the key off.
    /// </summary>
    public void Set(string keys) => _entry.Value = HotkeyKeys.Normalize(keys);
    /// <summary>
    /// Default is stored as given, without normalising.
    /// </summary>
    public void Reset() => _entry.Value = Default;

    /// <summary>
    /// Reads the next key the player presses, as a chord, and stores it. A chord
    /// already in use is stored as asked. Runs on the game's main thread. The
    /// outcome goes through <paramref name="done"/> (the new <see cref="Keys"/> on a
    /// bind, whatever was there on a cancel), because the capture completes on a
    /// later frame.
    /// </summary>
    public void Capture(Action<string> done) => HotkeyKeys.CaptureNext(keys =>
    {
        // Null means cancelled (Escape, or no keyboard); the stored chord is left unchanged.
        if (keys != null) Set(keys);
        done?.Invoke(Keys);
    });

    /// <summary>The other mods' hotkeys and the game's own keys that use the same chord.</summary>
    public IReadOnlyList<string> Clashes()
    {
        var clash = new List<string>();
        // An empty or unparsable chord reports no clashes.
        if (!HotkeyKeys.TryParse(Keys, out var key, out _)) return clash;
        foreach (var other in Hotkeys.All)
            if (!ReferenceEquals(other, this) && other.Keys == Keys)
                clash.Add($"{other.ModName}: {other.Title}");
        // The game's own keys count too - its keybind screen is where the player
        // looks for them, so a clash with one is worth saying.
        var path = "<Keyboard>/" + HotkeyKeys.ControlName(key);
        foreach (var g in GameKeys.All())
            if (string.Equals(g.Path, path, StringComparison.OrdinalIgnoreCase) && !clash.Contains("the game: " + g.Action))
                clash.Add("the game: " + g.Action);
        return clash;
    }

    /// <summary>
    /// Creates (or replaces) the key's hidden action for the current chord - for the
    /// defaults at start and after every change. Runs on the game's main thread.
    /// </summary>
    internal void Bind()
    {
        try
        {
            // Forgotten before disposal, so the pointer map never routes to a disposed action.
            if (_action != null) { HotkeyKeys.Forget(_action); _action.Disable(); _action.Dispose(); }
            _action = null;
            if (!HotkeyKeys.TryParse(Keys, out var key, out _)) return; // empty: the key is off
            var path = "<Keyboard>/" + HotkeyKeys.ControlName(key);
            // The name carries the mod id and hotkey id, to tell the actions apart.
            _action = new InputAction($"modcore.{Mod.Id}.{Id}", type: InputActionType.Button, binding: path);
            HotkeyKeys.Listen(_action, Fire);
            _action.Enable();
            CoreLog.Info($"hotkey '{Title}' bound to {Keys} ({Mod.Name}, {path})");
        }
        catch (Exception e) { CoreLog.Once("hotkey:" + Id, $"hotkey '{Title}' ({Keys}): {e.Message}"); }
    }

    private void Fire()
    {
        // Checks run in this order and the first that applies is the reason logged.
        var ignored =
            HotkeyKeys.Capturing ? "capturing a key" :
            !ModSwitches.IsOn(Mod.Id) ? "mod switched off" :
            HotkeyKeys.Typing() ? "typing in a text field" :
            !HotkeyKeys.ModifiersMatch(Keys) ? "other modifiers held" :
            null;
        if (ignored == null)
        {
            // When runs only once every other check has passed; if it throws, the press is
            // ignored.
            try { if (When != null && !When()) ignored = "its window is not open"; }
            catch (Exception e) { ignored = "when() failed: " + e.Message; }
        }
        CoreLog.Info($"hotkey '{Title}' ({Keys}) pressed" + (ignored != null ? $", ignored: {ignored}" : ""));
        if (ignored != null) return;
        // Handlers are taken as they stand at the press; one added later misses this press.
        var handler = Pressed;
        if (handler == null) return;
        // Deferred past the input update: a handler may change the action set.
        HotkeyKeys.Later(() =>
        {
            // Each handler runs on its own, so one that throws does not stop the rest.
            foreach (var d in handler.GetInvocationList())
                try { ((Action)d).Invoke(); } catch (Exception e) { CoreLog.Error($"hotkey '{Title}' handler failed: " + e); }
        });
    }
}

/// <summary>
/// Key chords stored as text (<c>Ctrl+H</c>) and delivered through the Input
/// System's action-change callback. Changes to the action set asked for from inside
/// a callback are deferred until after the Input System's update.
/// </summary>
internal static class HotkeyKeys
{
    /// <summary>
    /// This order fixes the modifier order in normalised text.
    /// </summary>
    private static readonly string[] Modifiers = ["Ctrl", "Shift", "Alt"];

    /// <returns>Empty when the text has no valid main key.</returns>
    public static string Normalize(string keys)
    {
        // E.g. "shift+control+h" becomes "Ctrl+Shift+H".
        return TryParse(keys, out var key, out var mods)
            ? string.Join("+", Modifiers.Where(mods.Contains).Append(key.ToString()))
            : "";
    }

    /// <summary>Accepts <c>Control</c> for <c>Ctrl</c>, and names in any case.</summary>
    public static bool TryParse(string keys, out Key key, out HashSet<string> mods)
    {
        key = default;
        mods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(keys)) return false;
        foreach (var raw in keys.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            var modifier = Modifiers.FirstOrDefault(m => m.Equals(raw, StringComparison.OrdinalIgnoreCase) ||
                                                         (m == "Ctrl" && raw.Equals("Control", StringComparison.OrdinalIgnoreCase)));
            if (modifier != null) { mods.Add(modifier); continue; }
            // A later main key replaces an earlier one, so "A+B" yields B.
            if (!Enum.TryParse(raw, true, out key) || key == Key.None) return false;
        }
        // Modifiers alone are not a chord.
        return key != Key.None;
    }

    /// <summary>The input system's name for a key: <c>Digit1</c> is <c>1</c>, others start in lower case.</summary>
    public static string ControlName(Key key)
    {
        var s = key.ToString();
        // Digit1 through Digit0 drop their "Digit" prefix; e.g. LeftArrow gives "leftArrow".
        return key >= Key.Digit1 && key <= Key.Digit0 ? s[5..] : char.ToLowerInvariant(s[0]) + s[1..];
    }

    /// <summary>True when exactly the chord's modifiers are held, so <c>Ctrl+H</c> does not also fire on <c>Ctrl+Shift+H</c>.</summary>
    public static bool ModifiersMatch(string keys)
    {
        var kb = Keyboard.current;
        // With no keyboard, or an unparsable chord, nothing matches and the press is ignored.
        if (kb == null || !TryParse(keys, out var key, out var mods)) return false;
        return kb.ctrlKey.isPressed == mods.Contains("Ctrl") &&
               kb.shiftKey.isPressed == mods.Contains("Shift") &&
               kb.altKey.isPressed == mods.Contains("Alt");
    }

    /// <summary>A keyboard shortcut while something's text is focused is the player mid-sentence, not a command.</summary>
    public static bool Typing()
    {
        var go = EventSystem.current?.currentSelectedGameObject;
        if (go == null) return false;
        var tmp = go.GetComponent<TMP_InputField>();
        if (tmp != null && tmp.isFocused) return true;
        var legacy = go.GetComponent<InputField>();
        return legacy != null && legacy.isFocused;
    }

    /// <summary>Routes an action's performed callback to the hotkey behind it.</summary>
    public static void Listen(InputAction action, Action performed)
    {
        // One listener serves every action; it is registered on the first call and kept.
        if (_listener == null)
        {
            _listener = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Il2CppSystem.Object, InputActionChange>>(
                new Action<Il2CppSystem.Object, InputActionChange>(OnActionChange));
            InputSystem.onActionChange += _listener;
        }
        // Keyed by native pointer; listening again on the same action replaces its callback.
        Actions[action.Pointer] = performed;
    }

    public static void Forget(InputAction action) => Actions.Remove(action.Pointer);

    private static Il2CppSystem.Action<Il2CppSystem.Object, InputActionChange> _listener;
    private static readonly Dictionary<IntPtr, Action> Actions = new();

    private static void OnActionChange(Il2CppSystem.Object obj, InputActionChange change)
    {
        // Changes other than performed, and actions not registered here, are ignored.
        if (change != InputActionChange.ActionPerformed || obj == null)
            return;
        if (!Actions.TryGetValue(obj.Pointer, out var action))
            return;
        // A throwing callback is logged here and not passed back into the Input System.
        try { action(); }
        catch (Exception e) { CoreLog.Error("hotkey: " + e); }
    }

    /// <summary>
    /// True while a key is being captured, and for the rest of the frame the capture
    /// ended in, so the captured press does not also fire a hotkey.
    /// </summary>
    public static bool Capturing => _capture != null || Time.frameCount == _captureEnded;

    private static int _captureEnded = -1;

    /// <summary>
    /// Reads the next key the player presses, as a chord, for rebinding. Escape
    /// cancels and reports null. Runs on the game's main thread.
    /// </summary>
    public static void CaptureNext(Action<string> done)
    {
        // A capture already running is stopped and its callback is never called.
        StopCapture();
        var kb = Keyboard.current;
        // With no keyboard, the cancel is reported at once, in this call.
        if (kb == null) { done(null); return; }
        // A pass-through action on every key: each press arrives as a performed change.
        var action = new InputAction("modcore.capture", type: InputActionType.PassThrough, binding: "<Keyboard>/<Key>");
        _capture = action;
        _captured = false;
        Listen(action, () =>
        {
            var key = action.activeControl?.TryCast<UnityEngine.InputSystem.Controls.KeyControl>();
            // A pass-through action also reports releases and repeats; only a fresh press counts.
            if (key == null || !key.wasPressedThisFrame) return;
            // A modifier pressed alone does not end the capture.
            if (key.keyCode is >= Key.LeftShift and <= Key.RightCtrl) return; // still deciding on the chord
            // A second key pressed before the deferred stop runs is ignored.
            if (_captured) return;
            _captured = true;
            string result = null;
            if (key.keyCode != Key.Escape)
            {
                var parts = new List<string>();
                if (kb.ctrlKey.isPressed) parts.Add("Ctrl");
                if (kb.shiftKey.isPressed) parts.Add("Shift");
                if (kb.altKey.isPressed) parts.Add("Alt");
                // The enum name, e.g. "H"; the chord is normalised when it is set.
                parts.Add(key.keyCode.ToString());
                result = string.Join("+", parts);
            }
            // The action may not be disposed inside its own performed delivery.
            Later(() => { StopCapture(); done(result); });
        });
        action.Enable();
    }

    private static InputAction _capture;
    private static bool _captured;

    /// <summary>
    /// Runs <paramref name="work"/> after the Input System's next update, outside any
    /// action callback, where the action set may be changed.
    /// </summary>
    public static void Later(Action work)
    {
        // Hooked once however many calls arrive; RunPending unhooks.
        Pending.Add(work);
        if (_hooked) return;
        _afterUpdate ??= Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(RunPending));
        InputSystem.onAfterUpdate += _afterUpdate;
        _hooked = true;
    }

    private static void RunPending()
    {
        // Unhooked before running, so work that calls Later hooks again for the next update.
        InputSystem.onAfterUpdate -= _afterUpdate;
        _hooked = false;
        // Work queued by work runs in turn, not in this pass.
        var work = Pending.ToArray();
        Pending.Clear();
        foreach (var w in work)
            try { w(); } catch (Exception e) { CoreLog.Error("hotkey: " + e); }
    }

    private static readonly List<Action> Pending = [];
    private static Il2CppSystem.Action _afterUpdate;
    private static bool _hooked;

    private static void StopCapture()
    {
        if (_capture == null) return;
        // Recorded so Capturing stays true for the rest of this frame.
        _captureEnded = Time.frameCount;
        var action = _capture;
        _capture = null;
        Forget(action);
        action.Disable();
        action.Dispose();
    }
}
