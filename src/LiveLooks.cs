using DiceKingdoms.Game;
using Utility.Pooling;

namespace MelsaNex.ModCore;

/// <summary>
/// Rebuilds an island's building visuals from its civilization's current look, so a changed look shows
/// without leaving the match.
///
/// Each visual is freed through <see cref="Pooling"/>, replaced with the look's prefab for the
/// building's type and then updated from the building's own data.
/// </summary>
internal static class LiveLooks
{
	/// <summary>
	/// Rebuilds every building visual on the island. Returns how many were rebuilt.
	/// Only call it for grids whose island already has its new look.
	/// </summary>
	public static int Refresh(IslandGrid grid)
	{
		if (grid == null)
			return 0;

		var island = grid.island;
		var skins = island?.Skins;
		var visuals = grid.buildingVisuals;
		var parent = grid.buildingsParent;
		if (skins == null || visuals == null || parent == null)
			return 0;

		var rebuilt = 0;
		foreach (var building in grid.Buildings) {
			try {
				var id = building.id;
				// Buildings without an existing visual are left alone.
				if (!visuals.ContainsKey(id))
					continue;

				// No pack visual means nothing would replace the old one; keep it untouched then.
				var prefab = skins.GetBuildingVisualPrefab(building.type);
				if (prefab == null)
					continue;

				var old = visuals[id];
				// The old visual goes back to the pool first; the new one is stored under the
				// building's id before UpdateBuildingVisual runs.
				if (old != null)
					Pooling.Free(old.gameObject);
				visuals[id] = Pooling.Allocate(prefab, parent);

				// Bind the building's data to the new visual.
				grid.UpdateBuildingVisual(building);
				// Counted only when the whole rebuild succeeded; a failing building is logged once
				// and the rest go on.
				rebuilt++;
			} catch (System.Exception ex) {
				CoreLog.Once("looks:refresh", "live looks: a building could not be rebuilt: " + ex.Message);
			}
		}

		return rebuilt;
	}
}
