/*
 * Replaces the stat record the game's UnitStats indexer returns with a copy that has registered
 * changes applied, through a Harmony postfix that Install adds once. The changes are layered as
 * the civilization default, then active mods' all-civilization changes, then their
 * civilization-specific ones. The civilization comes from a thread-static context that prefixes on
 * CombatGrid.NewUnit and the RulesUnit.UnitType setter set, and that a finalizer clears. Lookups
 * outside those calls therefore resolve as neutral. Built copies are cached per (civ, type) and
 * dropped when the set of active mods changes, when Changed runs, or after MatchEnded applies the
 * changes queued in Pending.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using DiceKingdoms;
using DiceKingdoms.Game;
using DiceKingdoms.Meta;

namespace MelsaNex.ModCore;

internal static class UnitStatsRegistry
{
  internal static readonly List<UnitStatsMod> Mods = new();
  internal static readonly Dictionary<(int Civ, int Type), UnitStatChange> CivDefaults = new();
  /// <summary>
  /// A null value records that no change applies to that pair, so the caller keeps the original
  /// record.
  /// </summary>
  private static readonly Dictionary<(int Civ, int Type), UnitStats.Stats> Built = new();
  private static string _signature = "";
  internal static readonly List<Action> Pending = new();
  /// <summary>
  /// Starting at -1 means the count check in Resolve fails on the next call, which clears the
  /// cache; Changed relies on this too.
  /// </summary>
  private static int _activeCount = -1;
  private static ulong _activeMask;

  private static bool _installed;
  internal static bool Bypass;

  /// <summary>
  /// These are byte offsets into the native record behind Stats.Pointer; the span from AttackPeriod
  /// to NumbersEnd, 0x30 bytes, is copied as one block, and each chance is a numerator followed by
  /// a denominator.
  /// </summary>
  private const int AttackPeriod = 0x10;
  private const int AttackDelay = 0x14;
  private const int Aggro = 0x18;
  private const int ParryN = 0x1C;
  private const int ParryD = 0x20;
  private const int BlockN = 0x24;
  private const int BlockD = 0x28;
  private const int HasRanged = 0x2C;
  private const int Range = 0x30;
  private const int MissN = 0x38;
  private const int MissD = 0x3C;
  private const int NumbersEnd = 0x40;

  /// <summary>
  /// The value is stored as civ + 1 so that the default 0 means no civilization: SetContext(2)
  /// stores 3, Resolve gets 3 - 1 = 2, and after ClearContext it gets -1.
  /// </summary>
  [ThreadStatic]
  internal static int ContextCiv;

  internal static void SetContext(int civ) => ContextCiv = civ + 1;
  internal static void ClearContext() => ContextCiv = 0;

  internal static void Changed()
  {
    Built.Clear();
    _signature = "";
    _activeCount = -1;
  }

  internal static void MatchEnded()
  {
    if (Pending.Count == 0)
      return;
    // Each deferred change is guarded on its own, so one failure does not stop the rest.
    foreach (var apply in Pending)
    {
      try
      { apply(); }
      catch (Exception ex) { CoreLog.Error("unit stats: deferred change failed: " + ex); }
    }
    Pending.Clear();
    Changed();
  }

  internal static void Install()
  {
    if (_installed)
      return;
    // The flag is set before patching, so a failed install is not retried.
    _installed = true;
    var harmony = new HarmonyLib.Harmony("MelsaNex.ModCore.unitstats");

    try
    {
      harmony.Patch(
        HarmonyLib.AccessTools.Method(typeof(UnitStats), "get_Item"),
        postfix: new HarmonyLib.HarmonyMethod(typeof(UnitStatsRegistry), nameof(ItemPostfix)));
    }
    catch (Exception ex)
    {
      CoreLog.Error("unit stats: UnitStats lookup hook failed, unit stat changes are off: " + ex);
      // Without the indexer postfix no change can take effect, so the creation hooks are not
      // added.
      return;
    }

    var hooked = 0;
    // Every declared overload named NewUnit is patched, and hooked counts only the ones that
    // succeed.
    foreach (var m in HarmonyLib.AccessTools.GetDeclaredMethods(typeof(CombatGrid)))
    {
      if (m.Name != "NewUnit")
        continue;
      try
      {
        harmony.Patch(m,
          prefix: new HarmonyLib.HarmonyMethod(typeof(UnitStatsRegistry), nameof(NewUnitPrefix)),
          finalizer: new HarmonyLib.HarmonyMethod(typeof(UnitStatsRegistry), nameof(ContextFinalizer)));
        hooked++;
      }
      catch (Exception ex)
      {
        CoreLog.Warn("unit stats: CombatGrid.NewUnit hook failed (" + ex.Message + "); per-civilization values cannot apply in matches");
      }
    }

    try
    {
      var setter = HarmonyLib.AccessTools.PropertySetter(typeof(RulesUnit), "UnitType");
      if (setter is not null)
      {
        harmony.Patch(setter,
          prefix: new HarmonyLib.HarmonyMethod(typeof(UnitStatsRegistry), nameof(RulesPrefix)),
          finalizer: new HarmonyLib.HarmonyMethod(typeof(UnitStatsRegistry), nameof(ContextFinalizer)));
      }
    }
    catch (Exception ex)
    {
      CoreLog.Warn("unit stats: Rules screen hook failed: " + ex.Message);
    }

    CoreLog.Info("unit stats: hooks installed (" + hooked + " unit creation points)");
  }

  // The owning player is found among the arguments of CombatGrid.NewUnit, directly or through
  // a deployment. Without one, the neutral default applies.
  public static void NewUnitPrefix(object[] __args)
  {
    try
    {
      Player? owner = null;
      // The first Player, or Deployment with an owner, in argument order decides the owner.
      foreach (var a in __args)
      {
        if (a is Player p)
        {
          owner = p;
          break;
        }
        if (a is Deployment d && d.Owner != null)
        {
          owner = d.Owner;
          break;
        }
      }

      var skins = owner != null ? owner.Skins : null;
      if (skins is not null)
        SetContext((int)skins.civilization);
      else
        ClearContext();
    }
    catch { ClearContext(); }
  }

  public static void RulesPrefix()
  {
    var civ = CivilizationText.RulesCivilization();
    // A negative value from RulesCivilization means no civilization is chosen.
    if (civ >= 0)
      SetContext(civ);
    else
      ClearContext();
  }

  public static Exception? ContextFinalizer(Exception __exception)
  {
    // This runs even when the original throws, so the context cannot leak into later lookups;
    // returning __exception passes the error on unchanged.
    ClearContext();
    return __exception;
  }

  // The changed stats are rebuilt only when the set of active changes or the civilization
  // changes, then cached.
  public static void ItemPostfix(Unit.Type type, ref UnitStats.Stats? __result)
  {
    try
    {
      // Bypass lets code read the unchanged records.
      if (Bypass || __result is null || (Mods.Count == 0 && CivDefaults.Count == 0))
        return;
      var resolved = Resolve(ContextCiv - 1, (int)type, __result);
      if (resolved is not null)
        __result = resolved;
    }
    catch (Exception ex) { CoreLog.Once("unitstats:item", "unit stats lookup: " + ex.Message); }
  }

  // While a match runs, a switch is read once and kept for that whole match. Outside the
  // lobby a switch reads live.
  internal static bool Active(UnitStatsMod m)
  {
    if (!ModSwitches.IsOn(m.Rule.ModId))
    {
      // Frozen is cleared so that the switch is read afresh when it is turned back on.
      m.Frozen = null;
      return false;
    }
    if (!LobbyState.InLobby)
    {
      m.Frozen = null;
      // Outside the lobby only the rule's own value counts, without the EveryoneHas check.
      return m.Rule.Value;
    }
    if (LobbyState.MatchRunning)
      return m.Frozen ??= Live(m);
    m.Frozen = null;
    return Live(m);
  }

  private static bool Live(UnitStatsMod m)
    => m.Rule.Value && BuiltInChanges.EveryoneHas(m.Rule);

  internal static unsafe UnitStats.Stats? Resolve(int civ, int type, UnitStats.Stats original)
  {
    // The fast path needs one bit per mod in a ulong, so it is limited to 64 mods: with mods 0 and
    // 2 active the mask is 0b101. Beyond 64 mods, every lookup takes the signature path.
    if (Mods.Count <= 64)
    {
      ulong mask = 0;
      for (var i = 0; i < Mods.Count; i++)
        if (Active(Mods[i]))
          mask |= 1UL << i;
      if (mask != _activeMask || Mods.Count != _activeCount)
      {
        Built.Clear();
        _signature = "";
        _activeMask = mask;
        _activeCount = Mods.Count;
      }
      else if (Built.TryGetValue((civ, type), out var fast))
        return fast;
    }

    // This also runs when the mask matches but the pair is not cached yet; the joined keys catch
    // changes that the mask alone cannot show.
    var active = new List<UnitStatsMod>();
    var sb = new System.Text.StringBuilder();
    foreach (var m in Mods)
    {
      if (Active(m))
      {
        active.Add(m);
        sb.Append(m.Key).Append(';');
      }
    }
    if (sb.ToString() != _signature)
    {
      Built.Clear();
      _signature = sb.ToString();
    }

    if (Built.TryGetValue((civ, type), out var cached))
      return cached;

    // Sorting by priority, then by key, makes the order fixed; later entries overwrite earlier
    // ones field by field.
    active.Sort((a, b) => a.Priority != b.Priority ? a.Priority.CompareTo(b.Priority) : string.CompareOrdinal(a.Key, b.Key));

    // Example: a civilization default parry of 1/4, then a mod's all-civilization 1/3, then its
    // civilization-specific 1/2 gives 1/2.
    var changes = new List<UnitStatChange>();
    if (civ >= 0 && CivDefaults.TryGetValue((civ, type), out var civDefault))
      changes.Add(civDefault);
    foreach (var m in active)
      if (m.Changes.TryGetValue((-1, type), out var all))
        changes.Add(all);
    if (civ >= 0)
      foreach (var m in active)
        if (m.Changes.TryGetValue((civ, type), out var own))
          changes.Add(own);

    if (changes.Count == 0)
    {
      Built[(civ, type)] = null!;
      return null;
    }

    // The block of numbers is copied directly in memory; the reference fields are assigned.
    var built = new UnitStats.Stats();
    // Only the numeric block is copied from the original; killRewardPool and lore are assigned
    // next.
    nint src = original.Pointer, dst = built.Pointer;
    Buffer.MemoryCopy((void*)(src + AttackPeriod), (void*)(dst + AttackPeriod), NumbersEnd - AttackPeriod, NumbersEnd - AttackPeriod);
    built.killRewardPool = original.killRewardPool;
    built.lore = original.lore;

    // The ranged flag is the low byte of the copied int, so changes can adjust range and miss
    // chance only on units that are already ranged.
    var ranged = (Tools.Mem.ReadInt(dst, HasRanged) & 0xFF) != 0;
    foreach (var c in changes)
    {
      // The period and the range are kept at least 1, and the delay and aggro distance at least 0;
      // chances are written exactly as given.
      if (c.AttackPeriod is { } period)
        Tools.Mem.WriteInt(dst, AttackPeriod, Math.Max(1, period));
      if (c.AttackDelay is { } delay)
        Tools.Mem.WriteInt(dst, AttackDelay, Math.Max(0, delay));
      if (c.AggroDistance is { } aggro)
        Tools.Mem.WriteInt(dst, Aggro, Math.Max(0, aggro));
      if (c.Parry is { } parry)
      {
        Tools.Mem.WriteInt(dst, ParryN, parry.Numerator);
        Tools.Mem.WriteInt(dst, ParryD, parry.Denominator);
      }
      if (c.BlockArrow is { } block)
      {
        Tools.Mem.WriteInt(dst, BlockN, block.Numerator);
        Tools.Mem.WriteInt(dst, BlockD, block.Denominator);
      }
      if (ranged && c.Range is { } range)
        Tools.Mem.WriteInt(dst, Range, Math.Max(1, range));
      if (ranged && c.MissChance is { } miss)
      {
        Tools.Mem.WriteInt(dst, MissN, miss.Numerator);
        Tools.Mem.WriteInt(dst, MissD, miss.Denominator);
      }
    }
    Built[(civ, type)] = built;
    return built;
  }

  internal static UnitStatValues Read(UnitStats.Stats s)
  {
    nint p = s.Pointer;
    int I(int o) => Tools.Mem.ReadInt(p, o);
    // For units that are not ranged, the range is reported as 0 and the miss chance as default.
    var hasRanged = (I(HasRanged) & 0xFF) != 0;
    return new UnitStatValues(I(AttackPeriod), I(AttackDelay), I(Aggro), new Chance(I(ParryN), I(ParryD)), new Chance(I(BlockN), I(BlockD)), hasRanged, hasRanged ? I(Range) : 0, hasRanged ? new Chance(I(MissN), I(MissD)) : default);
  }
}
