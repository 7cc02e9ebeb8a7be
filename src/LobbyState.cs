/*
 * Tracks the Steam lobby the game is in, using only the game's own lobby and member data. Once
 * TrySubscribe has hooked the Steamworks matchmaking events (started from SteamReady), the
 * handlers keep the current lobby, its owner, the member list and each member's advertised rule
 * tags, civilizations and builds up to date, and they ignore events for any lobby other than the
 * current one. PublishMods advertises the local player's mods as member data, and the host also
 * writes the civilization table and, at match start, the rule decision as lobby data. MatchStarted
 * or IslandsSpawning freezes the rules once, and MatchEnded unfreezes them.
 */
namespace MelsaNex.ModCore;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Steamworks;
using Steamworks.Data;

/// <summary>
/// The Steam lobby the game joins to play online: who is in it, who hosts it,
/// and what each player advertises about their mods.
///
/// Everything here comes from the game's own lobby: this mod has no channel
/// of its own.
/// </summary>
internal static class LobbyState
{
    // Member data keys the core writes: each player's rules, civilizations
    // and mod builds.
    private const string ModsKey = "modcore.mods";
    private const string CivsKey = "modcore.civs";
    private const string BuildsKey = "modcore.builds";

    // Prefix of the member data keys that hold a mod's own player values.
    private const string ValuePrefix = "v.";

    /// <summary>
    /// Null means not in a lobby; InLobby, IsHost and most methods below test this before touching
    /// Steam.
    /// </summary>
    private static Lobby? _lobby;
    /// <summary>
    /// Owner's Steam id as of the last Reload; CheckOwner compares the live owner against it to
    /// detect a host change.
    /// </summary>
    private static ulong _owner;
    private static bool _subscribed;
    /// <summary>
    /// Index of the next subscription step. It survives between TrySubscribe calls, so handlers
    /// that were already added are never added twice.
    /// </summary>
    private static int _nextStep;
    /// <summary>
    /// Counts lobby and member data events since the last TraceDataEvents, which logs the count and
    /// resets it.
    /// </summary>
    private static int _dataEvents;

    // What is known about each player in the lobby: their rule tags,
    // civilizations and builds, read from their member data.
    private static LobbyMember[] _members = Array.Empty<LobbyMember>();
    /// <summary>
    /// Rule tags of the form key@version, as ParseKeys produces them. Other members' tags are
    /// filled by ReadMemberMods and the local player's by PublishMods.
    /// </summary>
    private static readonly Dictionary<ulong, HashSet<string>> MemberKeys = new();
    /// <summary>
    /// Holds only non-empty sets: a member who advertises no civilizations has no entry at all.
    /// </summary>
    private static readonly Dictionary<ulong, HashSet<string>> MemberCivs = new();
    private static readonly Dictionary<ulong, Dictionary<string, (string Version, string Build)>> MemberBuilds = new();

    /// <summary>Another player's build of a file, if they have advertised one.</summary>
    public static (string Version, string Build)? MemberBuildOf(ulong steamId, string modId) =>
        MemberBuilds.TryGetValue(steamId, out var d)
        && d.TryGetValue(LobbyMods.Clean(modId), out var b) ? b : null;
    /// <summary>
    /// Friend objects by Steam id. GetMemberValue needs one to read a member's data, so a member
    /// missing here reads as null.
    /// </summary>
    private static readonly Dictionary<ulong, Friend> Friends = new();
    /// <summary>
    /// The local player's own values, which are also stored while outside a lobby so they can still
    /// be read back for self; Leave clears them.
    /// </summary>
    private static readonly Dictionary<string, string> OwnValues = new();
    /// <summary>
    /// Holds every managed handler and its converted delegate for the life of the process, so that
    /// all of them stay referenced while Steam holds them.
    /// </summary>
    private static readonly List<object> Keep = new();

    // Set for the match's sake, not the lobby's.
    public static bool MatchRunning { get; private set; }
    public static bool RulesFrozen { get; private set; }

    public static bool InLobby => _lobby != null;
    public static Lobby? Current => _lobby;
    public static IReadOnlyList<LobbyMember> Members => _members;
    /// <summary>
    /// False whenever the Steam client is not valid, because LocalSteamId is then 0.
    /// </summary>
    public static bool IsHost => _lobby != null && LocalSteamId != 0 && _owner == LocalSteamId;
    public static ulong LocalSteamId
    {
        // Returns 0 if the client is invalid or if asking it throws.
        get { try { return SteamClient.IsValid ? SteamClient.SteamId.Value : 0UL; } catch { return 0UL; } }
    }

    // ----- What a player says, where the game is not asked about it -----

    public static bool SetOwnValue(string key, string? value)
    {
        if (string.IsNullOrEmpty(key))
            return false;
        // Outside a lobby the value is only cached, and the call returns false because nothing was
        // published.
        if (_lobby == null)
        {
            OwnValues[key] = value ?? "";
            return false;
        }
        try
        {
            // The "v." prefix keeps mod values apart from the core's own member keys such as
            // modcore.mods. The cache is updated only after the write did not throw.
            _lobby.Value.SetMemberData(ValuePrefix + key, value ?? "");
            OwnValues[key] = value ?? "";
            return true;
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:value:set", "lobby: could not publish a player value: " + ex.Message);
            return false;
        }
    }

    public static string? GetMemberValue(ulong steamId, string key)
    {
        if (string.IsNullOrEmpty(key))
            return null;
        if (_lobby == null)
        {
            // Outside a lobby only the local player can be answered, matched either by Steam id or
            // by the Players.Local id; an id of 0 never matches.
            bool isSelf = steamId != 0
                && (steamId == LocalSteamId || steamId == (ModCore.Players.Local?.Id ?? 0UL));
            return isSelf && OwnValues.TryGetValue(key, out var offline) ? offline : null;
        }
        // The local player's value comes from the cache, not from Steam, so a value set to null
        // reads back as "" for self.
        if (steamId == LocalSteamId)
            return OwnValues.TryGetValue(key, out var own) ? own : null;
        if (!Friends.TryGetValue(steamId, out var friend))
            return null;
        try
        {
            var value = _lobby.Value.GetMemberData(friend, ValuePrefix + key);
            // For other members an empty value reads as unset, so a value published as "" returns
            // null.
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:value:get", "lobby: could not read a player value: " + ex.Message);
            return null;
        }
    }

    public static string? GetLobbyData(string key)
    {
        try
        {
            // Returns null outside a lobby.
            return _lobby == null ? null : _lobby.Value.GetData(key);
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:getdata", "lobby: reading lobby data failed: " + ex.Message);
            return null;
        }
    }

    public static bool SetLobbyData(string key, string value)
    {
        try
        {
            // Returns false outside a lobby.
            return _lobby != null && _lobby.Value.SetData(key, value);
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:setdata", "lobby: writing lobby data failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The tag must be the full key@version made by TagOf, so having the same key at another
    /// version does not count.
    /// </summary>
    public static bool MemberHasKey(ulong steamId, string tag) =>
        MemberKeys.TryGetValue(steamId, out var keys) && keys.Contains(tag);

    public static string? MemberVersionOf(ulong steamId, string key)
    {
        if (!MemberKeys.TryGetValue(steamId, out var keys))
            return null;
        foreach (var tag in keys)
            if (tag.StartsWith(key + "@", StringComparison.Ordinal))
                return tag.Substring(key.Length + 1);
        return null;
    }

    public static bool EveryoneHasCivilization(ModCivilization civ)
    {
        // Outside a lobby there is nobody to disagree, so this is true.
        if (_lobby == null)
            return true;
        // A civilization without a number in the table fails even when every member has it.
        if (CivilizationTable.NumberOf(civ) < 0)
            return false;
        var tag = CivTag(civ);
        var local = LocalSteamId;
        // Every non-local member must advertise the tag, and a member with no civilization entry
        // counts as missing it.
        foreach (var m in _members)
            if (m.SteamId != local
                && (!MemberCivs.TryGetValue(m.SteamId, out var civs) || !civs.Contains(tag)))
                return false;
        return true;
    }

    public static bool MemberHasCivilization(ulong steamId, ModCivilization civ) =>
        MemberCivs.TryGetValue(steamId, out var civs) && civs.Contains(CivTag(civ));

    /// <summary>
    /// Replaces the separators of the civilization data: ',' between tags, '@' between key and
    /// version, and ';'.
    /// </summary>
    private static string CleanCivKey(string key) => (key ?? "").Replace(',', '_').Replace(';', '_').Replace('@', '_');

    private static string CivTag(ModCivilization c) => CleanCivKey(c.Key) + "@" + CleanCivKey(c.ModVersion);

    public static void SteamReady()
    {
        // Safe to call repeatedly, since it does nothing once every step has succeeded. Reading
        // IsValid can itself throw, which counts as not ready.
        if (_subscribed)
            return;
        bool valid;
        try { valid = SteamClient.IsValid; }
        catch { valid = false; }
        if (valid)
            TrySubscribe();
    }

    public static void LeftByGame(ulong lobbyId)
    {
        if (_lobby == null)
            return;
        // A lobby id of 0 leaves whatever lobby is current.
        if (lobbyId == 0 || _lobby.Value.Id.Value == lobbyId)
            Leave();
    }

    private static void CheckOwner(Lobby lobby)
    {
        // On a new owner, Reload refreshes _owner and the members, and PublishCivilizationTable
        // then acts only if the local player is now the host.
        if (lobby.Owner.Id.Value == _owner)
            return;
        CoreLog.Trace("lobby owner changed");
        Reload();
        PublishCivilizationTable();
        LobbyRuleRegistry.ReevaluateAll();
        ModCore.Lobby.RaiseChanged();
    }

    private static void TrySubscribe()
    {
        // Subscribed one at a time; a failed step is retried from where it
        // stopped the next time Steam reports ready.
        var steps = new Action[]
        {
            () => { SteamMatchmaking.OnLobbyEntered += Wrap<Il2CppSystem.Action<Lobby>>(new Action<Lobby>(OnEntered)); },
            () => { SteamMatchmaking.OnLobbyDataChanged += Wrap<Il2CppSystem.Action<Lobby>>(new Action<Lobby>(OnDataChanged)); },
            () => { SteamMatchmaking.OnLobbyMemberDataChanged += Wrap<Il2CppSystem.Action<Lobby, Friend>>(new Action<Lobby, Friend>(OnMemberDataChanged)); },
            () => { SteamMatchmaking.OnLobbyMemberJoined += Wrap<Il2CppSystem.Action<Lobby, Friend>>(new Action<Lobby, Friend>((l, f) => OnMemberChange(l, f, false))); },
            () => { SteamMatchmaking.OnLobbyMemberLeave += Wrap<Il2CppSystem.Action<Lobby, Friend>>(new Action<Lobby, Friend>((l, f) => OnMemberChange(l, f, true))); },
            () => { SteamMatchmaking.OnLobbyMemberDisconnected += Wrap<Il2CppSystem.Action<Lobby, Friend>>(new Action<Lobby, Friend>((l, f) => OnMemberChange(l, f, true))); },
            () => { SteamMatchmaking.OnLobbyMemberKicked += Wrap<Il2CppSystem.Action<Lobby, Friend, Friend>>(new Action<Lobby, Friend, Friend>((l, f, admin) => OnMemberChange(l, f, true))); },
            () => { SteamMatchmaking.OnLobbyMemberBanned += Wrap<Il2CppSystem.Action<Lobby, Friend, Friend>>(new Action<Lobby, Friend, Friend>((l, f, admin) => OnMemberChange(l, f, true))); },
        };

        try
        {
            // _nextStep advances only after a step returns, so a step that throws is the one
            // retried on the next call.
            while (_nextStep < steps.Length)
            {
                steps[_nextStep]();
                _nextStep++;
            }
            _subscribed = true;
            CoreLog.Info("lobby: listening to the game's Steam lobby events");
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:subscribe", $"lobby: could not subscribe to Steam lobby event {_nextStep + 1}/{steps.Length}: {ex}");
        }
    }

    // A handler is obtained once, and handed to the game forever, thrown or not.
    private static T Wrap<T>(Delegate handler) where T : Il2CppSystem.Delegate
    {
        // Converts the managed delegate into the IL2CPP delegate type that the Steamworks events
        // expect.
        var converted = DelegateSupport.ConvertDelegate<T>(handler);
        Keep.Add(handler);
        Keep.Add(converted);
        return converted;
    }

    private static bool IsCurrent(Lobby lobby) =>
        _lobby != null && _lobby.Value.Id.Value == lobby.Id.Value;

    private static void TraceDataEvents(string moment)
    {
        if (_dataEvents > 0)
            CoreLog.Trace($"{_dataEvents} lobby/member data event(s) until {moment}");
        _dataEvents = 0;
    }

    private static void OnEntered(Lobby lobby)
    {
        // Does not check IsCurrent: whichever lobby is entered becomes the current one.
        try
        {
            _lobby = lobby;
            // The member maps are cleared before Reload refills them, so nothing from a previous
            // lobby remains.
            MemberKeys.Clear();
            MemberCivs.Clear();
            MemberBuilds.Clear();
            Reload();
            CoreLog.Trace($"lobby entered: id={lobby.Id.Value} members={_members.Length} host={(IsHost ? "me" : _owner.ToString())}");
            // The table is cleared and then read from this lobby's data before PublishMods, which
            // on the host may rebuild it from what was read.
            CivilizationTable.Clear();
            ReadCivilizationTable(lobby);
            PublishMods();
            LobbyRuleRegistry.ReevaluateAll();
            ModCore.Lobby.RaiseChanged();
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:entered", "lobby: entered handler: " + ex);
        }
    }

    private static void OnDataChanged(Lobby lobby)
    {
        using (CoreLog.Slow("lobby data event"))
        {
            try
            {
                // Events for any other lobby are ignored.
                if (!IsCurrent(lobby))
                    return;
                _dataEvents++;
                // The owner is checked on every data event, so a host change found here reloads
                // the members first.
                CheckOwner(lobby);
                ReadCivilizationTable(lobby);
                LobbyRuleRegistry.ReevaluateAll();
            }
            catch (Exception ex)
            {
                CoreLog.Once("lobby:data", "lobby: data handler: " + ex);
            }
        }
    }

    private static void OnMemberDataChanged(Lobby lobby, Friend member)
    {
        try
        {
            if (!IsCurrent(lobby))
                return;
            _dataEvents++;
            // CivilizationGuard runs only when this member's set of civilizations actually
            // changed.
            if (ReadMemberMods(lobby, member))
                CivilizationGuard.Run();
            GameBalance.Recompute("member mods");
            // Stored so that GetMemberValue can read this member's values before the listeners are
            // told.
            Friends[member.Id.Value] = member;
            ModCore.Lobby.PlayerValues.RaiseChanged(member.Id.Value);
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:memberdata", "lobby: member data handler: " + ex);
        }
    }

    private static void OnMemberChange(Lobby lobby, Friend member, bool gone)
    {
        try
        {
            if (!IsCurrent(lobby))
                return;
            CoreLog.Trace($"member {(gone ? "left" : "joined")}: {member.Id.Value}");
            // If the local player is the one who left, the whole lobby state is dropped and
            // nothing is reloaded.
            if (gone && member.Id.Value == LocalSteamId)
            {
                Leave();
                return;
            }
            Reload();
            CivilizationGuard.Run();
            LobbyRuleRegistry.ReevaluateAll();
            GameBalance.Recompute("members");
            ModCore.Lobby.RaiseChanged();
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:member", "lobby: member handler: " + ex);
        }
    }

    private static void Leave()
    {
        // Clears all state before ReevaluateAll and RaiseChanged, so rules and listeners see an
        // empty lobby.
        OwnValues.Clear();
        Friends.Clear();
        TraceDataEvents("leaving");
        CoreLog.Trace("lobby left");
        _lobby = null;
        _owner = 0;
        _members = Array.Empty<LobbyMember>();
        MemberKeys.Clear();
        MemberCivs.Clear();
        MemberBuilds.Clear();
        CivilizationTable.Clear();
        LobbyRuleRegistry.ReevaluateAll();
        GameBalance.Recompute("lobby left");
        ModCore.Lobby.RaiseChanged();
    }

    public static void MatchStarted()
    {
        // Runs once per match; rules may already have been frozen at IslandsSpawning, which
        // FreezeRules itself guards against.
        if (MatchRunning)
            return;
        TraceDataEvents("match start");
        CoreLog.Info($"match started (inLobby={InLobby}, host={IsHost}, rules={LobbyRuleRegistry.All.Count})");
        MatchRunning = true;
        FreezeRules("match start");
        GameBalance.Recompute("match started");
        BuildOrders.ResetLoaded();
        ModCore.Match.RaiseStarted();
    }

    public static void IslandsSpawning() => FreezeRules("islands spawning");

    private static void FreezeRules(string why)
    {
        if (RulesFrozen)
            return;
        // Set first, so any further freeze request is a no-op until UnfreezeRules runs.
        RulesFrozen = true;
        CoreLog.Info("lobby rules fixed for the match (" + why + ")");
        CivilizationTable.Freeze();
        // FreezeAll runs before the host's DescribeDecision so the decision carries the values
        // that were just frozen, while non-hosts read the host's published decision inside
        // FreezeAll.
        LobbyRuleRegistry.FreezeAll();
        if (IsHost && !SetLobbyData(LobbyRuleRegistry.DecisionKey, LobbyRuleRegistry.DescribeDecision()))
            CoreLog.Warn("lobby rules: could not publish the host's decision");
    }

    private static void UnfreezeRules()
    {
        if (!RulesFrozen)
            return;
        RulesFrozen = false;
        CivilizationTable.Unfreeze();
        LobbyRuleRegistry.UnfreezeAll();
        if (IsHost)
            SetLobbyData(LobbyRuleRegistry.DecisionKey, "");
    }

    public static void MatchEnded()
    {
        MatchState.Clear();
        // Without a running match, the rules, which IslandsSpawning may have frozen, are still
        // unfrozen and the switches told; the other end-of-match steps are skipped.
        if (!MatchRunning)
        {
            UnfreezeRules();
            ModSwitches.MatchEnded();
            return;
        }
        TraceDataEvents("match end");
        CoreLog.Info("match ended");
        MatchRunning = false;
        UnfreezeRules();
        ModSwitches.MatchEnded();
        UnitStatsRegistry.MatchEnded();
        GameBalance.MatchEnded();
        ModCore.Match.RaiseEnded();
    }

    private static void Reload()
    {
        if (_lobby == null)
            return;
        var lobby = _lobby.Value;
        _owner = lobby.Owner.Id.Value;
        var local = LocalSteamId;
        var members = new List<LobbyMember>();
        // Friends is rebuilt from scratch. If enumeration throws, the members read so far are
        // kept.
        Friends.Clear();
        try
        {
            var enumerator = lobby.Members.GetEnumerator();
            // The IL2CPP enumerator is cast so that MoveNext can be called on it.
            var cursor = enumerator.Cast<Il2CppSystem.Collections.IEnumerator>();
            while (cursor.MoveNext())
            {
                var friend = enumerator.Current;
                ulong id = friend.Id.Value;
                Friends[id] = friend;
                string? name = null;
                try { name = friend.Name; }
                catch { }
                // A missing or empty name becomes "Player". The host and local flags come from the
                // owner and local ids read just above.
                members.Add(new LobbyMember(id, string.IsNullOrEmpty(name) ? "Player" : name, id == _owner, id == local, true));
                ReadMemberMods(lobby, friend);
            }
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:members", "lobby: could not list the members: " + ex.Message);
        }
        _members = members.ToArray();
    }

    /// <summary>Reads a player's advertised mods; true if their civilizations changed.</summary>
    private static bool ReadMemberMods(Lobby lobby, Friend member)
    {
        ulong id = member.Id.Value;
        // The local player's tags come from PublishMods, not from reading its own member data.
        if (id == LocalSteamId)
            return false;

        var keys = LobbyRuleRegistry.ParseKeys(lobby.GetMemberData(member, ModsKey));
        // Absent or unintelligible data removes the entry, so the member is treated as having no
        // rules.
        if (keys != null)
            MemberKeys[id] = keys;
        else
            MemberKeys.Remove(id);

        var builds = LobbyMods.ParseBuilds(lobby.GetMemberData(member, BuildsKey));
        if (builds != null)
            MemberBuilds[id] = builds;
        else
            MemberBuilds.Remove(id);

        var civs = new HashSet<string>();
        var raw = lobby.GetMemberData(member, CivsKey);
        // Expects "v3" followed by comma-separated tags, skipping empty ones: "v3a@1,,b@2" gives
        // {a@1, b@2}.
        if (!string.IsNullOrEmpty(raw) && raw.StartsWith("v3"))
            foreach (var tag in raw.Substring(2).Split(','))
                if (tag.Length > 0)
                    civs.Add(tag);

        MemberCivs.TryGetValue(id, out var before);
        // With no earlier entry, only a non-empty set counts as a change, so an empty set followed
        // by an empty set returns false.
        bool changed = before == null ? civs.Count > 0 : !before.SetEquals(civs);
        if (civs.Count > 0)
            MemberCivs[id] = civs;
        else
            MemberCivs.Remove(id);
        return changed;
    }

    public static void PublishMods()
    {
        if (_lobby == null)
            return;
        try
        {
            _lobby.Value.SetMemberData(ModsKey, LobbyRuleRegistry.DescribeMods());
            _lobby.Value.SetMemberData(BuildsKey, LobbyMods.DescribeBuilds());
            // The local entry is parsed from the same DescribeMods text that others receive, so
            // checks against the local player match what others see.
            MemberKeys[LocalSteamId] = LobbyRuleRegistry.ParseKeys(LobbyRuleRegistry.DescribeMods()) ?? new HashSet<string>();
            var civs = new List<string>();
            foreach (var civ in CivilizationRegistry.All)
                civs.Add(CivTag(civ));
            // Written in the same "v3" format that ReadMemberMods parses.
            _lobby.Value.SetMemberData(CivsKey, "v3" + string.Join(",", civs));
            PublishCivilizationTable();
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:publish", "lobby: could not publish the rule keys: " + ex.Message);
        }
    }

    private static void PublishCivilizationTable()
    {
        // Only the host writes the table, only before the rules freeze, and only when there are
        // civilizations to number.
        if (_lobby == null || !IsHost || RulesFrozen || CivilizationRegistry.All.Count == 0)
            return;
        try
        {
            var current = _lobby.Value.GetData(CivilizationTable.Key);
            var table = CivilizationTable.Build(current);
            // The lobby data is written only when the built table differs from the current one.
            if (table != current)
                _lobby.Value.SetData(CivilizationTable.Key, table);
            // The host reads its own table too, so its local numbering matches what it published.
            CivilizationTable.Read(table);
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:civtable", "lobby: could not publish the civilization table: " + ex.Message);
        }
    }

    private static void ReadCivilizationTable(Lobby lobby)
    {
        try
        {
            CivilizationTable.Read(lobby.GetData(CivilizationTable.Key));
        }
        catch (Exception ex)
        {
            CoreLog.Once("lobby:civtable:read", "lobby: could not read the civilization table: " + ex.Message);
        }
    }
}
