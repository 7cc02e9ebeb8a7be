using HarmonyLib;

namespace MelsaNex.ModCore;

/// <summary>Installs the platform - the overrides every mod's behaviour rests on.</summary>
internal static class Core
{
    private static bool _done;

    /// <summary>
    /// Idempotent. Each installer owns exactly one override; they are independent,
    /// so a platform update that breaks one degrades only what it owned.
    /// </summary>
    public static void Ensure()
    {
        // Set before installing, so a failure partway through is not retried by a later call.
        if (_done) return;
        _done = true;
        LobbyHooks.Install();
        MatchGuard.Install();
        CivilizationTable.Install();
        // Only this installer is guarded here: a failed patch is logged and the installers after
        // it still run.
        try { new Harmony("MelsaNex.ModCore.combat").PatchAll(typeof(WalkableRegions)); }
        catch (Exception e) { CoreLog.Error("walkable regions patch failed: " + e); }
        SeaLevelFill.Install();
        MatchState.Install();
        CivilizationHooks.Install();
        Texts.Load(typeof(Core).Assembly, "texts.json", null); // the platform's own

        CoreLog.Info("ModCore ready");
    }
}
