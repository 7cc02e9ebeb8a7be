using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using DiceKingdoms.Network;
using MelsaNex.ModCore;
using MLAPI.Serialization;
using UnityEngine;
using Xunit;
using static MelsaNex.ModCore.ModCore;
using static Steamworks.SteamHost;
using Wire = Il2CppSystem.IO.MemoryStream;

namespace ModCore.Tests;

// SteamHost plays the other players: it writes the member data their ModCore publishes
// (modcore.mods/builds/civs, v.<key>) and the host's lobby data, raising Steam's events.
public class LobbyTests : IDisposable
{
    private const ulong Ann = Host.LocalId + 100, Bob = Ann + 1, Cid = Ann + 2, Dan = Ann + 3;
    private readonly List<Action> _undo = new();

    public LobbyTests() => _ = Host.Plugin;

    public void Dispose()
    {
        for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        if (LocalInLobby) CurrentLobby.Value.Leave();
    }

    // A player with the local player's mods publishes what the local ModCore did (changed if asked).
    private static void Mirror(ulong id, Func<string, string> change = null)
    {
        foreach (var key in new[] { "modcore.mods", "modcore.builds", "modcore.civs" })
            SetMemberData(id, key, (change ?? (s => s))(MemberData(Host.LocalId, key)));
    }

    private static string Data(string key) => Lobby.Current.Value.GetData(key);

    // Everything a test makes is undone after it, the match ended first.
    private T Undo<T>(T made, Action undo) { _undo.Add(undo); return made; }
    private T Make<T>() where T : Component { var made = new GameObject("LobbyTests").AddComponent<T>(); return Undo(made, () => UnityEngine.Object.DestroyImmediate(made.gameObject)); }
    private GameState NewGame() { var game = Make<GameState>(); return Undo(game, () => { if (LobbyState.RulesFrozen) game.FullReset(); }); }
    private ModCivilization AddCivilization(string key) { var civ = Civilizations.Add(key, key + "land"); return Undo(civ, civ.Remove); }

    // Another mod: a dynamic assembly "LobbyTests.Mod" calling the public API.
    private static readonly ModuleBuilder ModModule = AssemblyBuilder
        .DefineDynamicAssembly(new AssemblyName("LobbyTests.Mod"), AssemblyBuilderAccess.Run).DefineDynamicModule("LobbyTests.Mod");

    private static object CallAsMod(MethodInfo api, params object[] args)
    {
        var type = ModModule.DefineType("Call" + Guid.NewGuid().ToString("N"), TypeAttributes.Public);
        var il = type.DefineMethod("Run", MethodAttributes.Public | MethodAttributes.Static, typeof(object), new[] { typeof(object[]) }).GetILGenerator();
        foreach (var (p, i) in api.GetParameters().Select((p, i) => (p, i)))
        {
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldc_I4, i); il.Emit(OpCodes.Ldelem_Ref); il.Emit(OpCodes.Unbox_Any, p.ParameterType);
        }
        il.Emit(OpCodes.Call, api); il.Emit(OpCodes.Ret);
        return type.CreateType().GetMethod("Run").Invoke(null, new object[] { args });
    }

    // Members, host and advertised mods follow Steam's events; being kicked clears it all.
    [Fact]
    public void LobbyFollowsSteam()
    {
        int changed = 0;
        Action count = () => changed++;
        Lobby.Changed += count;
        _undo.Add(() => Lobby.Changed -= count);
        OpenLobby(Ann, "Ann");
        Join(Bob, "Bob");
        SetMemberData(Bob, "modcore.mods", "v1;other.mod|Other|2.0|LobbyTests.x");
        Enter();
        Assert.True(Lobby.InLobby && !Lobby.IsHost);
        Assert.Equal(new[] { "Ann", "Bob", "Local" }, Lobby.Members.Select(m => m.Name));
        Assert.True(Lobby.Members[0].IsHost && Lobby.Members[2].IsLocal);
        Assert.True(LobbyState.MemberHasKey(Bob, "LobbyTests.x@2.0"));
        SetMemberData(Bob, "modcore.mods", "v1;other.mod|Other|2.1|LobbyTests.x");
        Assert.True(LobbyState.MemberHasKey(Bob, "LobbyTests.x@2.1"));
        Join(Cid, "Cid");
        Join(Dan, "Dan");
        Assert.Equal(5, Lobby.Members.Count);
        Leave(Bob);
        Disconnect(Cid);
        Ban(Dan, Ann);
        Assert.Equal(new[] { Ann, Host.LocalId }, Lobby.Members.Select(m => m.SteamId));
        SetOwner(Host.LocalId);
        Assert.True(Lobby.IsHost && Lobby.Members[1].IsHost);
        SetOwner(Ann);
        Assert.Equal(8, changed);
        Kick(Host.LocalId, Ann);
        Assert.False(Lobby.InLobby || Lobby.IsHost || LobbyState.MemberHasKey(Bob, "LobbyTests.x@2.1"));
        Assert.Empty(Lobby.Members);
        Assert.Equal(9, changed);
    }

    // A new rule raises Registered once, a group Groups.Changed; the host's TrySet reaches a
    // client's Value; at match start the host publishes its decision and a client takes it over its
    // live value; Number and Choice clamp what they read.
    [Fact]
    public void HostRulesReachClientsAndFreeze()
    {
        var registered = new List<ILobbyRule>();
        int groups = 0;
        Action onGroups = () => groups++;
        Lobby.Rules.Registered += registered.Add;
        Lobby.Groups.Changed += onGroups;
        _undo.Add(() => { Lobby.Rules.Registered -= registered.Add; Lobby.Groups.Changed -= onGroups; });
        var count = Lobby.Rules.Number("LobbyTests.count", "Count", 3, 10, 2, 1);
        var pick = Lobby.Rules.Choice("LobbyTests.pick", "Pick", 0, new[] { "a", "b", "c" });
        Assert.Same(count, Lobby.Rules.Number("LobbyTests.count", "Count", 3, 10, 2, 1));
        Assert.Throws<InvalidOperationException>(() => Lobby.Rules.Toggle("LobbyTests.count", "Count", true));
        Assert.Equal(new ILobbyRule[] { count, pick }, registered);
        var group = Lobby.Groups.Get("LobbyTests.group", "Group");
        pick.InGroup(group).InGroup(Lobby.Groups.Get("LobbyTests.group", "Other"));
        Assert.Equal((2, pick), (groups, group.Rules.Single()));
        var seen = new List<int>();
        count.Changed += seen.Add;
        _undo.Add(() => count.Changed -= seen.Add);
        var game = NewGame();
        CreateLobby();
        Join(Ann, "Ann");
        Mirror(Ann);
        Assert.True(count.TrySet(7));
        string wire = Data("modcore.rule.LobbyTests.count");
        game.StartGame();
        Assert.True(Lobby.Rules.Fixed);
        Assert.False(count.TrySet(8));
        string decision = Data("modcore.decision");
        game.FullReset();
        Assert.Equal("", Data("modcore.decision"));
        CurrentLobby.Value.Leave();
        Assert.Equal(3, count.Value);

        OpenLobby(Ann, "Ann");
        SetData("modcore.rule.LobbyTests.count", wire);
        Enter();
        Assert.Equal(7, count.Value);
        Assert.False(count.TrySet(5));
        SetData("modcore.rule.LobbyTests.count", "15");
        SetData("modcore.rule.LobbyTests.pick", "7");
        Assert.Equal((10, 2), (count.Value, pick.Value));
        SetData("modcore.decision", decision);
        game.StartGame();
        Assert.Equal(7, count.Value);
        game.FullReset();
        Assert.Equal(new[] { 7, 3, 7, 10, 7, 10 }, seen);
    }

    // A non-default rule that a member lacks or has at another version is warned about and
    // falls back to its default for the match; another build of the same version is warned about.
    [Fact]
    public void RuleSomeoneLacksFallsBackToDefault()
    {
        var rule = Lobby.Rules.Toggle("LobbyTests.lacked", "Lacked", false);
        var game = NewGame();
        CreateLobby();
        foreach (var (id, name) in new[] { (Ann, "Ann"), (Bob, "Bob"), (Cid, "Cid") })
            Join(id, name);
        string version = "|" + rule.ModVersion + "|";
        Mirror(Bob, s => s.Replace(version, "|9.9|"));
        Mirror(Cid, s => s.StartsWith("b1") ? s.Replace(version, version + "0ther") : s);
        Assert.True(rule.TrySet(true));
        string n = rule.ModName, warnings = string.Join("\n", Lobby.Compatibility.Warnings);
        Assert.Contains($"Ann does not have {n}, this rule will be off for everyone in the match.\nBob has {n} 9.9, the host has "
            + $"{rule.ModVersion}: this rule will be off for everyone in the match.", warnings);
        Assert.Contains($"Cid has a different build of {n} {rule.ModVersion}: if the match desyncs, use the same files.", warnings);
        game.StartGame();
        Assert.False(rule.Value);
        Assert.True(Host.Logged("lobby rule 'LobbyTests.lacked' is off for this match: Ann does not have"));
        Assert.Empty(Lobby.Compatibility.Warnings);
        game.FullReset();
        Assert.True(rule.Value);
    }

    // A value one player sets is read by the others, with Changed.
    [Fact]
    public void PlayerValuesTravel()
    {
        var changed = new List<ulong>();
        Lobby.PlayerValues.Changed += changed.Add;
        _undo.Add(() => Lobby.PlayerValues.Changed -= changed.Add);
        OpenLobby(Ann, "Ann");
        Enter();
        Assert.True(Lobby.PlayerValues.Set("LobbyTests.colour", "red"));
        Assert.Equal("red", MemberData(Host.LocalId, "v.LobbyTests.colour"));
        SetMemberData(Ann, "v.LobbyTests.colour", "blue");
        Assert.Equal("blue", Lobby.PlayerValues.Get(Ann, "LobbyTests.colour"));
        Assert.Contains(Ann, changed);
        CurrentLobby.Value.Leave();
        Assert.Null(Lobby.PlayerValues.Get(Ann, "LobbyTests.colour"));
    }

    // The host publishes key -> number; a client writes the host's number for its own id and
    // reads it back as that id (both serializer paths); an unknown number reads as Europe.
    [Fact]
    public void CivilizationNumbersOnTheWire()
    {
        var civ = AddCivilization("LobbyTests.civ");
        var serializer = Make<PlayerSkinsSerialization>();
        CreateLobby();
        Assert.Contains("LobbyTests.civ=" + civ.Id + ";", Data("modcore.civtable"));
        CurrentLobby.Value.Leave();

        int number = civ.Id == 100 ? 101 : 100;
        OpenLobby(Ann, "Ann");
        SetData("modcore.civtable", "v1LobbyTests.civ=" + number + ";");
        Enter();
        Assert.Equal(number, Civilizations.ToLobbyNumber(civ.Id));
        var skins = new PlayerSkins((Civilization)civ.Id, null);
        var wire = new Wire();
        serializer._OnEnable_b__5_0(wire, skins);
        serializer.WritePlayerSkins(new BitWriter(wire), skins);
        Assert.Equal((Civilization)civ.Id, skins.civilization);
        wire.Position = 0;
        Assert.Equal(number, wire.ReadByte());
        wire.Position = 0;
        Assert.Equal((Civilization)civ.Id, serializer._OnEnable_b__5_1(wire).civilization);
        Assert.Equal((Civilization)civ.Id, serializer.ReadPlayerSkins(new BitReader(wire)).civilization);
        Assert.Equal(Civilization.Europe, serializer._OnEnable_b__5_1(new Wire(new[] { (byte)(number + 1) })).civilization);
        Assert.True(Host.Logged($"civilization number {number + 1} from the network is not a civilization this computer has"));
    }

    // In a running match the host zeroes a joining client who lacks a rule in use or a
    // civilization in play, and logs why; a client with everything is let in.
    [Fact]
    public void MatchGuardRefusesWhatAClientLacks()
    {
        var rule = Lobby.Rules.Toggle("LobbyTests.guarded", "Guarded", false);
        var game = NewGame();
        CreateLobby();
        Join(Ann, "Ann");
        Mirror(Ann);
        Assert.True(rule.TrySet(true));
        game.StartGame();
        Join(Bob, "Bob");
        Assert.False(game._StartNetworking_b__69_5(null, Bob));
        Assert.True(game._StartNetworking_b__69_5(null, Ann));
        Assert.True(Host.Logged($"Bob cannot join this match: it uses 'Guarded' from {rule.ModName}"));
        game.FullReset();
        Assert.True(rule.TrySet(false));

        var civ = AddCivilization("LobbyTests.guardciv");
        Mirror(Ann);
        Mirror(Bob, s => s.StartsWith("v3") ? "v3" : s);
        Make<Player>().skins.Value = new PlayerSkins((Civilization)civ.Id, null);
        game.StartGame();
        Assert.False(game._StartNetworking_b__69_5(null, Bob));
        Assert.True(game._StartNetworking_b__69_5(null, Ann));
        Assert.Equal(new[] { Ann, Ann }, game.approvedClients);
        Assert.True(Host.Logged("Bob cannot join this match: it uses the civilization 'LobbyTests.guardcivland'"));
    }

    // A gameplay switch read from the mod's config; WhenOn runs now and on change; while off
    // the mod's rules are not advertised; flipped during a match, it waits for the match's end. A
    // switch that needs a restart keeps its value through the match's end too.
    [Fact]
    public void ModSwitchWaitsForTheMatch()
    {
        var path = Path.Combine(BepInEx.Paths.ConfigPath, "LobbyTests.Mod.cfg");
        File.WriteAllText(path, "[General]\nEnabled = false\n");
        var rule = (LobbyRule<bool>)CallAsMod(typeof(Lobby.Rules).GetMethod("Toggle"), "LobbyTests.modrule", "Mod rule", false, null, null, true);
        var sw = (ModSwitch)CallAsMod(typeof(Mods).GetMethod("Switch"), new ConfigFile(path, false), true, false, null);
        var restart = new ModSwitch("LobbyTests.Restart", new ConfigFile(path + ".restart", false).Bind("General", "Enabled", true), false, true);
        ModSwitches.ById[restart.ModId] = restart;
        _undo.Add(() => ModSwitches.ById.Remove(restart.ModId));
        var game = NewGame();
        _undo.Add(() => sw.Entry.Value = true);
        var states = new List<bool>();
        Assert.Equal("LobbyTests.Mod", rule.ModId);
        Assert.False(Mods.IsOn("LobbyTests.Mod"));
        sw.WhenOn(() => states.Add(true), () => states.Add(false));
        CreateLobby();
        Assert.DoesNotContain("LobbyTests.modrule", MemberData(Host.LocalId, "modcore.mods"));
        game.StartGame();
        sw.Entry.Value = true;
        restart.Entry.Value = false;
        Assert.False(sw.IsOn);
        game.FullReset();
        Assert.True(sw.IsOn && restart.IsOn);
        Assert.Contains("LobbyTests.modrule", MemberData(Host.LocalId, "modcore.mods"));
        sw.Entry.Value = false;
        Assert.Equal(new[] { false, true, false }, states);
    }
}
