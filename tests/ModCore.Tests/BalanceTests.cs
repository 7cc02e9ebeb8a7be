/*
 * Checks that the Balance and Units registries write mod changes into the game's shared building,
 * technology and unit stat objects, and take them back out. Each test registers a mod and reads
 * the game's values first as a baseline. It then applies changes, asserts on the live objects and
 * on the registry's lookups, and clears the mod in finally. Those objects are shared across the
 * whole run, so a change left behind would show up in later tests. Lobby cases use SteamHost and
 * the "modcore.mods" member data to decide whether every member has the mod.
 */
using BepInEx;
using BepInEx.Configuration;
using DiceKingdoms;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using MelsaNex.ModCore;
using Steamworks;
using UnityEngine;
using Xunit;
using static MelsaNex.ModCore.ModCore;
using UnitType = DiceKingdoms.Game.Unit.Type;

namespace ModCore.Tests;

public class BalanceTests
{
    /// <summary>
    /// Id of the second lobby member who joins in the lobby test.
    /// </summary>
    private const ulong Other = 76561190000000077;

    /// <summary>
    /// Finds the loaded BuildingType whose name matches; First throws when none does, so a missing
    /// type fails the test at once.
    /// </summary>
    private static BuildingType Building(BuildingTypeName name) => Resources.FindObjectsOfTypeAll<BuildingType>().First(t => t.name == name);

    /// <summary>
    /// The first loaded UnitStats. The mod writes into this same instance, so reading through it
    /// shows the all-civilization values.
    /// </summary>
    private static UnitStats Stats => Resources.FindObjectsOfTypeAll<UnitStats>()[0];

    /// <summary>
    /// A bare Player whose skins carry only a civilization, which is enough for NewUnit to pick
    /// that civilization's stats.
    /// </summary>
    private static Player Owner(int civilization)
    {
        var player = new GameObject("BalanceTests player").AddComponent<Player>();
        player.skins.Value = new PlayerSkins { civilization = (Civilization)civilization };
        return player;
    }

    // A mod's building change and technology cost reach the game's values while the mod is
    // active; a resource changes by the amount given, health is set; rule or mod off puts them back.
    [Fact]
    public void BalanceModChangesTheGameWhileActive()
    {
        // Touching Host.Plugin makes sure the mod core is loaded before anything is registered;
        // every test here starts this way.
        _ = Host.Plugin;
        var mod = Balance.Register("BalanceTests.job", "Balance job");
        var modSwitch = Mods.Switch(new ConfigFile(Path.Combine(Paths.ConfigPath, "BalanceTests.cfg"), false));
        var farm = Building(BuildingTypeName.Farm);
        var masonry = Resources.FindObjectsOfTypeAll<Technology>().First(t => t.name == TechnologyName.Masonry);
        // Game values read before any change; every later assertion compares against these.
        ResourceSet cost = farm.cost, techCost = masonry.cost;
        int health = farm.health;
        // Reads the live objects on each call, so each assertion sees their state at that moment.
        var values = () => (farm.cost.wood, farm.cost.stone, farm.health, masonry.cost.gold, mod.IsActive);
        try
        {
            // Resource changes are added to the game's amount while Health replaces it. For
            // example, a farm costing 10 wood becomes 13 wood, and its health becomes exactly 50
            // whatever it was.
            mod.Set(BuildingTypeName.Farm, new BuildingChange { Cost = new ResourceChange { Wood = 3 }, Health = 50 })
               .SetCost(TechnologyName.Masonry, new ResourceChange { Gold = -1 });
            Assert.Equal((cost.wood + 3, cost.stone, 50, techCost.gold - 1, true), values());
            // Building reports the value in effect, while DefaultBuilding still gives the game's
            // own cost and health.
            Assert.Equal(cost.wood + 3, Balance.Building(BuildingTypeName.Farm).Cost.Wood);
            var own = Balance.DefaultBuilding(BuildingTypeName.Farm);
            Assert.Equal((cost.wood, health), (own.Cost.Wood, own.Health));
            Assert.Equal(techCost.gold - 1, Balance.TechnologyCost(TechnologyName.Masonry).Gold);
            Assert.Equal(techCost.gold, Balance.DefaultTechnologyCost(TechnologyName.Masonry).Gold);

            // Turning the mod's rule off restores all four values and IsActive reads false.
            Assert.True(mod.Rule.TrySet(false));
            Assert.Equal((cost.wood, cost.stone, health, techCost.gold, false), values());
            // Turning the rule on again writes the changes back, shown here by the health of 50.
            Assert.True(mod.Rule.TrySet(true));
            Assert.Equal(50, farm.health);
            // The config switch is a second, separate way to turn the mod off, and it also
            // restores the game's values.
            modSwitch.Entry.Value = false;
            Assert.Equal((cost.wood, cost.stone, health, techCost.gold, false), values());
        }
        finally
        {
            // Restores the switch and the rule before ClearAll, so the shared config and rule are
            // left on for later tests.
            modSwitch.Entry.Value = true;
            mod.Rule.TrySet(true);
            mod.ClearAll();
        }
    }

    // In a lobby a member without the mod keeps the game's values; with it, the mod's; leaving the
    // lobby leaves the rule alone to decide.
    [Fact]
    public void BalanceInALobbyNeedsEveryoneToHaveTheMod()
    {
        _ = Host.Plugin;
        var mod = Balance.Register("BalanceTests.lobby", "Balance lobby");
        var house = Building(BuildingTypeName.House);
        int health = house.health;
        try
        {
            // Alone and outside a lobby, the change applies as soon as it is set.
            mod.Set(BuildingTypeName.House, new BuildingChange { Health = 77 });
            SteamHost.CreateLobby();
            SteamHost.Join(Other, "Other");
            // One frame passes after the join before the first check.
            Host.Frames(1);
            // Other has no "modcore.mods" data, so the game's health stays in place.
            Assert.Equal(health, house.health);
            // Copying the local member's mod list onto Other makes everyone have the mod, and the
            // change applies without waiting for a frame.
            SteamHost.SetMemberData(Other, "modcore.mods", SteamHost.MemberData(Host.LocalId, "modcore.mods"));
            Assert.Equal(77, house.health);
            // An empty list puts Other back to lacking the mod, so the game's value returns.
            SteamHost.SetMemberData(Other, "modcore.mods", "");
            Assert.Equal(health, house.health);
            // Outside the lobby only the rule decides, and it is on, so the change returns.
            SteamHost.CurrentLobby.Value.Leave();
            Assert.Equal(77, house.health);
        }
        finally
        {
            // Leaves only if still in a lobby, which matters when an assertion failed before the
            // Leave above.
            if (SteamHost.LocalInLobby) SteamHost.CurrentLobby.Value.Leave();
            Host.Frames(1);
            mod.ClearAll();
        }
    }

    // Two mods on one value: the higher priority's change wins, whatever the order they came in,
    // and a resource change is made from the game's amount, not added to the other mod's.
    [Fact]
    public void BalanceHigherPriorityWins()
    {
        _ = Host.Plugin;
        // Priority 5 outranks 0; high is registered and set first, so the result cannot come from
        // set order.
        var high = Balance.Register("BalanceTests.high", "Balance high", 5);
        var low = Balance.Register("BalanceTests.low", "Balance low", 0);
        var mill = Building(BuildingTypeName.Sawmill);
        ResourceSet cost = mill.cost;
        try
        {
            // Expected result: stone is the game's plus 4 from high, not plus 5, because changes
            // are not summed across mods. Gold is plus 2 from low, since high leaves gold alone.
            // Tower range is 9 from high.
            high.Set(BuildingTypeName.Sawmill, new BuildingChange { Cost = new ResourceChange { Stone = 4 }, TowerRange = 9 });
            low.Set(BuildingTypeName.Sawmill, new BuildingChange { Cost = new ResourceChange { Stone = 1, Gold = 2 }, TowerRange = 2 });
            Assert.Equal((cost.stone + 4, cost.gold + 2, 9), (mill.cost.stone, mill.cost.gold, mill.towerRange));
        }
        finally
        {
            high.ClearAll();
            low.ClearAll();
        }
    }

    // Changes made during a match wait for its end (the game's FullReset).
    [Fact]
    public void ChangesDuringAMatchWaitForItsEnd()
    {
        _ = Host.Plugin;
        var balance = Balance.Register("BalanceTests.matchBalance", "Balance match");
        var units = Units.Register("BalanceTests.matchUnits", "Units match");
        var wall = Building(BuildingTypeName.Wall);
        int health = wall.health, period = Stats[UnitType.Horseman].attackPeriod;
        // A bare GameState so the test can start and fully reset a match.
        var game = new GameObject("BalanceTests game").AddComponent<GameState>();
        try
        {
            game.StartGame();
            // Both changes are made while the match runs, so they are held back.
            balance.Set(BuildingTypeName.Wall, new BuildingChange { Health = 99 });
            units.Set(UnitType.Horseman, new UnitStatChange { AttackPeriod = 20 });
            Assert.Equal(health, wall.health);
            Assert.Equal(period, Stats[UnitType.Horseman].attackPeriod);
            // FullReset ends the match, and the held changes then land.
            game.FullReset();
            Assert.Equal(99, wall.health);
            Assert.Equal(20, Stats[UnitType.Horseman].attackPeriod);
        }
        finally
        {
            // Resets only if a failure left the match running, so held changes are not left
            // queued.
            if (game.GameStarted) game.FullReset();
            UnityEngine.Object.DestroyImmediate(game.gameObject);
            balance.ClearAll();
            // Setting null removes the horseman change; the Units mod is cleared per unit rather
            // than with ClearAll.
            units.Set(UnitType.Horseman, null);
        }
    }

    // A mod's change for every civilization and one for a civilization reach the stats the
    // game reads in NewUnit (a player or a deployment) and on the Rules screen, over the
    // civilization's own defaults; Default gives the game's stats, Effective a civilization's.
    [Fact]
    public void UnitStatsReachNewUnitForTheOwnersCivilization()
    {
        _ = Host.Plugin;
        var civ = Civilizations.Add("BalanceTests.civ", "Balance Civ");
        var mod = Units.Register("BalanceTests.units", "Units job");
        var grid = new CombatGrid { unitStats = Stats };
        // The game's own spearman stats, kept to compare after the changes.
        var game = Units.Default(UnitType.Spearman);
        // ours plays the mod civilization and theirs plays civilization 0.
        Player ours = Owner(civ.Id), theirs = Owner(0);
        var rules = new GameObject("BalanceTests rules").AddComponent<Rules>();
        try
        {
            // Civilization defaults: period 9 and delay 2 for the civilization's spearmen, over
            // the game's values.
            Units.SetCivilizationDefaults(civ, UnitType.Spearman, new UnitStatChange { AttackPeriod = 9, AttackDelay = 2 });
            // The all-civilization change sets delay 5 and aggro 6; the change for this
            // civilization only sets aggro 7.
            mod.Set(UnitType.Spearman, new UnitStatChange { AttackDelay = 5, AggroDistance = 6 })
               .Set(civ.Id, UnitType.Spearman, new UnitStatChange { AggroDistance = 7 });

            var unit = grid.NewUnit(UnitType.Spearman, ours, default).stats;
            // Traced: period 9 comes from the civilization default, delay 5 from the mod
            // overriding that default's 2, and aggro 7 from the civilization's own change over the
            // all-civilization 6.
            Assert.Equal((9, 5, 7), (unit.attackPeriod, unit.attackDelay, unit.aggroDistance));
            var other = grid.NewUnit(new Deployment { Owner = theirs, type = UnitType.Spearman }, default).stats;
            // Civilization 0 has no defaults or change of its own: the game's period, then the
            // all-civilization delay 5 and aggro 6.
            Assert.Equal((game.AttackPeriod, 5, 6), (other.attackPeriod, other.attackDelay, other.aggroDistance));
            // The shared UnitStats carries only the all-civilization change.
            Assert.Equal(6, Stats[UnitType.Spearman].aggroDistance);

            Assert.Equal(game, Units.Default(UnitType.Spearman));
            // Effective combines the civilization's defaults with the mod changes, the same values
            // NewUnit gave.
            var effective = Units.Effective(civ.Id, UnitType.Spearman);
            Assert.Equal((9, 7), (effective.AttackPeriod, effective.AggroDistance));

            // The Rules screen follows these skins, so its spearman row shows the civilization's
            // aggro of 7.
            rules.Skins = ours.Skins;
            var row = rules.gameObject.AddComponent<RulesUnit>();
            row.UnitType = UnitType.Spearman;
            Assert.Equal(7, row.Stats.aggroDistance);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(rules.gameObject);
            UnityEngine.Object.DestroyImmediate(ours.gameObject);
            UnityEngine.Object.DestroyImmediate(theirs.gameObject);
            // Removes the mod changes and the civilization defaults before removing the
            // civilization itself.
            mod.Set(UnitType.Spearman, null).Set(civ.Id, UnitType.Spearman, null);
            Units.SetCivilizationDefaults(civ, UnitType.Spearman, null);
            civ.Remove();
        }
    }

    // Clamps: period and range at least 1, delay and aggro at least 0; range and miss chance are
    // written only for ranged units.
    [Fact]
    public void UnitStatsClampAndKeepRangeForRangedUnits()
    {
        _ = Host.Plugin;
        var mod = Units.Register("BalanceTests.clamps", "Units clamps");
        int range = Stats[UnitType.Swordsman].range, miss = Stats[UnitType.Swordsman].missNumerator;
        try
        {
            // Values below the floors: period 0 becomes 1, delay -2 becomes 0, aggro -1 becomes 0,
            // and range 0 becomes 1.
            var silly = new UnitStatChange { AttackPeriod = 0, AttackDelay = -2, AggroDistance = -1, Range = 0, MissChance = new Chance(2, 7) };
            // The same change goes to a melee unit and a ranged unit.
            mod.Set(UnitType.Swordsman, silly).Set(UnitType.Archer, silly);
            var s = Stats[UnitType.Swordsman];
            Assert.Equal((1, 0, 0), (s.attackPeriod, s.attackDelay, s.aggroDistance));
            // The swordsman keeps its range and miss numerator, since those are written only for
            // ranged units.
            Assert.Equal((range, miss), (s.range, s.missNumerator));
            var a = Stats[UnitType.Archer];
            // For the archer, range is raised to 1 and Chance(2, 7) is written as numerator 2 and
            // denominator 7.
            Assert.Equal((1, 2, 7), (a.range, a.missNumerator, a.missDenominator));
        }
        finally
        {
            mod.Set(UnitType.Swordsman, null).Set(UnitType.Archer, null);
        }
    }
}
