using System;
using HarmonyLib;
using System.Reflection;
using BepInEx.Logging;

namespace MelsaNex.ModCore.Tools;

/// <summary>
/// A Harmony patch that wears a lever. Nothing is patched until turned on, and
/// what a patch does lives in the patch METHODS, where a reader goes.
/// </summary>
public sealed class PatchSwitch
{
    private readonly Harmony _harmony;
    private readonly MethodBase _target;
    private readonly MethodInfo _prefix, _postfix;
    private readonly string _label;
    private readonly ManualLogSource _log;
    private bool _on;

    public PatchSwitch(Harmony harmony, MethodBase target,
        MethodInfo prefix, MethodInfo postfix, string label, ManualLogSource log)
    { _harmony = harmony; _target = target; _prefix = prefix; _postfix = postfix; _label = label; _log = log; }

    /// <summary>False when the switch has no Harmony instance to patch with.</summary>
    public bool Valid => _harmony != null;

    public bool On
    {
        get { return _on; }
        set
        {
            // Setting the current state again is a no-op, as is any setting without Harmony.
            if (value == _on || !Valid) return;
            try
            {
                if (value)
                    _harmony.Patch(_target,
                        _prefix == null ? null : new HarmonyMethod(_prefix),
                        _postfix == null ? null : new HarmonyMethod(_postfix));
                else
                {
                    // Only this switch's methods are removed, so other patches on the same target
                    // stay.
                    if (_prefix != null) _harmony.Unpatch(_target, _prefix);
                    if (_postfix != null) _harmony.Unpatch(_target, _postfix);
                }
                // The state flips only after Harmony succeeds. On an exception it keeps its old
                // value and only a warning is logged.
                _on = value;
                _log?.LogInfo($"[patch] {(value ? "on   " : "off  ")}{_label}");
            }
            catch (Exception ex) { _log?.LogWarning($"[patch] switch {_label} failed: {ex.Message}"); }
        }
    }
}
