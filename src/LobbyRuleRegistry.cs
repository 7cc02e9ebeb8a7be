namespace MelsaNex.ModCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Things the core does with the rules: one list, with each rule's value
/// the host's, sent to the game and kept there, and descriptions for the
/// menus.
/// </summary>
internal static class LobbyRuleRegistry
{
    /// <summary>The host's decision, written to the lobby's data.</summary>
    public const string DecisionKey = "modcore.decision";

    // The separators for that data: a character Steam lets through that a
    // member's name or a version string cannot contain.
    private const char EntrySep = '\u001E';
    /// <summary>
    /// Entries are split by EntrySep, and key and value within an entry by FieldSep.
    /// </summary>
    private const char FieldSep = '\u001F';

    private static readonly List<ILobbyRuleInternal> Rules = new();
    private static readonly Dictionary<string, ILobbyRuleInternal> ByKey = new();

    public static IReadOnlyList<ILobbyRule> All => Rules;

    public static LobbyRule<T> Register<T>(string key, Func<LobbyRule<T>> create)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("A lobby rule needs a key.", nameof(key));

        Core.Ensure();
        // Registering a key again with the same type returns the existing rule without calling
        // create.
        if (ByKey.TryGetValue(key, out var existing))
        {
            if (existing is LobbyRule<T> same)
                return same;
            throw new InvalidOperationException(
                $"Lobby rule '{key}' is already registered with another type.");
        }

        var rule = create();
        Rules.Add(rule);
        ByKey[key] = rule;
        // Advertised at once, so a rule registered while already in a lobby
        // is not missing from this player's keys.
        LobbyState.PublishMods();
        ModCore.Lobby.Rules.RaiseRegistered(rule);
        return rule;
    }

    /// <summary>
    /// Called whenever the lobby's membership changes, so rules can react to
    /// someone joining or leaving.
    /// </summary>
    public static void ReevaluateAll()
    {
        // The snapshot lets a rule register another rule while it is being reevaluated. Adding to
        // the live list during the loop would throw.
        foreach (var rule in Rules.ToArray())
            SafeRule(rule.Reevaluate);
    }

    /// <summary>Freezes every rule, taking the host's value where the host has decided.</summary>
    public static void FreezeAll()
    {
        // The host never reads a decision and freezes its own values. A client that finds no "d1"
        // data, for example before the host's decision arrives, also freezes its own.
        var decided = LobbyState.IsHost ? null : ReadDecision(LobbyState.GetLobbyData(DecisionKey));
        int taken = 0;

        foreach (var rule in Rules.ToArray())
            SafeRule(() =>
            {
                // The key is cleaned because DescribeDecision writes cleaned keys. A rule missing
                // from the decision, or whose FreezeFrom refuses the value, freezes its own value
                // instead.
                if (decided != null && decided.TryGetValue(Clean(rule.Key), out var raw)
                    && rule.FreezeFrom(raw))
                    taken++;
                else
                    rule.Freeze();
            });

        if (decided != null)
            CoreLog.Info($"lobby rules: {taken} value(s) taken from the host's decision");
    }

    /// <summary>
    /// What the host decided, for the whole lobby to act on: each enabled
    /// rule's frozen value under its key.
    /// </summary>
    public static string DescribeDecision()
    {
        // Format: "d1", then for each rule EntrySep, key, FieldSep, value. Rules a=5 and b=x give
        // d1, EntrySep, a, FieldSep, 5, EntrySep, b, FieldSep, x.
        var b = new StringBuilder("d1");
        foreach (var rule in Rules)
        {
            if (!ModSwitches.IsOn(rule.Mod.Id))
                continue;
            string? raw;
            try { raw = rule.FrozenRaw; }
            // Not something for one rule's broken value to end the whole
            // broadcast: the rules after it are of no less right to travel.
            catch (Exception ex) { CoreLog.Once("decision:" + rule.Key, $"lobby rule '{rule.Key}': {ex.Message}"); continue; }
            // A rule with no frozen value is left out, so clients freeze their own value for it.
            if (raw == null)
                continue;
            b.Append(EntrySep).Append(Clean(rule.Key)).Append(FieldSep)
             .Append(raw.Replace(EntrySep, ' ').Replace(FieldSep, ' '));
        }
        return b.ToString();
    }

    private static Dictionary<string, string>? ReadDecision(string? data)
    {
        if (string.IsNullOrEmpty(data) || !data!.StartsWith("d1"))
            return null;
        var result = new Dictionary<string, string>();
        foreach (var part in data.Split(EntrySep))
        {
            int at = part.IndexOf(FieldSep);
            // The leading "d1" part has no FieldSep and is skipped, and at > 0 drops entries with
            // an empty key. A value may be empty. A repeated key keeps its last value.
            if (at > 0)
                result[part[..at]] = part[(at + 1)..];
        }
        return result;
    }

    public static void UnfreezeAll()
    {
        foreach (var rule in Rules.ToArray())
            // A rule whose unfreeze throws is not one to stop the rest of
            // them: each of them goes back exactly once, whatever one of
            // them does.
            SafeRule(rule.Unfreeze);
    }

    /// <summary>
    /// Exceptions are logged and swallowed, so one rule cannot stop the loop over the others.
    /// </summary>
    private static void SafeRule(Action act)
    {
        try { act(); }
        catch (Exception ex) { CoreLog.Error($"lobby rule: {ex}"); }
    }

    // ---- about the players ----

    /// <summary>
    /// Who has what, and the version they have it at, this lobby — ready to be
    /// broadcast.
    /// </summary>
    /// <remarks>
    /// The rules are gathered per mod first, so a mod with several rules is
    /// listed once, with all of its keys.
    /// </remarks>
    public static string DescribeMods()
    {
        // Format: "v1", then ";id|name|version|keys" for each mod, with keys joined by commas. Mod
        // m named M at version 1.2, with rules a and b, gives "v1;m|M|1.2|a,b".
        var b = new StringBuilder("v1");
        var byMod = new Dictionary<LobbyMod, List<string>>();
        var order = new List<LobbyMod>();
        foreach (var rule in Rules)
        {
            // Rules of a switched-off mod are not advertised.
            if (!ModSwitches.IsOn(rule.Mod.Id))
                continue;
            if (byMod.ContainsKey(rule.Mod))
                byMod[rule.Mod].Add(Clean(rule.Key));
            else
            {
                byMod[rule.Mod] = new List<string> { Clean(rule.Key) };
                order.Add(rule.Mod);
            }
        }
        foreach (var m in order)
            b.Append(';').Append(Clean(m.Id)).Append('|').Append(Clean(m.Name))
             .Append('|').Append(Clean(m.Version)).Append('|')
             .Append(string.Join(",", byMod[m]));
        return b.ToString();
    }

    /// <summary>
    /// Replaces the separators of the advertised data and the '@' of tags, so no value can split a
    /// field. Null becomes empty.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Replace(';', '_').Replace('|', '_').Replace(',', '_').Replace('@', '_');

    /// <summary>
    /// What a mod calls a rule on the players page, key and version together: one
    /// version of one mod cannot be mistaken for another.
    /// </summary>
    public static string TagOf(ILobbyRule rule) => Clean(rule.Key) + "@" + Clean(rule.ModVersion);

    /// <summary>Read another player's advertised rule tags — null if unintelligible.</summary>
    public static HashSet<string>? ParseKeys(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || !raw!.StartsWith("v1"))
            return null;
        var set = new HashSet<string>();
        var lines = raw.Split(';');
        // Starts at 1 to skip the "v1" header. Each key becomes key@version, the shape TagOf
        // produces. An entry with no keys adds nothing, and "v1" alone gives an empty set rather
        // than null.
        for (int i = 1; i < lines.Length; i++)
        {
            var f = lines[i].Split('|');
            if (f.Length >= 4 && f[3].Length > 0)
                foreach (var k in f[3].Split(','))
                    set.Add(k + "@" + f[2]);
        }
        return set;
    }

    /// <summary>The name of the first player, if any, who does not have this rule.</summary>
    public static string? FirstMissing(ILobbyRule rule)
    {
        if (!LobbyState.InLobby)
            return null;
        // A member who has advertised nothing counts as missing the rule. The local player is
        // never checked.
        foreach (var m in LobbyState.Members)
            if (!m.IsLocal && !LobbyState.MemberHasKey(m.SteamId, TagOf(rule)))
                return m.Name;
        return null;
    }

    /// <summary>The first rule in use that the given player does not have, if any.</summary>
    public static ILobbyRule? FirstInUseMissing(ulong steamId)
    {
        foreach (var rule in Rules)
            if (rule.InUse && !LobbyState.MemberHasKey(steamId, TagOf(rule)))
                return rule;
        return null;
    }

    /// <summary>
    /// Lines for the lobby screen describing rules that are not everyone's to
    /// agree. Empty once the match has started — it is decided and has to be.
    /// </summary>
    public static IReadOnlyList<string> Warnings()
    {
        var missing = new List<string>();
        if (!LobbyState.InLobby || LobbyState.MatchRunning)
            return missing;

        // A player missing a mod is one line, however many of that mod's
        // rules are set.
        var warned = new HashSet<string>();
        foreach (var rule in Rules)
        {
            // Only rules that affect the simulation and are off their default are warned about.
            if (!rule.AffectsSimulation || !rule.IsNonDefault)
                continue;
            foreach (var m in LobbyState.Members)
                if (!m.IsLocal && !LobbyState.MemberHasKey(m.SteamId, TagOf(rule))
                    && warned.Add(m.SteamId + "|" + rule.Mod.Id))
                {
                    // A tag with this key at any version means they have the mod at another
                    // version. No such tag means they lack it.
                    var theirVersion = LobbyState.MemberVersionOf(m.SteamId, Clean(rule.Key));
                    missing.Add(theirVersion != null
                        ? $"{m.Name} has {rule.Mod.Name} {theirVersion}, the host has {rule.ModVersion}: this rule will be off for everyone in the match."
                        : $"{m.Name} does not have {rule.Mod.Name}, this rule will be off for everyone in the match.");
                }
        }

        // Whose build of each mod everyone runs is checked too: two of one
        // version with different numbers inside is another file out of sync.
        foreach (var m in LobbyMods.Simulation)
            if (!string.IsNullOrEmpty(m.Build) && ModSwitches.IsOn(m.Id))
                foreach (var other in LobbyState.Members)
                    if (!other.IsLocal)
                    {
                        var theirs = LobbyState.MemberBuildOf(other.SteamId, m.Id);
                        // Builds are compared only where the advertised version matches the
                        // cleaned local one and both builds are known.
                        if (theirs != null && theirs.Value.Version == LobbyMods.Clean(m.Version)
                            && !string.IsNullOrEmpty(theirs.Value.Build) && theirs.Value.Build != m.Build)
                            missing.Add($"{other.Name} has a different build of {m.Name} {m.Version}: if the match desyncs, use the same files.");
                    }

        return missing;
    }
}
