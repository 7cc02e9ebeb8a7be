using System;
using DiceKingdoms.Interface;
using HarmonyLib;

namespace MelsaNex.ModCore;

/// <summary>
/// Raises <see cref="Civilizations.GameDataLoaded"/> once, after the game's <see cref="SkinRegistry"/>
/// has awoken, or at once when a registry already exists at install time.
/// </summary>
internal static class GameData
{
	/// <summary>
	/// Set before the event is raised, so a second or re-entrant call, or a handler that throws,
	/// never raises it again.
	/// </summary>
	static bool _loaded;

	public static bool Loaded => _loaded;

	public static void Install(Harmony harmony)
	{
		try {
			var awake = AccessTools.Method(typeof(SkinRegistry), "Awake");
			if (awake == null) {
				CoreLog.Warn("SkinRegistry.Awake not found; GameDataLoaded will not be raised");
				return;
			}

			harmony.Patch(awake, postfix: new HarmonyMethod(typeof(GameData), nameof(AwakePostfix)));
		} catch (Exception ex) {
			CoreLog.Error("game data hook failed: " + ex);
		}

		// Mods loaded after the game has already set up its registry are complete immediately.
		try {
			// Runs even when the Awake hook failed; FindObjectsOfTypeAll also finds inactive
			// registries.
			if (UnityEngine.Resources.FindObjectsOfTypeAll<SkinRegistry>().Length > 0)
				Raise();
		} catch (Exception ex) {
			CoreLog.Once("gamedata", "game data loaded: " + ex);
		}
	}

	public static void AwakePostfix()
	{
		try {
			Raise();
		} catch (Exception ex) {
			CoreLog.Once("gamedata", "game data loaded: " + ex);
		}
	}

	static void Raise()
	{
		if (_loaded)
			return;

		_loaded = true;
		CoreLog.Info("game data loaded");
		Civilizations.RaiseGameDataLoaded();
	}
}
