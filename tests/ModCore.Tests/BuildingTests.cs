/*
 * Exercises the mod core's BuildActions and building limits through the game's own island, build
 * data and build bar code. NewIsland builds the island by hand with resources too large to run
 * short, so only a limit can refuse a building. Tests then call BuildData, BuildInterface and the
 * Api calls and compare results. No test unregisters an action code, so each test uses its own
 * codes. Limits are reset to 0 in finally; 0 is also what LimitOf reports when no suggestion
 * holds.
 */
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelsaNex.ModCore;
using Steamworks;
using UnityEngine;
using Xunit;
using Api = MelsaNex.ModCore.ModCore;

namespace ModCore.Tests;

public class BuildingTests
{
    // An island with plenty to pay with and the given buildings on it, as the game spawns one.
    private static Island NewIsland(params BuildingTypeName[] built)
    {
        // Loads the mod core before the island's components are created.
        _ = Host.Plugin;
        var host = new GameObject("BuildingTests island");
        var island = host.AddComponent<Island>();
        // 999 of each resource, so cost never blocks and only a limit can refuse.
        island.statistics.resources = new ResourceSet(999, 999, 999, 999);
        island.grid = host.AddComponent<IslandGrid>();
        // The grid links back to its island, which the limit and count code read through.
        island.grid.island = island;
        foreach (var name in built) island.grid.AddBuilding(new Building { type = Type(name) });
        return island;
    }

    /// <summary>
    /// Looks the type up in the game's BuildingTypes registry, so it is the same instance the game
    /// compares against.
    /// </summary>
    private static BuildingType Type(BuildingTypeName name) =>
        Resources.FindObjectsOfTypeAll<BuildingTypes>().First().Get(name);

    /// <summary>
    /// n new buildings of one type in the Il2Cpp array that PlaceBuildingBulk takes.
    /// </summary>
    private static Il2CppReferenceArray<Building> Batch(BuildingTypeName name, int n) =>
        new(Enumerable.Range(0, n).Select(_ => new Building { type = Type(name) }).ToArray());

    // A planned action reaches its code's handler with the plain id, and its answer comes back.
    [Fact]
    public void PlannedActionReachesItsHandler()
    {
        var data = NewIsland().buildData;
        (IntPtr data, int id) seen = default;
        // Flipped between calls to show that Plan returns the handler's answer.
        bool answer = true;
        // Records the pointer and id the handler receives, so the test can see the id arrives
        // without the code.
        Assert.True(Api.BuildActions.Register(41, "BuildingTests", (d, id) => { seen = (d.Pointer, id); return answer; }));
        Assert.True(Api.BuildActions.Plan(data, 41, 5));
        Assert.Equal((data.Pointer, 5), seen);
        answer = false;
        // 0xFFFFFF is still accepted; 1 << 30 is refused in BadActionsAreRefused.
        Assert.False(Api.BuildActions.Plan(data, 41, 0xFFFFFF));
        Assert.Equal(0xFFFFFF, seen.id);
    }

    // An ordinary repair, and a marked one whose code has no handler, reach the game's own.
    [Fact]
    public void OtherRepairsReachTheGame()
    {
        // Code 43 has a handler, but the farm below is marked with 42, which has none.
        Api.BuildActions.Register(43, "BuildingTests", (d, id) => false);
        var island = NewIsland(BuildingTypeName.House, BuildingTypeName.Farm);
        var house = island.grid.Buildings[0];
        var farm = island.grid.Buildings[1];
        house.health = farm.health = 1;
        // 1 << 30 sets the mark, 42 << 24 places code 42, and 7 is the plain id beneath them.
        farm.id = new Building.Id(1 << 30 | 42 << 24 | 7);
        // Both repairs are handled by the game and restore full health from the type.
        Assert.True(island.buildData.RepairBuilding(house.id));
        Assert.True(island.buildData.RepairBuilding(farm.id));
        Assert.Equal(house.type.health, house.health);
        Assert.Equal(farm.type.health, farm.health);
    }

    // Bad codes, a taken code, a null handler and too big an id are refused.
    [Fact]
    public void BadActionsAreRefused()
    {
        var data = NewIsland().buildData;
        bool first = false;
        // first turns true only when Plan actually calls this handler.
        Assert.True(Api.BuildActions.Register(44, "BuildingTests", (d, id) => first = true));
        // -1 and 64 lie outside 0..63; next come a null handler and 44 again, which is taken, and
        // the first handler stays registered.
        Assert.False(Api.BuildActions.Register(-1, "BuildingTests", (d, id) => true));
        Assert.False(Api.BuildActions.Register(64, "BuildingTests", (d, id) => true));
        Assert.False(Api.BuildActions.Register(45, "BuildingTests", null));
        Assert.False(Api.BuildActions.Register(44, "BuildingTests", (d, id) => false));
        // An id of 1 << 30 is refused before any handler runs, so first stays false.
        Assert.False(Api.BuildActions.Plan(data, 44, 1 << 30));
        Assert.False(first);
        Assert.True(Api.BuildActions.Plan(data, 44, 1));
        Assert.True(first);
        // Code 46 was never registered.
        Assert.False(Api.BuildActions.Plan(data, 46, 1));
    }

    // At the limit the game refuses the building, greys its button and the tooltip says so.
    [Fact]
    public void LimitRefusesTheBuilding()
    {
        // Two temples are already built, before any limit is set.
        var island = NewIsland(BuildingTypeName.Temple, BuildingTypeName.Temple);
        var bar = new GameObject("BuildingTests bar").AddComponent<BuildInterface>();
        bar.Data = island.buildData;
        // Buttons are matched to buildable types by index: 0 is the temple and 1 is the house.
        bar.buildableBuildingTypes = new[] { Type(BuildingTypeName.Temple), Type(BuildingTypeName.House) };
        bar.buildingButtons = bar.buildableBuildingTypes.Select(_ =>
        {
            var b = bar.gameObject.AddComponent<BuildingButton>();
            b.button = bar.gameObject.AddComponent<GameButton>();
            return b;
        }).ToArray();
        try
        {
            Assert.True(island.buildData.CanBuildType(Type(BuildingTypeName.Temple)));
            // A limit of 2 with two temples built reaches the limit.
            Api.Buildings.SuggestLimit(BuildingTypeName.Temple, 2);
            Assert.False(island.buildData.CanBuildType(Type(BuildingTypeName.Temple)));
            Assert.True(island.buildData.CanBuildType(Type(BuildingTypeName.House)));
            // The refresh asks the limit again, so the temple button greys while the house stays
            // usable.
            bar.RefreshBuildingButtons();
            Assert.False(bar.buildingButtons[0].button.Interactable);
            Assert.True(bar.buildingButtons[1].button.Interactable);
            // The tooltip ends with the count and limit line.
            Assert.EndsWith("\nOn this island: 2 of 2", bar.TooltipText(Type(BuildingTypeName.Temple)).Render());
        }
        finally { Api.Buildings.SuggestLimit(BuildingTypeName.Temple, 0); }
    }

    // A batch past the limit is not placed; a bulk of 0 is counted as 1; upgrades count.
    [Fact]
    public void BatchesAndUpgradesCount()
    {
        // Two walls, a guard tower and its upgrade, the stone tower.
        var island = NewIsland(BuildingTypeName.Wall, BuildingTypeName.Wall, BuildingTypeName.GuardTower, BuildingTypeName.StoneTower);
        var data = island.buildData;
        try
        {
            Api.Buildings.SuggestLimit(BuildingTypeName.Wall, 5);
            Api.Buildings.SuggestLimit(BuildingTypeName.GuardTower, 2);
            // 2 walls plus 4 is 6, above the limit of 5, so the whole batch is refused and none
            // placed; the grid still holds 4.
            Assert.False(data.PlaceBuildingBulk(Batch(BuildingTypeName.Wall, 4)));
            Assert.Equal(4, island.grid.Buildings.Count);
            // 2 plus 3 is exactly 5, so the batch is placed.
            Assert.True(data.PlaceBuildingBulk(Batch(BuildingTypeName.Wall, 3)));
            // A bulk of 0 counts as 1, and 5 plus 1 is 6, which is over the limit.
            Assert.False(data.CanAffordBulk(Type(BuildingTypeName.Wall), 0));
            Assert.Equal(BuildingTypeName.GuardTower, Api.Buildings.BaseOf(BuildingTypeName.StoneTower));
            // The stone tower counts under its base, so the guard tower and stone tower give 2,
            // which meets the limit of 2.
            Assert.Equal(2, Api.Buildings.CountOn(island, BuildingTypeName.StoneTower));
            Assert.False(data.CanBuildType(Type(BuildingTypeName.GuardTower)));
            // Upgrading to a stone tower is refused too, since upgrades count toward the base's
            // limit.
            Assert.False(data.CanAfford(Type(BuildingTypeName.StoneTower)));
        }
        finally
        {
            Api.Buildings.SuggestLimit(BuildingTypeName.Wall, 0);
            Api.Buildings.SuggestLimit(BuildingTypeName.GuardTower, 0);
        }
    }

    // The source's null falls back to the suggestion, its 0 wins, and a throwing source is
    // logged once; a suggestion tied to a rule holds while the rule is on and everyone has it.
    [Fact]
    public void WhereLimitsComeFrom()
    {
        _ = Host.Plugin;
        // A toggle rule that starts off, to tie a suggestion to.
        var rule = Api.Lobby.Rules.Toggle("BuildingTests.limits", "Limits", false);
        try
        {
            Api.Buildings.SuggestLimit(BuildingTypeName.Market, 3);
            Api.Buildings.SuggestLimit(BuildingTypeName.Mine, 3);
            // The source gives 0 for Mine, throws for Quarry and null for the rest.
            Api.Buildings.SetLimits("BuildingTests", t => t == BuildingTypeName.Mine ? 0 : t == BuildingTypeName.Quarry ? throw new Exception("BuildingTests source") : null);
            // Null from the source falls back to the suggestion of 3.
            Assert.Equal(3, Api.Buildings.LimitOf(BuildingTypeName.Market));
            // The source's 0 wins over the suggestion of 3.
            Assert.Equal(0, Api.Buildings.LimitOf(BuildingTypeName.Mine));
            Api.Buildings.SuggestLimit(BuildingTypeName.Quarry, 4);
            Assert.Equal(4, Api.Buildings.LimitOf(BuildingTypeName.Quarry));
            // Asked twice, but the throw is logged only once.
            Assert.Equal(4, Api.Buildings.LimitOf(BuildingTypeName.Quarry));
            Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("BuildingTests source"));
            // Removing the source leaves only the suggestions.
            Api.Buildings.SetLimits("BuildingTests", null);

            // Tied to a rule that is off, the suggestion does not hold.
            Api.Buildings.SuggestLimit(BuildingTypeName.Market, 3, rule);
            Assert.Equal(0, Api.Buildings.LimitOf(BuildingTypeName.Market));
            rule.TrySet(true);
            Assert.Equal(3, Api.Buildings.LimitOf(BuildingTypeName.Market));
            SteamHost.CreateLobby();
            Host.Frames(1);
            rule.TrySet(true);
            SteamHost.Join(7656119000000977, "BuildingTests other");
            Host.Frames(1);
            // A member without the mod's data makes the rule-tied suggestion stop holding.
            Assert.Equal(0, Api.Buildings.LimitOf(BuildingTypeName.Market));
            // Once the member has the same mod list, the limit of 3 holds again after a frame.
            SteamHost.SetMemberData(7656119000000977, "modcore.mods", SteamHost.MemberData(Host.LocalId, "modcore.mods"));
            Host.Frames(1);
            Assert.Equal(3, Api.Buildings.LimitOf(BuildingTypeName.Market));
        }
        finally
        {
            // Null-conditional, since a failure may come before the lobby exists.
            SteamHost.CurrentLobby?.Leave();
            Host.Frames(1);
            rule.TrySet(false);
            Api.Buildings.SetLimits("BuildingTests", null);
            // Sets all three types back to 0.
            foreach (var t in new[] { BuildingTypeName.Market, BuildingTypeName.Mine, BuildingTypeName.Quarry })
                Api.Buildings.SuggestLimit(t, 0);
        }
    }
}
