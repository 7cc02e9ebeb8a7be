/*
 * Renders building icons for a civilization from its own models. The code picks the building types
 * to draw, builds skins for the built-in look-alike that still store the true id, and gets each
 * type's visual prefab through them. Each prefab goes to IconRenderer, whose callback installs the
 * pictures on the prefab when their count matches and passes them on to the caller.
 */
using System.Collections.Generic;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using UnityEngine;
using MelsaNex.ModCore.Tools;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MelsaNex.ModCore
{
    internal static class CivilizationIcons
    {
        /// <summary>
        /// Every rendered picture is requested at this size.
        /// </summary>
        public const int Width = 237;
        public const int Height = 235;

        /// Renders the building icons of a civilization with its own models:
        /// the types asked for, or by default every building it has and every
        /// model without icons.
        public static void Render(int civilization, IconView view, BuildingTypeName[] only,
            System.Action<BuildingTypeName, Sprite[]> rendered)
        {
            CivilizationSkins skins = CivilizationRegistry.SkinsOf(civilization);
            if (skins == null)
                { CoreLog.Warn("RenderIcons: civilization " + civilization + " has no own models"); return; }

            var want = new HashSet<int>();
            if (only != null && only.Length > 0)
                { foreach (BuildingTypeName name in only) want.Add((int)name); }
            else
            {
                // By default, the types wanted are every building with its own entry plus every
                // model that has no icons.
                foreach (int id in skins.Buildings.Keys) want.Add(id);
                foreach (KeyValuePair<int, CivilizationSkins.ModelEntry> entry in skins.BuildingModels)
                    if (entry.Value.Icons == null) want.Add(entry.Key);
            }

            if (want.Count == 0) return;

            // Only the first skin registry and the first BuildingTypes found are used.
            var registries = Resources.FindObjectsOfTypeAll<SkinRegistry>();
            var types = Resources.FindObjectsOfTypeAll<BuildingTypes>();
            if (registries.Length == 0 || types.Length == 0)
                { CoreLog.Warn("RenderIcons: the game's skins are not loaded"); return; }

            // The skins are built for a built-in civilization: the id itself, else the look-alike,
            // else 0. Writing the true id afterwards lets the patched visual lookup see which
            // civilization is asked for.
            var skinset = new PlayerSkins(
                (Civilization)(civilization >= 0 && civilization <= (int)Civilization.Mongols ? civilization
                    : (CivilizationRegistry.TryGetSkinsLike(civilization, out int like) ? like : 0)), registries[0]);
            skinset.civilization = (Civilization)civilization;

            string civName = CivilizationRegistry.Find(civilization)?.Name ?? ((Civilization)civilization).ToString();
            // The key names the render job; a built-in civilization gets "builtin-" and its
            // number.
            string civKey = CivilizationRegistry.Find(civilization)?.Key ?? "builtin-" + civilization;

            foreach (BuildingType type in types[0].Types)
            {
                if (type == null || !want.Contains((int)type.name)) continue;

                BuildingVisual visual = skinset.GetBuildingVisualPrefab(type);
                if (visual == null) continue;

                BuildingTypeName name = type.name;
                IconRenderer.PlayerColours(civKey + " " + name, visual.gameObject,
                    view ?? IconView.Building, Width, Height, sprites =>
                {
                    // The callback reruns Unity's null check, which is also true for a prefab that
                    // has since been destroyed.
                    if (visual == null) return;
                    int expected = visual.icons != null ? visual.icons.Length : 0;
                    // A count mismatch leaves the prefab's icons as they were. The pictures still
                    // go to rendered.
                    if (expected == sprites.Length)
                        visual.icons = new Il2CppReferenceArray<Sprite>(sprites);
                    else
                        CoreLog.Warn("RenderIcons: " + civName + " " + name +
                            " expects " + expected + " pictures, rendered " + sprites.Length);

                    rendered?.Invoke(name, sprites);
                });
            }
        }
    }
}
