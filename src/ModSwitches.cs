using System;
using System.Collections.Generic;

namespace MelsaNex.ModCore;

internal static class ModSwitches
{
    // Every switch declared, by owning mod.
    internal static readonly Dictionary<string, ModSwitch> ById = new(StringComparer.OrdinalIgnoreCase);
    // Whether a mod is switched on. Mods that have no switch are on.
    public static bool IsOn(string modId) => modId == null || !ById.TryGetValue(modId, out var s) || s.IsOn;
    // The match is over, so whatever the lobby changed while it was running takes effect now.
    public static void MatchEnded()
    {
        // Switches whose entry already matches their applied state do nothing.
        foreach (var s in ById.Values) s.Apply("match ended");
    }
}
