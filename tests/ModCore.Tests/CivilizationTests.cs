/*
 * Covers mod civilizations through the game's own code: ids, technology trees, look-alike models,
 * the castle click, texts in the game's language, tree replacement, AI build orders and the
 * game-data-loaded event. Seat builds a host Player, and objects made along the way go into a list
 * that finally destroys. Tests also restore Player.LocalPlayer, remove their civilizations and
 * reset the locale, because the civilization registry, local player and locale are global. Hash
 * and IdFor compute the id a key should get, so a test can predict ids and force two keys to
 * clash.
 */
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using MelsaNex.ModCore;
using Steamworks;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;
using Civs = MelsaNex.ModCore.ModCore.Civilizations;
using Players = MelsaNex.ModCore.ModCore.Players;
using Strategy = DiceKingdoms.Game.Player.AIState.AIStrategy;

namespace ModCore.Tests;

public class CivilizationTests
{
    /// <summary>
    /// Id of the second lobby member in the lobby cases.
    /// </summary>
    private const ulong Other = 76561190000000404;
    /// <summary>
    /// Prefix for keys and object names made by these tests.
    /// </summary>
    private const string K = "CivilizationTests.";
    private static Technologies Game => Resources.FindObjectsOfTypeAll<Technologies>()[0];
    private static SkinRegistry Registry => Resources.FindObjectsOfTypeAll<SkinRegistry>()[0];
    /// <summary>
    /// Mod civilization ids go through the Civilization enum as plain numbers.
    /// </summary>
    private static TechTree TreeOf(int civilization) => Game.TechTree((Civilization)civilization);
    /// <summary>
    /// Text as the game renders it for the current viewer and locale.
    /// </summary>
    private static string Render(string key) => ITextElement.L(key, null).Render;

    // The id a key hashes to (FNV-1a into 5..127); IdFor walks on past ids other keys hold.
    private static int Hash(string key)
    {
        uint h = 2166136261;
        foreach (var ch in key) { h ^= ch; h *= 16777619; }
        return 5 + (int)(h % 123);
    }

    /// <summary>
    /// Walks up from the hash, wrapping from 127 to 5, past any id held by a different key; a key
    /// always keeps its own id.
    /// </summary>
    private static int IdFor(string key)
    {
        int id = Hash(key);
        while (Civs.All.Any(c => c.Id == id && c.Key != key)) id = id == 127 ? 5 : id + 1;
        return id;
    }

    /// <summary>
    /// A host player who has unlocked only Europe, Middle_East and Viking, showing the given
    /// civilization.
    /// </summary>
    private static Player Seat(int civilization, List<GameObject> made)
    {
        made.Add(new GameObject(K + "seat"));
        var seat = made[^1].AddComponent<Player>();
        seat.IsServer = true;
        seat.skinRegistry = Registry;
        seat.Inventory = new PlayerInventory { UnlockedCivilizations = new[] { Civilization.Europe, Civilization.Middle_East, Civilization.Viking } };
        seat.skins.Value = new PlayerSkins((Civilization)civilization, Registry);
        return seat;
    }

    // A mod civilization's id, tree, looks, place in the castle click and in the host's
    // choice; removed, its player is moved back.
    [Fact]
    public void ModCivilizationPlaysInTheGame()
    {
        _ = Host.Plugin;
        var made = new List<GameObject>();
        var removed = new List<ModCivilization>();
        Action<ModCivilization> onRemoved = removed.Add;
        var local = Player.LocalPlayer;
        // A copy of civilization 0's tree; clearing Trade's dependencies makes Trade a root in the
        // copy only.
        var own = Civs.CloneTree(0);
        own.slots.First(s => s.technology == TechnologyName.Trade).dependencies = new TechnologyName[0];
        // Own tree and look-alike 2; alike gives no tree, so it uses look-alike 3's.
        var civ = Civs.Add(K + "own", "Ownland", () => own, 2);
        var alike = Civs.Add(K + "alike", "Alikeland", null, 3);
        try
        {
            Assert.Equal(IdFor(civ.Key), civ.Id);
            Assert.Same(own, TreeOf(civ.Id));
            Assert.Same(TreeOf(3), TreeOf(alike.Id));
            // Searches for a key whose hash equals civ's id, so that key must walk on to another
            // id.
            string clash = Enumerable.Range(0, 10000).Select(i => K + "clash" + i).First(k => Hash(k) == civ.Id);
            var taken = Civs.Add(clash, "Clashland");
            Assert.Equal(IdFor(clash), taken.Id);
            Assert.NotEqual(civ.Id, taken.Id);
            taken.Remove();

            // The seat becomes the local player; the original is put back in finally.
            var seat = Player.LocalPlayer = Seat(0, made);
            seat.IsServer = false;
            // A non-host is refused with a reason.
            Assert.False(Players.TrySetCivilization(Players.Local, civ.Id, out var why));
            Assert.Equal("only the host can change civilizations", why);
            seat.IsServer = true;
            Assert.True(Players.TrySetCivilization(Players.Local, civ.Id, out why), why);

            // The look-alike's models; the true id kept when looked up, cloned or set.
            var skins = seat.Skins;
            // Look-alike 2 supplies the Viking ship model while the skins keep civ's own id.
            Assert.Same(Registry.GetShipVisual(Civilization.Viking), skins.GetShipVisualPrefab());
            Assert.Equal(civ.Id, (int)skins.Clone().civilization);
            skins.Civilization = (Civilization)alike.Id;
            // The archer model comes from Ancient for alike, whose look-alike is 3.
            Assert.Same(Registry.GetUnitVisual(Civilization.Ancient, Unit.Type.Archer), skins.GetUnitVisualPrefab(Unit.Type.Archer));
            Assert.Equal(alike.Id, (int)skins.civilization);

            // The island learns by its own tree, where Trade is a root.
            skins.Civilization = (Civilization)civ.Id;
            // The island's statistics read their tree from the owner's civilization.
            var statistics = new Island { owner = seat }.statistics;
            statistics.technologies = Game;
            Assert.Equal(civ.Id, (int)skins.civilization);
            Assert.Same(own, statistics.TechTree);
            // Trade is learnable at once because it is a root in this tree.
            Assert.True(statistics.IsTechnologyLearnable(Game.Get(TechnologyName.Trade)));

            // The castle click: from the last unlocked built-in through the mod civilizations, then on.
            seat.skins.Value = new PlayerSkins(Civilization.Viking, Registry);
            foreach (var next in Civs.All)
            {
                seat.NextCivilization();
                Assert.Equal(next.Id, (int)seat.Skins.civilization);
            }
            seat.NextCivilization();
            Assert.Equal(Civilization.Europe, seat.Skins.civilization);

            // In the host's lobby the click skips what a member lacks.
            var lobby = SteamHost.CreateLobby();
            try
            {
                // Other joins with no mod data, so the click from Viking skips every mod
                // civilization.
                SteamHost.Join(Other, "Other");
                seat.skins.Value = new PlayerSkins(Civilization.Viking, Registry);
                seat.NextCivilization();
                Assert.Equal(Civilization.Europe, seat.Skins.civilization);
                SteamHost.Leave(Other);
                // The seat returns to civ before civ is removed.
                seat.skins.Value = skins;
                Civs.Removed += onRemoved;
                // Removing civ raises Removed once with it and moves the player back to Europe.
                civ.Remove();
                Assert.Equal(new[] { civ }, removed);
                Assert.Equal(Civilization.Europe, seat.Skins.civilization);
            }
            finally { lobby.Leave(); }
        }
        finally
        {
            Civs.Removed -= onRemoved;
            Player.LocalPlayer = local;
            civ.Remove();
            alike.Remove();
            foreach (var o in made) UnityEngine.Object.DestroyImmediate(o);
        }
    }

    // Names and texts in the game's text and language, for the civilization viewed: the open
    // Rules panel's, else the local player's.
    [Fact]
    public void CivilizationTextsShowInTheGamesText()
    {
        _ = Host.Plugin;
        // Lets one frame pass before texts are read.
        Host.Frames(1);
        var made = new List<GameObject>();
        var local = Player.LocalPlayer;
        var civ = Civs.Add(K + "texts", "Textland", null, 1);
        // The text key for this civilization's name.
        string name = "civilization." + civ.Id + ".name";
        try
        {
            Civs.Rename(civ.Id, "Wordland", new Dictionary<string, string> { ["de"] = "Wortland", ["pt-BR"] = "Terra" });
            Civs.RenameUnit(civ.Id, Unit.Type.Archer, "Bowman");
            Civs.RenameBuilding(civ.Id, "Farm", "Field");
            Player.LocalPlayer = Seat(0, made);
            // The name key renders the new name whichever civilization is viewed.
            Assert.Equal("Wordland", Render(name));
            made.Add(new GameObject(K + "rules"));
            // An active Rules panel with civ's skins makes civ the one viewed, so the archer shows
            // as Bowman.
            made[^1].AddComponent<DiceKingdoms.Meta.Rules>().Skins = new PlayerSkins((Civilization)civ.Id, Registry);
            Assert.Equal("Bowman", Render("unit.Archer.name"));
            // With the panel inactive the local player is viewed; on civilization 0 the farm keeps
            // its game name.
            made[^1].SetActive(false);
            Assert.Equal("Farm", Render("building.Farm.name"));
            Player.LocalPlayer.skins.Value = new PlayerSkins((Civilization)civ.Id, Registry);
            Assert.Equal("Field", Render("building.Farm.name"));

            // fr has no translation and gets the English name; pt falls back to pt-BR, and de-AT
            // to de.
            foreach (var (code, text) in new[] { ("fr", "Wordland"), ("pt", "Terra"), ("de-AT", "Wortland") })
            {
                LocalizationSettings.SelectedLocale = Locale.CreateLocale(code);
                Assert.Equal(text, Render(name));
            }
            // civilization.name in the set is served under this civilization's name key.
            Civs.SetTexts(civ.Id, TextSet.Parse("{ \"civilization.name\": { \"en\": \"Setland\", \"fr\": \"Pays\" }, \"unit.Horseman.name\": \"Rider\" }"));
            Assert.Equal("Setland", Render(name));
            Assert.Equal("Rider", Render("unit.Horseman.name"));
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("fr");
            Assert.Equal("Pays", Render(name));
        }
        finally
        {
            // Puts the locale back to English for later tests.
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
            Player.LocalPlayer = local;
            civ.Remove();
            foreach (var o in made) UnityEngine.Object.DestroyImmediate(o);
        }
    }

    // The replacement is served while its rule is on and everyone has it, kept for a running
    // match; the copy leaves the game's tree as it was.
    [Fact]
    public void ReplacedTreeIsServedWhileItsRuleHolds()
    {
        _ = Host.Plugin;
        // The game's own tree for civilization 2.
        var game = TreeOf(2);
        var replacement = Civs.CloneTree(2);
        replacement.slots[0].dependencies = new[] { TechnologyName.Warfare };
        // The game's slot still has no dependencies, so the copy is separate.
        Assert.Empty(game.slots[0].dependencies);
        // ReplaceTree returns the rule that controls the replacement.
        var rule = Civs.ReplaceTree(2, () => replacement, K + "tree", "Test tree");
        var match = new GameObject(K + "match");
        Steamworks.Data.Lobby? lobby = null;
        try
        {
            Assert.Same(replacement, TreeOf(2));
            Assert.True(rule.TrySet(false));
            Assert.Same(game, TreeOf(2));
            Assert.True(rule.TrySet(true));

            lobby = SteamHost.CreateLobby();
            SteamHost.Join(Other, "Other");
            // Other lacks the mod, so the game's tree is served.
            Assert.Same(game, TreeOf(2));
            // With the same mod list on Other, the replacement is served.
            SteamHost.SetMemberData(Other, "modcore.mods", SteamHost.MemberData(Host.LocalId, "modcore.mods"));
            Assert.Same(replacement, TreeOf(2));
            var state = match.AddComponent<GameState>();
            state.StartGame();
            Assert.Same(replacement, TreeOf(2));
            // A mismatched list during a running match does not switch the tree back.
            SteamHost.SetMemberData(Other, "modcore.mods", "v1");
            Assert.Same(replacement, TreeOf(2));
            state.FullReset();
            // FullReset ends the match, and the mismatch now brings back the game's tree.
            Assert.Same(game, TreeOf(2));
            SteamHost.Leave(Other);
        }
        finally
        {
            lobby?.Leave();
            UnityEngine.Object.DestroyImmediate(match);
            // Clears civilization 2's entry in BuiltInChanges.Trees, then puts the rule back on.
            BuiltInChanges.Trees[2] = null;
            rule.TrySet(true);
        }
    }

    // One merged file - the game's orders, a mod's with technologies arranged after their
    // dependencies and without its bad block, a mod civilization filled from its look-alike - then
    // the AI's own path back.
    [Fact]
    public void AiReadsOneMergedBuildOrderFile()
    {
        _ = Host.Plugin;
        var made = new List<GameObject> { new GameObject(K + "screen"), new GameObject(K + "AI") };
        // A game Interface object is in place next to the AI.
        made[0].AddComponent<DiceKingdoms.Interface.Interface>();
        var ai = made[1].AddComponent<AIPlay>();
        // Kept to check that reading the merged orders leaves the AI's own path as it was.
        string path = ai.customBuildOrdersPath;
        var civ = Civs.Add(K + "ai", "Aimland", null, 3);
        ModCivilization later = null;
        try
        {
            // AddBuildOrders reports 2 even though testpalace is later left out when the orders
            // are read.
            Assert.Equal(2, Civs.AddBuildOrders(1,
                "civilization=1 weight=4 strategy=ECONOMY name=testgrowth [ technologies [ Trade ] buildings [ House Farm ] ]\n" +
                "civilization=1 weight=4 strategy=ECONOMY name=testpalace [ technologies [ ] buildings [ Palace ] ]"));
            ai.InitBuildOrders();
            Assert.Equal(path, ai.customBuildOrdersPath);

            var orders = ai.buildOrders.ToArray();
            // Ten game orders for the built-in civilizations, apart from the mod's own testgrowth.
            Assert.Equal(10, orders.Count(o => (int)o.civilization < 5 && o.name != "testgrowth"));
            Assert.DoesNotContain(orders, o => o.name == "testpalace");
            Assert.True(Host.Logged("build order left out: ModCore.Tests build order 'testpalace': unknown building Palace"));
            var mine = orders.Single(o => o.name == "testgrowth");
            // civilization=1 gives Middle_East.
            Assert.Equal(Civilization.Middle_East, mine.civilization);
            // The technology list is filled out to the full tree, with Trade placed after
            // Agriculture, Warfare and Forestry.
            Assert.Equal(TreeOf(1).slots.Length, mine.technologies.Count);
            Assert.Equal(new[] { TechnologyName.Agriculture, TechnologyName.Warfare, TechnologyName.Forestry, TechnologyName.Trade },
                mine.technologies.Take(4));
            // civ has no orders of its own, so it gets its look-alike 3's, army3 and growth3,
            // under its own id.
            Assert.Equal(new[] { "army3", "growth3" }, orders.Where(o => (int)o.civilization == civ.Id).Select(o => o.name));
            Assert.Equal(civ.Id, (int)ai.SampleBuildOrder((Civilization)civ.Id, Strategy.MILITARY).civilization);

            // Added after the AI read its orders, with none of its own: its look-alike's.
            later = Civs.Add(K + "later", "Laterland", null, 0);
            // Laterland was added after the orders were read, so sampling falls back to its
            // look-alike 0, Europe.
            Assert.Equal(Civilization.Europe, ai.SampleBuildOrder((Civilization)later.Id, Strategy.MILITARY).civilization);
        }
        finally
        {
            // Removes mod 1's orders.
            Civs.RemoveBuildOrders(1);
            later?.Remove();
            civ.Remove();
            foreach (var o in made) UnityEngine.Object.DestroyImmediate(o);
        }
    }

    // Raised when the skin registry woke at boot; now a handler runs at once, and one that
    // throws is logged without stopping the next.
    [Fact]
    public void GameDataHandlersRunOnceItIsLoaded()
    {
        _ = Host.Plugin;
        var lines = BepInEx.Logging.Logger.Lines.ToList();
        Assert.True(Civs.IsGameDataLoaded);
        // ModCore was ready before the game data loaded.
        Assert.True(lines.FindIndex(l => l.Contains("ModCore ready")) < lines.FindIndex(l => l.Contains("game data loaded")));
        var ran = new List<int>();
        // Added after loading, each handler runs at once; the throwing one is logged and the next
        // still runs.
        Civs.WhenGameDataLoaded(() => throw new InvalidOperationException(K + "handler"));
        Civs.WhenGameDataLoaded(() => ran.Add(1));
        Assert.Equal(new[] { 1 }, ran);
        Assert.True(Host.Logged("GameDataLoaded handler failed: System.InvalidOperationException: " + K + "handler"));
    }
}
