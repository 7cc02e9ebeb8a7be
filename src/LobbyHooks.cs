using HarmonyLib;
using DiceKingdoms.Game;
using System;

namespace MelsaNex.ModCore;

internal static class LobbyHooks
{
    private static bool _installed;

    public static void Install()
    {
        // The flag is set before patching, so a failed patch is logged once and not retried on a
        // later call.
        if (_installed) return;
        _installed = true;

        try
        {
            var harmony = new Harmony("MelsaNex.ModCore.lobby");
            harmony.PatchAll(typeof(SpawnIslandsPatch));
            harmony.PatchAll(typeof(IslandArrivesPatch));
            harmony.PatchAll(typeof(MatchStartPatch));
            harmony.PatchAll(typeof(MatchEndPatch));
            harmony.PatchAll(typeof(SteamInitPatch));
            harmony.PatchAll(typeof(LobbyLeavePatch));
        }
        catch (Exception ex)
        {
            CoreLog.Error("lobby hooks failed: " + ex);
        }

        // Called directly as well, because Steam may already be initialized, in which case the
        // Init postfix would not fire again.
        LobbyState.SteamReady();
    }

    // Steam may not be up yet when the hooks are installed; once its init has
    // run, it is.
    [HarmonyPatch(typeof(Steamworks.SteamClient), nameof(Steamworks.SteamClient.Init))]
    private static class SteamInitPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                LobbyState.SteamReady();
            }
            catch (Exception ex)
            {
                CoreLog.Once("lobby:init", "lobby: Steam init hook: " + ex);
            }
        }
    }

    // The game leaving a lobby resets the lobby state.
    [HarmonyPatch(typeof(Steamworks.Data.Lobby), nameof(Steamworks.Data.Lobby.Leave))]
    private static class LobbyLeavePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                LobbyState.LeftByGame(0);
            }
            catch (Exception ex)
            {
                CoreLog.Once("lobby:leave", "lobby: leave hook: " + ex);
            }
        }
    }

    // Highest priority: this must run and read the rules before other prefixes.
    // SpawnIslands happens once per match on the host.
    [HarmonyPatch(typeof(GameState), nameof(GameState.SpawnIslands))]
    private static class SpawnIslandsPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static void Prefix()
        {
            // Failures are swallowed so the game's own SpawnIslands still runs. Logging once per
            // key keeps later matches from repeating the message.
            try { LobbyState.IslandsSpawning(); }
            catch (Exception ex) { CoreLog.Once("lobby:spawn", "lobby: island spawn hook: " + ex); }
        }
    }

    // SpawnIslands is the host's path. A joining player never calls it, so the
    // same step happens in IslandGrid.Awake for them.
    [HarmonyPatch(typeof(IslandGrid), nameof(IslandGrid.Awake))]
    private static class IslandArrivesPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static void Prefix()
        {
            try
            {
                // The host is excluded because it already ran this step in the SpawnIslands
                // prefix.
                if (LobbyState.InLobby && !LobbyState.IsHost) LobbyState.IslandsSpawning();
            }
            catch (Exception ex) { CoreLog.Once("lobby:island", "lobby: island arrive hook: " + ex); }
        }
    }

    [HarmonyPatch(typeof(GameState), nameof(GameState.StartGame))]
    private static class MatchStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // A postfix, so it runs after the game's StartGame has finished.
            try { LobbyState.MatchStarted(); }
            catch (Exception ex) { CoreLog.Once("lobby:start", "lobby: match start hook: " + ex); }
        }
    }

    // FullReset is the restart path. Without this a second match inherits the
    // first match's frozen rule values.
    [HarmonyPatch(typeof(GameState), nameof(GameState.FullReset))]
    private static class MatchEndPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Separate guards: the lobby bookkeeping must not be able to
            // veto the reset that follows it.
            try { LobbyState.MatchEnded(); }
            catch (Exception ex) { CoreLog.Once("lobby:end", "lobby: match end hook: " + ex); }
            // Raised after MatchEnded, so reset handlers run once the lobby bookkeeping has
            // finished.
            try { ModCore.Match.RaiseReset(); }
            catch (Exception ex) { CoreLog.Once("match:reset", "match: reset hook: " + ex); }
        }
    }
}
