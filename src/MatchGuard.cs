using DiceKingdoms.Game;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MelsaNex.ModCore;

internal static class MatchGuard
{
    private static bool _installed;

    public static void Install()
    {
        // Install runs only once, so a second call never patches the join lambda twice.
        if (_installed) return;
        _installed = true;
        try
        {
            new Harmony("MelsaNex.ModCore.guard").PatchAll(typeof(GameApprovalPatch));
        }
        catch (System.Exception e)
        {
            CoreLog.Error("match guard failed: " + e);
        }
    }

    // What would keep this client's game out of the match, or null when it can join.
    private static string Missing(ulong steamId)
    {
        // Only the host checks, and only once the rules are frozen. Id zero and the host's own id
        // are never refused, so a client already refused and zeroed is not reported a second time.
        if (!LobbyState.RulesFrozen || !LobbyState.IsHost || steamId == 0
            || steamId == LobbyState.LocalSteamId)
            return null;

        ILobbyRule rule = LobbyRuleRegistry.FirstInUseMissing(steamId);
        if (rule != null)
            return "'" + rule.Title + "' from " + rule.ModName + " " + rule.ModVersion;

        // Every seat in the scene is checked. The first mod civilization in play that this member
        // lacks refuses them.
        foreach (Player player in UnityEngine.Object.FindObjectsOfType<Player>())
        {
            PlayerSkins skins = player?.Skins;
            if (skins == null) continue;
            ModCivilization civilization = CivilizationRegistry.Find((int)skins.civilization);
            if (civilization != null && !LobbyState.MemberHasCivilization(steamId, civilization))
                return "the civilization '" + civilization.Name + "' (" + civilization.ModVersion + ")";
        }
        return null;
    }

    private static void Report(ulong steamId, string missing)
    {
        string who = steamId.ToString();
        // If the member is not in the lobby list, the log shows the numeric id.
        foreach (LobbyMember member in LobbyState.Members)
            if (member.SteamId == steamId) { who = member.Name; break; }
        CoreLog.Warn(who + " cannot join this match: it uses " + missing + ", which they do not have.");
    }

    [HarmonyPatch(typeof(GameState), "_StartNetworking_b__69_5")]
    private static class GameApprovalPatch
    {
        // The lambda the game runs when a client asks to join. A client that lacks
        // something the match uses gets its id set to zero before the game looks at it.
        [HarmonyPrefix]
        public static void Prefix(ref ulong clientId)
        {
            try
            {
                string missing = Missing(clientId);
                if (missing == null) return;

                Report(clientId, missing);
                clientId = 0;
            }
            catch (System.Exception e) { CoreLog.Once("guard:game", "match guard: " + e); }
        }
    }
}
