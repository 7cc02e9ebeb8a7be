using System;
using System.Collections.Generic;
using System.Linq;
using DiceKingdoms.Game;

namespace MelsaNex.ModCore;

/// <summary>
/// Writes the balance mods' changes into the game's building types and technologies.
/// The game's own values are kept the first time an object is seen, so every recompute
/// starts again from them.
/// </summary>
internal static class GameBalance
{
    // Where a building type keeps its numbers, in the order BuildingValues lists them: its name
    // at 16, as a technology's, then four resource sets of eight ints each, then the single
    // numbers. IsTower is a bool in the low byte of its int.
    private const int Cost = 20, Storage = 52, Pillage = 84, Remains = 116;
    private const int Health = 148, Tier = 152, IsTower = 156, TowerRange = 160, TowerPeriod = 164;

    // A technology's cost sits where a building's does.
    internal const int TechCost = 20;

    internal static readonly List<BalanceMod> Mods = new();

    /// <summary>
    /// Changes made during a match, in call order; MatchEnded runs them.
    /// </summary>
    internal static readonly List<Action> Pending = new();

    /// <summary>
    /// The game's values, by native object and by what was read of it.
    /// </summary>
    private static readonly Dictionary<(nint, Type), object> Originals = new();

    // The keys of the mods written last time, for the log.
    private static string _applied = "";

    /// <summary>
    /// Every building type the game has loaded, or null before it has loaded any.
    /// </summary>
    internal static BuildingType[] BuildingTypes() => Loaded<BuildingType>();

    /// <summary>
    /// Every technology the game has loaded, or null before it has loaded any.
    /// </summary>
    internal static Technology[] Technologies() => Loaded<Technology>();

    private static T[] Loaded<T>() where T : UnityEngine.Object
    {
        try
        {
            var all = UnityEngine.Resources.FindObjectsOfTypeAll<T>();
            return all != null && all.Length > 0 ? all.ToArray() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The eight resources kept from an offset on, in the order ResourceValues lists them.
    /// </summary>
    internal static ResourceValues ReadRes(nint ptr, int offset)
    {
        int I(int i) => Tools.Mem.ReadInt(ptr, offset + 4 * i);
        return new ResourceValues(I(0), I(1), I(2), I(3), I(4), I(5), I(6), I(7));
    }

    internal static BuildingValues ReadBuilding(nint ptr)
        => new BuildingValues(ReadRes(ptr, Cost), ReadRes(ptr, Storage), ReadRes(ptr, Pillage), ReadRes(ptr, Remains),
            Tools.Mem.ReadInt(ptr, Health), Tools.Mem.ReadInt(ptr, Tier), (Tools.Mem.ReadInt(ptr, IsTower) & 0xFF) != 0,
            Tools.Mem.ReadInt(ptr, TowerRange), Tools.Mem.ReadInt(ptr, TowerPeriod));

    /// <summary>
    /// The game's value, from before any change. Nothing is written to an object before its
    /// values are kept here, so the first read is always the game's own.
    /// </summary>
    internal static T Original<T>(nint ptr, Func<nint, T> read)
    {
        var key = (ptr, typeof(T));
        if (!Originals.TryGetValue(key, out var kept)) Originals[key] = kept = read(ptr);
        return (T)kept;
    }

    /// <summary>
    /// Whether a mod's changes are used: its mod switched on, its rule on and, in a lobby,
    /// every player has it. While a match runs, the first answer is kept for that match.
    /// </summary>
    internal static bool Active(BalanceMod m)
    {
        if (!ModSwitches.IsOn(m.Rule.ModId))
        {
            m.Frozen = null;
            return false;
        }
        // Outside the lobby only the rule's value counts.
        if (!LobbyState.InLobby)
        {
            m.Frozen = null;
            return m.Rule.Value;
        }
        if (LobbyState.MatchRunning)
            return m.Frozen ??= Live(m);
        m.Frozen = null;
        return Live(m);
    }

    private static bool Live(BalanceMod m)
        => m.Rule.Value && BuiltInChanges.EveryoneHas(m.Rule);

    /// <summary>
    /// Puts the game's values back, then writes the active mods' changes over them.
    /// </summary>
    internal static void Recompute(string why)
    {
        // With no mod and nothing written yet, the game's values are already there.
        if (Mods.Count == 0 && Originals.Count == 0) return;
        try
        {
            var types = BuildingTypes() ?? Array.Empty<BuildingType>();
            var techs = Technologies() ?? Array.Empty<Technology>();
            if (types.Length == 0 && techs.Length == 0)
            {
                CoreLog.Trace("balance: nothing loaded yet (" + why + ")");
                return;
            }

            foreach (var type in types)
                if (type is not null) WriteBuilding(type.Pointer, Original<BuildingValues>(type.Pointer, ReadBuilding));
            foreach (var tech in techs)
                if (tech is not null) WriteRes(tech.Pointer, TechCost, Original<ResourceValues>(tech.Pointer, p => ReadRes(p, TechCost)));

            // Lower priority is written first and later writes overwrite, so the highest priority
            // wins. Ties sort by ordinal key, so the order never depends on load order.
            var active = Mods.Where(Active).OrderBy(m => m.Priority).ThenBy(m => m.Key, StringComparer.Ordinal).ToList();
            foreach (var mod in active)
            {
                foreach (var type in types)
                    if (type is not null && mod.Buildings.TryGetValue((int)type.name, out var change))
                        Apply(type.Pointer, change, Original<BuildingValues>(type.Pointer, ReadBuilding));
                foreach (var tech in techs)
                    if (tech is not null && mod.TechCosts.TryGetValue((int)tech.name, out var cost))
                        Apply(tech.Pointer, TechCost, cost, Original<ResourceValues>(tech.Pointer, p => ReadRes(p, TechCost)));
            }

            var applied = string.Join(", ", active.Select(m => m.Key));
            if (applied != _applied)
            {
                _applied = applied;
                CoreLog.Info("balance: " + (applied.Length == 0 ? "the game's own values" : "values of " + applied) + " (" + why + ")");
            }
            else CoreLog.Trace("balance recomputed (" + why + ")");
        }
        catch (Exception ex) { CoreLog.Error("balance: recompute (" + why + ") failed: " + ex); }
    }

    /// <summary>
    /// The match is over: the changes it held back are made, in call order, and the balance is
    /// worked out again, now without the match's kept decisions.
    /// </summary>
    internal static void MatchEnded()
    {
        var held = Pending.ToArray();
        Pending.Clear();
        // One failing change is logged and the rest still run.
        foreach (var change in held)
        {
            try { change(); }
            catch (Exception ex) { CoreLog.Error("balance: deferred change failed: " + ex); }
        }
        Recompute("match ended");
    }

    // Only what a BuildingChange can change is put back; tier and tower flag are never written.
    private static void WriteBuilding(nint ptr, BuildingValues v)
    {
        WriteRes(ptr, Cost, v.Cost);
        WriteRes(ptr, Storage, v.StorageCapacity);
        WriteRes(ptr, Pillage, v.PillageReward);
        WriteRes(ptr, Remains, v.RemainsReward);
        Tools.Mem.WriteInt(ptr, Health, v.Health);
        Tools.Mem.WriteInt(ptr, TowerRange, v.TowerRange);
        Tools.Mem.WriteInt(ptr, TowerPeriod, v.TowerPeriod);
    }

    private static void WriteRes(nint ptr, int offset, ResourceValues v)
    {
        int[] all = { v.Food, v.Wood, v.Stone, v.Gold, v.Hammer, v.Culture, v.Military, v.Disaster };
        for (int i = 0; i < all.Length; i++) Tools.Mem.WriteInt(ptr, offset + 4 * i, all[i]);
    }

    // A change writes only the numbers it gives: health and the tower's numbers as given, each
    // resource as the game's own amount changed by the amount given.
    private static void Apply(nint ptr, BuildingChange c, BuildingValues game)
    {
        Apply(ptr, Cost, c.Cost, game.Cost);
        Apply(ptr, Storage, c.StorageCapacity, game.StorageCapacity);
        Apply(ptr, Pillage, c.PillageReward, game.PillageReward);
        Apply(ptr, Remains, c.RemainsReward, game.RemainsReward);
        if (c.Health is { } health) Tools.Mem.WriteInt(ptr, Health, health);
        if (c.TowerRange is { } range) Tools.Mem.WriteInt(ptr, TowerRange, range);
        if (c.TowerPeriod is { } period) Tools.Mem.WriteInt(ptr, TowerPeriod, period);
    }

    // Changed from the game's amount, not from what a lower priority wrote, so the highest
    // priority's change replaces the others rather than adding to them.
    private static void Apply(nint ptr, int offset, ResourceChange r, ResourceValues game)
    {
        if (r == null) return;
        var all = r.All;
        int[] from = { game.Food, game.Wood, game.Stone, game.Gold, game.Hammer, game.Culture, game.Military, game.Disaster };
        for (int i = 0; i < all.Length; i++)
            if (all[i] is { } v) Tools.Mem.WriteInt(ptr, offset + 4 * i, from[i] + v);
    }
}
