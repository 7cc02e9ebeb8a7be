using System;
using System.Collections.Generic;
using DiceKingdoms.Game;

namespace MelsaNex.ModCore;

/// <summary>
/// How much each resource changes by.
/// Anything left out is not changed, only the ones given.
/// </summary>
public sealed class ResourceChange
{
    // All resources, in order, as one list.
    internal int?[] All => new int?[] { Food, Wood, Stone, Gold, Hammer, Culture, Military, Disaster };

    /// <summary>
    /// How much food it changes by, when given.
    /// </summary>
    public int? Food;

    /// <summary>
    /// How much wood it changes by, when given.
    /// </summary>
    public int? Wood;

    /// <summary>
    /// How much stone it changes by, when given.
    /// </summary>
    public int? Stone;

    /// <summary>
    /// How much gold it changes by, when given.
    /// </summary>
    public int? Gold;

    /// <summary>
    /// How much work it changes by, when given.
    /// </summary>
    public int? Hammer;

    /// <summary>
    /// How much culture it changes by, when given.
    /// </summary>
    public int? Culture;

    /// <summary>
    /// How much might it changes by, when given.
    /// </summary>
    public int? Military;

    /// <summary>
    /// How much disaster it changes by, when given.
    /// </summary>
    public int? Disaster;
}

/// <summary>
/// How much each resource is, after a change.
/// </summary>
public sealed record ResourceValues(int Food, int Wood, int Stone, int Gold, int Hammer, int Culture, int Military, int Disaster);

/// <summary>
/// What a building costs, stores and gives back, and how it defends.
/// Anything left out stays as it was, only the ones given are changed.
/// </summary>
public sealed class BuildingChange
{
    /// <summary>
    /// What it costs, when given.
    /// </summary>
    public ResourceChange? Cost;

    /// <summary>
    /// How much it can store at the most, when given.
    /// </summary>
    public ResourceChange? StorageCapacity;

    /// <summary>
    /// What pillaging it gives, when given.
    /// </summary>
    public ResourceChange? PillageReward;

    /// <summary>
    /// What its remains give, when given.
    /// </summary>
    public ResourceChange? RemainsReward;

    /// <summary>
    /// How much damage it takes before it breaks, when given.
    /// </summary>
    public int? Health;

    /// <summary>
    /// How far it can hit, when given.
    /// </summary>
    public int? TowerRange;

    /// <summary>
    /// How long between its hits, when given.
    /// </summary>
    public int? TowerPeriod;
}

/// <summary>
/// What a building is: what it costs, what it fills and gives back, and how it defends.
/// </summary>
public sealed record BuildingValues(ResourceValues Cost, ResourceValues StorageCapacity, ResourceValues PillageReward, ResourceValues RemainsReward,
    int Health, int Tier, bool IsTower, int TowerRange, int TowerPeriod);

/// <summary>
/// A mod's changes to the game's numbers: buildings and technology costs.
/// Changes made while a match is running are used once it is over.
/// </summary>
public sealed class BalanceMod
{
    /// <summary>
    /// Names the mod in the log lines below.
    /// </summary>
    internal readonly string Key;
    internal readonly int Priority;

    internal bool? Frozen;

    /// <summary>
    /// Whether the changes show up and are used, like every other balance rule.
    /// </summary>
    public LobbyRule<bool> Rule { get; }

    /// <summary>
    /// The key of the mod the changes belong to.
    /// </summary>
    public string ModKey => Key;

    /// <summary>
    /// Which of the mods changing the same numbers comes first.
    /// </summary>
    public int ModPriority => Priority;

    /// <summary>
    /// Keyed by the enum's numeric value. There is one change per building, and the last one set
    /// wins.
    /// </summary>
    internal readonly Dictionary<int, BuildingChange> Buildings = new();
    internal readonly Dictionary<int, ResourceChange> TechCosts = new();

    internal BalanceMod(string key, int priority, LobbyRule<bool> rule)
    {
        Key = key;
        Priority = priority;
        Rule = rule;
    }

    /// <summary>
    /// Whether the changes are used right now.
    /// </summary>
    public bool IsActive => GameBalance.Active(this);

    /// <summary>
    /// A copy of the changes set for buildings, by building.
    /// </summary>
    public IReadOnlyDictionary<int, BuildingChange> BuildingChanges => new Dictionary<int, BuildingChange>(Buildings);

    /// <summary>
    /// A copy of the changes set for technology costs, by technology.
    /// </summary>
    public IReadOnlyDictionary<int, ResourceChange> TechnologyCostChanges => new Dictionary<int, ResourceChange>(TechCosts);

    /// <summary>
    /// Sets the changes to a building's numbers. Set it again to change it.
    /// While a match is running, it is used once the match is over.
    /// </summary>
    public BalanceMod Set(BuildingTypeName building, BuildingChange change)
    {
        // Checked at once, before any waiting, so a null reaches the caller even during a match.
        if (change == null) throw new ArgumentNullException(nameof(change));
        // The object given is stored itself, not a copy, when the action runs.
        return Later(() => Buildings[(int)building] = change);
    }

    /// <summary>
    /// Sets the changes to what a technology costs. Set it again to change it again.
    /// </summary>
    public BalanceMod SetCost(TechnologyName technology, ResourceChange cost)
    {
        if (cost == null) throw new ArgumentNullException(nameof(cost));
        // As with Set: checked at once, stored when no match is running.
        return Later(() => TechCosts[(int)technology] = cost);
    }

    /// <summary>
    /// Stops changing a building's numbers.
    /// </summary>
    public BalanceMod Clear(BuildingTypeName building) => Later(() => Buildings.Remove((int)building));

    /// <summary>
    /// Stops changing a technology's cost.
    /// </summary>
    public BalanceMod Clear(TechnologyName technology) => Later(() => TechCosts.Remove((int)technology));

    /// <summary>
    /// Stops changing anything: buildings and technology costs alike.
    /// </summary>
    public BalanceMod ClearAll() => Later(() =>
    {
        // Both are cleared in one action, so they take effect together, during a match or not.
        Buildings.Clear();
        TechCosts.Clear();
    });

    /// <summary>
    /// Makes a change at once and works out the balance again; while a match is
    /// running, the change waits until the match is over.
    /// </summary>
    private BalanceMod Later(Action change)
    {
        // This is decided when called. During a match, changes are added to GameBalance.Pending in
        // call order.
        if (LobbyState.MatchRunning)
        {
            GameBalance.Pending.Add(change);
            CoreLog.Info($"balance of '{Key}' changes when the match ends");
        }
        else
        {
            // The change goes in before the recompute, so the new balance includes it.
            change();
            // Every call recomputes on its own, so setting several buildings outside a match
            // recomputes once per call.
            GameBalance.Recompute($"changed by {Key}");
        }
        // Returns the same mod so calls can be chained.
        return this;
    }
}
