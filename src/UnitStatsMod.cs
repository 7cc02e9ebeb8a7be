using DiceKingdoms.Game;

namespace MelsaNex.ModCore;

/// <summary>
/// A chance of Numerator in Denominator, as the game keeps its chances.
/// </summary>
public readonly record struct Chance(int Numerator, int Denominator);

/// <summary>
/// What a unit's stats become. Anything left out stays as it was, only the ones given are
/// changed.
/// </summary>
public sealed class UnitStatChange
{
  /// <summary>
  /// How long between its attacks, when given. At least 1.
  /// </summary>
  public int? AttackPeriod;

  /// <summary>
  /// How long before its attack lands, when given. At least 0.
  /// </summary>
  public int? AttackDelay;

  /// <summary>
  /// How near an enemy must come before it goes for it, when given. At least 0.
  /// </summary>
  public int? AggroDistance;

  /// <summary>
  /// Its chance to parry a blow, when given.
  /// </summary>
  public Chance? Parry;

  /// <summary>
  /// Its chance to block an arrow, when given.
  /// </summary>
  public Chance? BlockArrow;

  /// <summary>
  /// How far it shoots, when given. At least 1; only for units with a ranged attack.
  /// </summary>
  public int? Range;

  /// <summary>
  /// The chance its shots miss, when given. Only for units with a ranged attack.
  /// </summary>
  public Chance? MissChance;
}

/// <summary>
/// A unit's stats as the game reads them.
/// </summary>
public sealed record UnitStatValues(int AttackPeriod, int AttackDelay, int AggroDistance, Chance Parry, Chance BlockArrow,
  bool HasRangedAttack, int Range, Chance MissChance);

/// <summary>
/// A mod's changes to unit stats, for every civilization or for one. Changes made while a match
/// is running are used once it is over.
/// </summary>
public sealed class UnitStatsMod
{
  internal readonly string Key;
  internal readonly int Priority;

  internal bool? Frozen;

  /// <summary>
  /// Whether the changes are used, like every other unit stats rule.
  /// </summary>
  public LobbyRule<bool> Rule { get; }

  /// <summary>
  /// Keyed by (civilization, unit type); civilization -1 is every civilization. One change per
  /// key, and the last one set wins.
  /// </summary>
  internal readonly Dictionary<(int Civ, int Type), UnitStatChange> Changes = new();

  internal UnitStatsMod(string key, int priority, LobbyRule<bool> rule)
  {
    Key = key;
    Priority = priority;
    Rule = rule;
  }

  /// <summary>
  /// Sets a unit's stats for every civilization; <c>null</c> takes them away. Set it again to
  /// change it. While a match is running, it is used once the match is over.
  /// </summary>
  public UnitStatsMod Set(Unit.Type unit, UnitStatChange change) => Later(-1, unit, change);

  /// <summary>
  /// Sets a unit's stats for one civilization, over the ones for every civilization;
  /// <c>null</c> takes them away.
  /// </summary>
  public UnitStatsMod Set(int civilization, Unit.Type unit, UnitStatChange change)
  {
    // Checked at once, before any waiting, so a bad number reaches the caller even during a match.
    if (civilization < 0)
      throw new ArgumentOutOfRangeException(nameof(civilization), "a civilization id (0 or more)");
    return Later(civilization, unit, change);
  }

  /// <summary>
  /// Makes a change at once and lets the stats be built again; while a match is running, the
  /// change waits in UnitStatsRegistry.Pending until the match is over.
  /// </summary>
  private UnitStatsMod Later(int civ, Unit.Type unit, UnitStatChange change)
  {
    var key = (civ, (int)unit);
    // The object given is stored itself, not a copy, when the action runs.
    Action apply = change == null ? () => Changes.Remove(key) : () => Changes[key] = change;
    if (LobbyState.MatchRunning)
    {
      UnitStatsRegistry.Pending.Add(apply);
      CoreLog.Info($"unit stats of '{Key}' change when the match ends");
    }
    else
    {
      apply();
      UnitStatsRegistry.Changed();
    }
    // Returns the same mod so calls can be chained.
    return this;
  }
}
