using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MelsaNex.ModCore;

/// <summary>
/// The game's own keyboard bindings: the overrides the player has made in Controls,
/// over the asset's defaults. Used only to warn about a clash in the platform's
/// keybind panel - nothing is rebound and nothing is bound under these.
/// </summary>
internal static class GameKeys
{
    /// <summary>The keyboard actions the game asset defines, with any override applied.</summary>
    public static List<Binding> All()
    {
        // The same binding can be listed more than once when several assets define it; callers
        // dedupe.
        var found = new List<Binding>();
        try
        {
            // Each asset carries its saved overrides; a set that does not parse is skipped.
            foreach (var asset in Resources.FindObjectsOfTypeAll<InputActionAsset>())
            {
                if (asset == null) continue;
                var overrides = new Dictionary<string, string>();
                try
                {
                    // If the overrides cannot be read, the dictionary stays empty and every
                    // binding keeps its default.
                    using var saved = System.Text.Json.JsonDocument.Parse(asset.Cast<IInputActionCollection2>().SaveBindingOverridesAsJson());
                    if (saved.RootElement.TryGetProperty("bindings", out var savedBindings))
                        foreach (var o in savedBindings.EnumerateArray())
                            if (o.TryGetProperty("id", out var oid) && o.TryGetProperty("path", out var op))
                                overrides[oid.GetString() ?? ""] = op.GetString();
                }
                catch (Exception) { }

                // ToJson gives the asset's defaults; the overrides read above are laid over them
                // per binding id.
                using var doc = System.Text.Json.JsonDocument.Parse(asset.ToJson());
                if (!doc.RootElement.TryGetProperty("maps", out var maps)) continue;
                foreach (var map in maps.EnumerateArray())
                {
                    var mapName = map.TryGetProperty("name", out var n) ? n.GetString() : "";
                    if (!map.TryGetProperty("bindings", out var all)) continue;
                    foreach (var b in all.EnumerateArray())
                    {
                        // A composite's parent has no key of its own; its parts come through as
                        // separate bindings.
                        if (b.TryGetProperty("isComposite", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.True)
                            continue;
                        var path = b.TryGetProperty("path", out var p) ? p.GetString() : null;
                        if (b.TryGetProperty("id", out var id))
                            // An override replaces the default; an empty one unbinds the key.
                            if (overrides.TryGetValue(id.GetString() ?? "", out var over) && over != null)
                                path = over;
                        var action = b.TryGetProperty("action", out var a) ? a.GetString() : "";
                        // Only keyboard paths are kept, compared without regard to case.
                        if (!string.IsNullOrEmpty(path) && path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase))
                            found.Add(new Binding($"{mapName} / {action}", path));
                    }
                }
            }
        }
        catch (Exception e) { CoreLog.Once("gamekeys", $"could not read the game's key bindings: {e.Message}"); }
        return found;
    }

    /// <summary>One input binding, named for the clash report.</summary>
    internal readonly record struct Binding(string Action, string Path);
}
