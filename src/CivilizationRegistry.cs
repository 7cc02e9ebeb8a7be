using DiceKingdoms.Game;
using UnityEngine;

namespace MelsaNex.ModCore;

/// <summary>The civilizations mods add to this game. Enum values 5-127 are otherwise unused,
/// so the existing serializer carries them.</summary>
internal static class CivilizationRegistry
{
    public const int FirstId = 5, LastId = 127; // 0-4 are Il2Cpp's Civilization enum

    private static readonly List<ModCivilization> Items = new();

    /// <summary>Skins of the five built-in civilisations, in the game's own order.</summary>
    internal static readonly CivilizationSkins[] BuiltInSkins = new CivilizationSkins[FirstId];

    public static IReadOnlyList<ModCivilization> All => Items;

    public static ModCivilization Find(int id)
    {
        foreach (var c in Items)
            if (c.Id == id) return c;
        return null;
    }

    /// <summary>Returns an id for a civilization by key. It comes from the key rather than a counter,
    /// so adding another mod later cannot move the civilizations already in the registry. Two mods
    /// with the same key would look like one, so the key must include the mod's id.</summary>
    public static int AllocateId(string key)
    {
        // FNV-1a: the same on every computer, so every player is assigned the same id
        // (string.GetHashCode is not stable between runs since .NET Core 3).
        uint h = 2166136261;
        foreach (var ch in key) { h ^= ch; h *= 16777619; }

        // 123 ids, 5 to 127: the hash modulo 123 gives 0-122, and adding FirstId moves that into
        // 5-127. For example, a hash remainder of 0 gives id 5.
        int id = FirstId + (int)(h % (uint)(LastId - FirstId + 1));

        // 123 ids but possibly more mods: walk onward until a free one is found.
        for (int tries = 0; tries <= LastId - FirstId; tries++)
        {
            // An id held by the same key counts as free, so adding a key again gets back the id it
            // already holds. This is what lets Add replace it on a reload.
            if (!Items.Exists(c => c.Id == id && c.Key != key)) break;
            // Wraps from 127 back to 5. If all 123 ids are held by other keys, the id last reached
            // is returned anyway, and Add replaces whoever holds it.
            id = id == LastId ? FirstId : id + 1;
        }

        return id;
    }

    /// <summary>Adds (or replaces, for a reload) a civilisation and gives it a name.
    /// The civilization list then travels with the lobby.</summary>
    public static ModCivilization Add(string key, string name, Func<TechTree> techTree, int skinsLike,
        LobbyMod owner = null)
    {
        int id = AllocateId(key);

        // Looked up by id, not by key, so ids stay unique in Items and Find and TryGetTree never
        // meet two entries with one id.
        var existing = Items.Find(c => c.Id == id);
        if (existing != null && existing.Name != name)
            CoreLog.Warn($"civilization id {id} is already used by '{existing.Name}' - '{name}' replaces it.");
        if (existing != null)
        {
            Items.Remove(existing);
            // The removed event fires before the added one.
            ModCore.Civilizations.RaiseRemoved(existing); // a reload counts as a removal then an addition
        }

        var c = new ModCivilization(key, id, name, techTree, skinsLike)
        {
            ModId = owner?.Id ?? "",
            ModVersion = owner?.Version ?? "0",
        };
        Items.Add(c);

        CivilizationText.Set(id, new CivilizationName(name));

        LobbyGroupRegistry.ForCivilization(id);

        // Published only after Items holds the new civilisation and its name is set.
        LobbyState.PublishMods();
        ModCore.Civilizations.RaiseAdded(c);
        return c;
    }

    /// <summary>Removes a civilisation this computer added, and everything it put in.</summary>
    public static void Remove(ModCivilization civ)
    {
        // A civilisation that is not in the list changes nothing, so a second Remove does nothing.
        if (!Items.Remove(civ)) return;
        CivilizationText.Set(civ.Id, null);
        CivilizationText.RemoveTexts(civ.Id);
        LobbyState.PublishMods();

        CivilizationGuard.Run();

        ModCore.Civilizations.RaiseRemoved(civ);
    }

    /// <summary>Skins of a civilisation by id - built-in or ours, whichever it is.</summary>
    public static CivilizationSkins SkinsOf(int id)
    {
        // Ids 0-4 come from BuiltInSkins, and an entry there may still be null. Anything else
        // comes from the registry, and is null for an unknown id.
        if (id >= 0 && id < BuiltInSkins.Length) return BuiltInSkins[id];
        return Find(id)?.Skins;
    }

    /// <summary>Built-in skins then ours.</summary>
    public static IEnumerable<CivilizationSkins> AllSkins()
    {
        foreach (var s in BuiltInSkins)
            if (s != null) yield return s;
        foreach (var c in Items)
            yield return c.Skins;
    }

    public static bool TryGetSkinsLike(int id, out int like)
    {
        foreach (var c in Items)
            if (c.Id == id) { like = c.SkinsLike; return true; }
        like = 0;
        return false;
    }

    /// <summary>The tech tree a civilisation's provider gives; false when it has no provider or the
    /// provider gave nothing.</summary>
    public static bool TryGetTree(int id, out TechTree tree)
    {
        tree = null;
        foreach (var c in Items)
            if (c.Id == id && c.TechTree != null)
            {
                // The provider runs on every call. A provider that throws is logged and treated
                // like one that gave null.
                try { tree = c.TechTree(); }
                catch (Exception ex) { CoreLog.Error($"tech tree provider of '{c.Name}': {ex}"); }
                if (tree != null) return true;
            }
        return false;
    }
}
