using System;
using System.Collections.Generic;
using DiceKingdoms.Game;
using HarmonyLib;
using UnityEngine;

namespace MelsaNex.ModCore;

/// <summary>
/// Recolours island tiles per civilization from its skins' island colours.
///
/// The ground, the inner cliffs (hills) and the nature tiles each get a copy of their palette texture
/// with the civilization's cells painted over, given to their renderers through a property block.
/// </summary>
internal static class IslandColours
{
	public static void Install(Harmony harmony)
	{
		try {
			// Each hook is optional; without one, that tile kind is only recoloured by AllIslands.
			var cliff = AccessTools.Method(typeof(IslandGrid), nameof(IslandGrid.AddInnerCliff));
			if (cliff != null) {
				harmony.Patch(cliff,
					postfix: new HarmonyMethod(typeof(IslandColours), nameof(InnerCliffPostfix)));
			}

			var nature = AccessTools.Method(typeof(IslandGrid), nameof(IslandGrid.UpdateNatureVisual));
			if (nature != null) {
				harmony.Patch(nature,
					postfix: new HarmonyMethod(typeof(IslandColours), nameof(NaturePostfix)));
			}
		} catch (Exception ex) {
			CoreLog.Error("island colour hooks failed: " + ex);
		}

		// Islands already built are recoloured when they spawn in a match or after a rejoin.
		Match.IslandsSpawned += AllIslands;
		Match.Rejoined += AllIslands;
	}

	/// <summary>The island's civilization and its skins, when those recolour islands.</summary>
	static (int id, CivilizationSkins civ)? CivOf(IslandGrid grid)
	{
		try {
			var skins = grid?.island?.Skins;
			if (skins == null)
				return null;
			var id = (int)skins.civilization;
			var civ = CivilizationRegistry.SkinsOf(id);
			// Only enabled civilizations with island colours are recoloured; null leaves the
			// island alone.
			return civ is { Enabled: true, HasIslandColours: true } ? (id, civ) : null;
		} catch {
			return null;
		}
	}

	/// <summary>Recolours every island already built, when a match opens or a rejoin succeeds.</summary>
	static void AllIslands()
	{
		using var slow = CoreLog.Slow("island colours (all islands)");
		try {
			// No civilization has island colours, so the scene scan is skipped.
			if (!AnyColours())
				return;
			foreach (var grid in Resources.FindObjectsOfTypeAll<IslandGrid>()) {
				// FindObjectsOfTypeAll also returns prefabs and assets; a valid scene keeps only
				// grids placed in a scene.
				if (!grid.gameObject.scene.IsValid() || CivOf(grid) is not {} opt)
					continue;
				var civ = opt.civ;

				// Ground.
				var ground = grid.groundMeshFilter;
				if (ground != null)
					Recolour(opt, ground.GetComponent<MeshRenderer>(), civ.GroundCells, "g");

				// Hills: the inner cliff tiles.
				var handled = new HashSet<nint>();
				var cliffs = grid.innerCliffVisuals;
				if (cliffs != null)
					for (var index = 0; index < cliffs.Count; index++) {
						var tile = cliffs[index];
						if (tile == null)
							continue;
						foreach (var r in tile.GetComponentsInChildren<MeshRenderer>(true)) {
							handled.Add(r.Pointer);
							Recolour(opt, r, civ.HillsAndNature(), "h");
						}
					}

				// Nature: every renderer below the nature parent not already recoloured as a hill.
				var nature = grid.natureParent;
				if (nature != null)
					foreach (var r in nature.GetComponentsInChildren<MeshRenderer>(true))
						if (!handled.Contains(r.Pointer))
							Recolour(opt, r, civ.NatureCells, "n");
			}
		} catch (Exception ex) {
			CoreLog.Once("island:all", "island colours: " + ex.Message);
		}
	}

	/// <summary>Recolours the inner cliff tile just added.</summary>
	public static void InnerCliffPostfix(IslandGrid __instance)
	{
		try {
			if (CivOf(__instance) is not {} opt)
				return;
			var list = __instance.innerCliffVisuals;
			if (list == null || list.Count == 0)
				return;
			// The newly added tile is taken to be the last in the list.
			var tile = list[list.Count - 1];
			if (tile != null)
				foreach (var r in tile.GetComponentsInChildren<MeshRenderer>(true))
					Recolour(opt, r, opt.civ.HillsAndNature(), "h");
		} catch (Exception ex) {
			CoreLog.Once("island:cliff", "island colours (mountain): " + ex.Message);
		}
	}

	/// <summary>Recolours the nature tile just updated at <paramref name="position"/>.</summary>
	public static void NaturePostfix(IslandGrid __instance, Unity.Mathematics.int2 position)
	{
		try {
			if (CivOf(__instance) is not {} opt)
				return;
			var visuals = __instance.natureVisuals;
			var visual = visuals != null ? visuals[position] : null;
			if (visual != null)
				foreach (var r in visual.GetComponentsInChildren<MeshRenderer>(true))
					Recolour(opt, r, opt.civ.NatureCells, "n");
		} catch (Exception ex) {
			CoreLog.Once("island:nature", "island colours (nature): " + ex.Message);
		}
	}

	static bool AnyColours()
	{
		foreach (var civ in CivilizationRegistry.AllSkins())
			if (civ.HasIslandColours)
				return true;
		return false;
	}

	/// <summary>
	/// Copies the renderer's palette texture once per civilization, set and texture, paints the cells
	/// into the copy and gives only that renderer the copy. The material and mesh stay shared.
	/// </summary>
	static void Recolour(
		(int id, CivilizationSkins civ) civ, MeshRenderer r,
		List<(int tileX, int tileY, Color colour)> cells, string set)
	{
		// An empty cell list leaves the renderer's texture as it is.
		if (r == null || cells.Count == 0)
			return;
		var material = r.sharedMaterial;
		if (material == null || !material.HasProperty(_palette))
			return;
		var source = material.GetTexture(_palette)?.TryCast<Texture2D>();
		if (source == null)
			return;

		// Copies are shared by every renderer with the same civilization, set and source texture.
		var key = civ.id + ":" + set + ":" + source.GetInstanceID();
		// A destroyed copy compares equal to null in Unity and is rebuilt.
		if (!Copies.TryGetValue(key, out var copy) || copy == null) {
			// Mipmapped textures get a mipmapped copy.
			copy = new Texture2D(source.width, source.height, source.format, source.mipmapCount > 1) {
				name = "modcore-" + set + "-" + civ.id + "-" + source.name,
				filterMode = source.filterMode,
				wrapMode = source.wrapMode,
			};
			// Copying first keeps every pixel outside the painted cells. CopyTexture copies the CPU
			// pixels only when both textures are readable, and Apply below uploads the CPU pixels, so
			// an unreadable source, as game textures usually are, is read back through a render texture.
			if (source.isReadable)
				Graphics.CopyTexture(source, copy);
			else {
				var temp = RenderTexture.GetTemporary(source.width, source.height, 0,
					RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
				var previous = RenderTexture.active;
				Graphics.Blit(source, temp, new Vector2(1f, 1f), new Vector2(0f, 0f));
				RenderTexture.active = temp;
				copy.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0, false);
				RenderTexture.active = previous;
				RenderTexture.ReleaseTemporary(temp);
			}
			// The palette is read as 8 cells across: a 64-pixel-wide texture gives 8-pixel cells,
			// so cell (2, 3) covers x 16 to 23 and y 24 to 31. Max keeps side at 1 below 8 pixels.
			var side = Math.Max(1, source.width / 8);
			foreach (var (tileX, tileY, colour) in cells)
				for (var x = 0; x < side; x++)
					for (var y = 0; y < side; y++)
						copy.SetPixel(tileX * side + x, tileY * side + y, colour);
			// SetPixel writes only the top mip level; Apply rebuilds the others from it when the
			// copy has mipmaps.
			copy.Apply(source.mipmapCount > 1);
			// Only property blocks refer to the copy, so it is kept from being unloaded as unused.
			copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
			Copies[key] = copy;
		}

		var block = new MaterialPropertyBlock();
		// Reading the current block first keeps any other properties already set on the renderer.
		r.GetPropertyBlock(block);
		block.SetTexture(_palette, copy);
		r.SetPropertyBlock(block);
	}

	static readonly Dictionary<string, Texture2D> Copies = new();
	static int _palette = Shader.PropertyToID("_ColorPalette");
}
