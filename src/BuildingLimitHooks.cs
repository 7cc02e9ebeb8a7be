/*
 * Enforces per-island building limits from Buildings.LimitOf by patching the game's build checks
 * with Harmony. Buildings are counted by base type, so an upgrade found through a ReplaceBuildings
 * technology counts toward the limit of the building it replaced. Placement checks turn an allowed
 * result into a refusal at the limit, the build bar greys buttons for capped types, and tooltips
 * gain a count-of-limit line. The afford check stands aside while the bar refreshes, between
 * ButtonsPrefix and ButtonsPostfix, leaving the greying to the postfix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Resources = UnityEngine.Resources;

namespace MelsaNex.ModCore;

internal static partial class BuildingLimitHooks
{
    static bool _installed;

    internal static void Install()
    {
        // Only the first call patches; the flag is set before patching, so a failed attempt is not
        // retried.
        if (_installed) return;
        _installed = true;
        try
        {
            var h = new HarmonyLib.Harmony("MelsaNex.ModCore.buildinglimits");
            // A missing target is logged by Patch and skipped, so the rest still install and the
            // info line is still written.
            Patch(h, typeof(BuildData), "CanBuildType", nameof(CanBuildPostfix), false);
            Patch(h, typeof(BuildData), "PlaceBuildingBulk", nameof(BulkPrefix), true);
            Patch(h, typeof(BuildData), "CanAfford", nameof(CanAffordPostfix), false);
            Patch(h, typeof(BuildData), "CanAffordBulk", nameof(CanAffordBulkPostfix), false);
            Patch(h, typeof(BuildInterface), "RefreshBuildingButtons", nameof(ButtonsPrefix), true);
            Patch(h, typeof(BuildInterface), "RefreshBuildingButtons", nameof(ButtonsPostfix), false);
            Patch(h, typeof(BuildInterface), "TooltipText", nameof(TooltipPostfix), false);
            CoreLog.Info("buildings: limits are checked");
        }
        catch (Exception ex)
        {
            CoreLog.Error("buildings: limit hooks failed, building limits will not work: " + ex);
        }
    }

    static void Patch(HarmonyLib.Harmony h, Type type, string method, string patch, bool prefix)
    {
        var target = AccessTools.Method(type, method);
        if (target == null) { CoreLog.Error("buildings: " + type.Name + "." + method + " not found"); return; }
        var p = new HarmonyMethod(typeof(BuildingLimitHooks), patch);
        if (prefix) h.Patch(target, prefix: p);
        else h.Patch(target, postfix: p);
    }

    // Built from the tech trees, once per load.
    static Dictionary<int, int> _upgrades;
    /// <summary>
    /// Maps each upgraded building type to the base type it replaces, gathered from every loaded
    /// Technologies object including its guard tower upgrade. An empty result isn't cached, so the
    /// search repeats until some upgrade is found.
    /// </summary>
    static Dictionary<int, int> Upgrades()
    {
        if (_upgrades != null) return _upgrades;
        var map = new Dictionary<int, int>();
        void Take(Technology t)
        {
            var r = t?.TryCast<ReplaceBuildings>();
            if (r != null && r.upgradedBuildingType != r.baseBuildingType) map[(int)r.upgradedBuildingType] = (int)r.baseBuildingType;
        }
        foreach (var tr in Resources.FindObjectsOfTypeAll<Technologies>())
        {
            Take(tr.upgradeGuardTower);
            var vals = tr.Values;
            if (vals != null) foreach (var t in vals) Take(t);
        }
        return map.Count > 0 ? _upgrades = map : null;
    }

    internal static BuildingTypeName BaseOf(BuildingTypeName type)
    {
        var up = Upgrades();
        // One lookup only: an upgrade of an upgrade maps to its direct base, and an unmapped type
        // is its own base.
        return up != null && up.TryGetValue((int)type, out var b) ? (BuildingTypeName)b : type;
    }

    // Counts the buildings of the island whose base type is the one given.
    internal static int Count(IslandGrid grid, BuildingTypeName baseType)
    {
        if (grid == null) return 0;
        var up = Upgrades();
        int count = 0;
        int wanted = (int)baseType;
        foreach (var b in grid.Buildings)
        {
            var t = b.type;
            if (t == null) continue;
            int key = (int)t.name;
            // An upgraded building is counted under its base type; buildings with no type are
            // skipped.
            if (up != null && up.TryGetValue(key, out int to)) key = to;
            if (key == wanted) count++;
        }
        return count;
    }

    static int _frame = -1;
    static int _total = -1;
    static readonly Dictionary<int, int> Counted = new();
    static nint _grid;

    public static void CanBuildPostfix(BuildData __instance, BuildingType __0, ref bool __result)
    {
        try
        {
            // Only turns an allowed build into a refusal; a limit of zero or less means no limit.
            // Example: limit 2 with 2 on the island gives false.
            if (!__result || __0 == null) return;
            int limit = ModCore.Buildings.LimitOf(__0.name);
            if (limit <= 0) return;
            int count = Count(__instance.Island?.grid, BaseOf(__0.name));
            if (count >= limit) __result = false;
        }
        catch (Exception ex) { CoreLog.Once("buildings:check", "buildings: limit check failed: " + ex); }
    }

    public static bool BulkPrefix(BuildData __instance, Il2CppReferenceArray<Building> __0, ref bool __result)
    {
        // On any error the original method runs, so a failing check never blocks building.
        try
        {
            if (__0 == null || __0.Length == 0) return true;
            // The whole batch is checked against the first building's type.
            var type = __0[0].type;
            if (type == null) return true;
            int limit = ModCore.Buildings.LimitOf(type.name);
            if (limit <= 0) return true;
            // The batch passes only if all of it fits: limit 5, 3 built and 3 more placed is 6, so
            // the original is skipped and the result is false.
            if (Count(__instance.Island?.grid, BaseOf(type.name)) + __0.Length <= limit) return true;
            __result = false;
            return false;
        }
        catch (Exception ex) { CoreLog.Once("buildings:bulk", "buildings: wall limit check failed: " + ex); return true; }
    }

    public static void CanAffordPostfix(BuildData __instance, BuildingType __0, ref bool __result)
    {
        try
        {
            if (!__result || __0 == null) return;
            // While the build bar refreshes in this same frame, the result is left alone. The
            // frame test stops a flag left set from an earlier frame from having any effect.
            if (_inBar && _barFrame == Time.frameCount) return;
            int limit = ModCore.Buildings.LimitOf(__0.name);
            if (limit <= 0) return;
            if (CountForScreen(__instance.Island?.grid, BaseOf(__0.name)) >= limit) __result = false;
        }
        catch (Exception ex) { CoreLog.Once("buildings:afford", "buildings: limit check (keep placing) failed: " + ex); }
    }

    public static void ButtonsPrefix() { _inBar = true; _barFrame = Time.frameCount; }
    static bool _inBar;
    static int _barFrame = -1;

    public static void CanAffordBulkPostfix(BuildData __instance, BuildingType __0, int __1, ref bool __result)
    {
        try
        {
            if (!__result || __0 == null) return;
            int limit = ModCore.Buildings.LimitOf(__0.name);
            if (limit <= 0) return;
            // A count below 1 still counts as one building: limit 4, 3 built and 2 asked gives 5,
            // so the result is false.
            if (CountForScreen(__instance.Island?.grid, BaseOf(__0.name)) + Math.Max(1, __1) > limit) __result = false;
        }
        catch (Exception ex) { CoreLog.Once("buildings:affordbulk", "buildings: wall limit check failed: " + ex); }
    }

    public static void ButtonsPostfix(BuildInterface __instance)
    {
        // Cleared before the try so the flag drops even when the method returns early or throws.
        _inBar = false;
        try
        {
            var grid = __instance.Data?.Island?.grid;
            var types = __instance.buildableBuildingTypes;
            var buttons = __instance.buildingButtons;
            if (grid == null || types == null || buttons == null) return;
            // Types and buttons are paired by index, up to the shorter array.
            for (int i = 0; i < types.Length && i < buttons.Length; i++)
            {
                var t = types[i];
                if (t == null) continue;
                int limit = Buildings.LimitOf(t.name);
                if (limit <= 0) continue;
                if (CountForScreen(grid, BaseOf(t.name)) < limit) continue;
                var button = buttons[i]?.button;
                if (button != null) button.Interactable = false;
            }
        }
        catch (Exception ex) { CoreLog.Once("buildings:bar", "buildings: greying the build bar failed: " + ex); }
    }

    public static void TooltipPostfix(BuildInterface __instance, BuildingType __0, ref StructuredText __result)
    {
        try
        {
            if (__0 == null || __result == null) return;
            int limit = ModCore.Buildings.LimitOf(__0.name);
            if (limit <= 0) return;
            int count = CountForScreen(__instance.Data?.Island?.grid, BaseOf(__0.name));
            // Uses this assembly's buildings.limit text with count and limit when its text set has
            // one, otherwise an English fallback.
            string line = ModCore.Texts.ByAssembly.TryGetValue(typeof(Core).Assembly.GetName().Name, out var set) && set.Has("buildings.limit") ? set.Get("buildings.limit", count, limit) : "On this island: " + count + " of " + limit;
            var extra = new GameText().Text("\n" + line).ToGame();
            __result = __result + extra;
        }
        catch (Exception ex) { CoreLog.Once("buildings:tooltip", "buildings: limit tooltip failed: " + ex.Message); }
    }
}
