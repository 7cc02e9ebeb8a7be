/*
 * Redirects the game's PlayerSkins prefab getters to a civilisation's replacement prefabs and
 * generated building models. Install attaches a postfix to four getters; each postfix asks Resolve
 * which skins apply, then overwrites the game's answer only when those skins hold a non-null entry
 * for the request. Resolve checks PlayerSkinsLookHooks.RealId first: a non-negative value picks a
 * mod civilisation from the registry, otherwise the built-in civilisation stored on the
 * PlayerSkins instance is used. Each postfix catches its own exceptions and logs them once under
 * its own key, leaving the game's prefab in place.
 */
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using HarmonyLib;
using UnityEngine;

namespace MelsaNex.ModCore;

/// <summary>Makes PlayerSkins hand out the prefabs and models of a civilisation's skins.</summary>
/// <remarks>Each getter is patched with a postfix; when the skins give nothing for a request, the
/// game's own answer stays.</remarks>
internal static class CivilizationSkinHooks
{
    public static void Install(Harmony harmony)
    {
        Patch(harmony, "GetBuildingVisualPrefab", nameof(BuildingPostfix));
        Patch(harmony, "GetUnitVisualPrefab", nameof(UnitPostfix));
        Patch(harmony, "GetNatureVisualHubPrefab", nameof(NaturePostfix));
        Patch(harmony, "GetShipVisualPrefab", nameof(ShipPostfix));
    }

    private static void Patch(Harmony harmony, string method, string postfix)
    {
        // Each getter is patched in its own try, so a missing or failing method only logs and the
        // remaining getters are still patched.
        try
        {
            var m = AccessTools.Method(typeof(PlayerSkins), method);
            if (m == null) { CoreLog.Warn($"PlayerSkins.{method} not found"); return; }
            harmony.Patch(m, postfix: new HarmonyMethod(typeof(CivilizationSkinHooks), postfix));
        }
        catch (Exception ex) { CoreLog.Error($"PlayerSkins.{method} postfix failed: {ex}"); }
    }

    /// <summary>Whose skins these are and which models come out: a mods civilisation's own, else a
    /// built-in one's. False when there is nothing to show or the skins are disabled.</summary>
    private static bool Resolve(PlayerSkins skins, out CivilizationSkins result, out string name, out int look)
    {
        result = null;
        name = null;
        look = 0;

        // A non-negative RealId that the registry does not know returns false instead of falling
        // back to the built-in civilisation.
        int real = PlayerSkinsLookHooks.RealId;
        if (real >= 0)
        {
            var civ = CivilizationRegistry.Find(real);
            if (civ == null) return false;
            result = civ.Skins;
            name = civ.Name;
            look = civ.SkinsLike;
        }
        else
        {
            if (skins is null) return false;
            int builtIn = (int)skins.civilization;
            // The uint cast folds negative values into the range check: -1 becomes 4294967295,
            // which is not below the five built-in slots.
            if ((uint)builtIn >= CivilizationRegistry.BuiltInSkins.Length
                || CivilizationRegistry.BuiltInSkins[builtIn] == null)
                return false;

            result = CivilizationRegistry.BuiltInSkins[builtIn];
            name = ((Civilization)builtIn).ToString();
            look = builtIn;
        }

        // Disabled skins still fill the out values, but false makes every postfix keep the game's
        // answer.
        return result.Enabled;
    }

    public static void BuildingPostfix(PlayerSkins __instance, BuildingType buildingType,
        ref BuildingVisual __result)
    {
        try
        {
            if (buildingType == null || !Resolve(__instance, out var skins, out var name, out int look)) return;
            int key = (int)buildingType.name;

            // A whole prefab wins over a generated model. For a model, the game's answer is the
            // base that gets copied, and the copy is cached in the entry so later calls skip the
            // copying.
            if (skins.Buildings.TryGetValue(key, out var prefab) && prefab != null) { __result = prefab; return; }
            if (skins.BuildingModels.TryGetValue(key, out var model))
            {
                var built = CivilizationModels.Get(name, look, buildingType.name, model, __result);
                if (built != null) __result = built;
            }
        }
        catch (Exception ex) { CoreLog.Once("civ:skin:b", "building skin hook: " + ex.Message); }
    }

    public static void UnitPostfix(PlayerSkins __instance, object unitType,
        ref UnitVisual __result)
    {
        try
        {
            // unitType arrives as object, so Convert.ToInt32 turns it into the same int key that
            // CivilizationSkins.Unit stores.
            if (Resolve(__instance, out var skins, out _, out _)
                && skins.Units.TryGetValue(System.Convert.ToInt32(unitType), out var prefab)
                && prefab != null)
                __result = prefab;
        }
        catch (Exception ex) { CoreLog.Once("civ:skin:u", "unit skin hook: " + ex.Message); }
    }

    public static void NaturePostfix(PlayerSkins __instance, NatureTile natureTile,
        ref NatureVisualHub __result)
    {
        try
        {
            if (Resolve(__instance, out var skins, out _, out _)
                && skins.NatureTiles.TryGetValue((int)natureTile, out var prefab) && prefab != null)
                __result = prefab;
        }
        catch (Exception ex) { CoreLog.Once("civ:skin:n", "nature skin hook: " + ex.Message); }
    }

    public static void ShipPostfix(PlayerSkins __instance, ref ShipVisual __result)
    {
        try
        {
            // Ships have no type key, so one prefab replaces every ship.
            if (Resolve(__instance, out var skins, out _, out _)
                && skins.ShipPrefab != null)
                __result = skins.ShipPrefab;
        }
        catch (Exception ex) { CoreLog.Once("civ:skin:s", "ship skin hook: " + ex.Message); }
    }

}
