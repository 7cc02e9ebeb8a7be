/*
 * Merges AI build orders from a custom file or the game's own text, from mods (Add, Remove) and
 * for registered civilizations into one file that AIPlay is pointed at. Parse turns each block
 * matched by Block into an Order, dropping and reporting blocks with a bad weight, strategy or
 * technology. Prepare checks buildings with Valid, reorders technologies with Arrange, writes the
 * file and swaps customBuildOrdersPath. Restore undoes the swap and must run on the same thread,
 * since the saved path is thread-static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using MelsaNex.ModCore.Tools;
using AIStrategy = DiceKingdoms.Game.Player.AIState.AIStrategy;
using Civilization = DiceKingdoms.Interface.Civilization;
using Match = System.Text.RegularExpressions.Match;

namespace MelsaNex.ModCore;

internal static class BuildOrders
{
    // One record in this form:
    //
    //   civilization=5 weight=5 strategy=MILITARY name=5 [
    //    technologies [ T1 T2 T3 ... ]
    //    buildings [ ... ]
    //   ]
    internal static readonly Regex Block = new(
        @"\s*civilization=(\w+)\s+weight=(\d+)\s+strategy=(\w+)\s+name=(\w+)\s*\[\s*" +
        @"technologies\s*\[([^]]*)\]\s*buildings\s*\[([^]]*)\]\s*\]",
        RegexOptions.Compiled);
    static readonly Regex Space = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Mod orders, one entry per owner and civilization, reread by every Prepare.
    /// </summary>
    static readonly List<Added> FromMods = new();
    /// <summary>
    /// Registered civilization ids that got orders in the last Prepare.
    /// </summary>
    internal static readonly HashSet<int> Loaded = new();

    internal sealed class Order
    {
        public int Civilization;
        public int Weight;
        public string Strategy;
        public string Name;
        public List<string> Technologies;
        public List<string> Buildings;
        public string Source;
        /// <summary>
        /// civ and techs come from the caller, so an order can be written under another id or with
        /// rearranged technologies.
        /// </summary>
        public string ToText(int civ, IEnumerable<string> techs) =>
            $"civilization={civ} weight={Weight} strategy={Strategy} name={Name} [\n" +
            $" technologies [\n {string.Join(" ", techs)}\n ]\n" +
            $" buildings [\n {string.Join(" ", Buildings)}\n ]\n]\n\n";
    }
    public static IEnumerable<string> Split(string text) => Space.Split(text.Trim()).Where(s => s.Length > 0);

    internal static List<Order> Parse(string text, string source, Action<string> bad)
    {
        var found = new List<Order>();
        foreach (Match m in Block.Matches(text ?? ""))
        {
            string where = source + " '" + m.Groups[4].Value + "'";
            if (!int.TryParse(m.Groups[2].Value, out int weight) || weight <= 0)
            { bad(where + ": weight must be a whole number above 0"); continue; }
            // Enum.TryParse also accepts numbers, so the int.TryParse test keeps numeric
            // strategies out; the same rule applies to technologies below.
            if (!Enum.TryParse(m.Groups[3].Value, out AIStrategy strategy) || int.TryParse(m.Groups[3].Value, out _))
            { bad(where + ": unknown strategy " + m.Groups[3].Value + " (" + string.Join(", ", Enum.GetNames(typeof(AIStrategy))) + ")"); continue; }
            var techs = Split(m.Groups[5].Value).ToList();
            // One unknown technology drops the whole order; buildings are checked later by Valid.
            var unknown = techs.Where(t => !Enum.TryParse(t, out TechnologyName _) || int.TryParse(t, out _)).ToList();
            if (unknown.Count > 0)
            { bad(where + ": unknown technolog" + (unknown.Count == 1 ? "y " : "ies ") + String.Join(", ", unknown)); continue; }
            // An unknown civilization stays -1 here; Prepare reports it and Add overwrites it.
            int civ = -1;
            if (Enum.TryParse(m.Groups[1].Value, out Civilization known)) civ = (int)known;
            found.Add(new Order
            {
                Civilization = civ,
                Weight = weight,
                Strategy = m.Groups[3].Value,
                Name = m.Groups[4].Value,
                Technologies = techs,
                Buildings = Split(m.Groups[6].Value).ToList(),
                Source = source,
            });
        }
        return found;
    }

    public static int Add(int civilization, string text, LobbyMod owner)
    {
        string source = (owner?.Name ?? "a mod") + " build order";
        var found = Parse(text, source, why => CoreLog.Warn("build order left out: " + why));
        if (found.Count == 0)
            CoreLog.Warn(source + " for civilization " + civilization + ": no usable block "
                + "(format: civilization=X weight=N strategy=MILITARY name=x [ technologies [ ... ] buildings [ ... ] ])");
        foreach (var o in found) o.Civilization = civilization;
        // A new call from the same owner for the same civilization replaces its earlier orders,
        // and text with no usable block just removes them.
        FromMods.RemoveAll(a => a.Civilization == civilization && a.Owner == owner);
        if (found.Count > 0) FromMods.Add(new Added { Civilization = civilization, Owner = owner, Orders = found });
        ResetLoaded();
        return found.Count;
    }
    public static void Remove(int civilization, LobbyMod owner)
    {
        // No reset when this owner had nothing stored for that civilization.
        if (FromMods.RemoveAll(a => a.Civilization == civilization && a.Owner == owner) == 0) return;
        ResetLoaded();
    }

    /// <summary>
    /// Clears buildOrders on every AIPlay after mod orders change; any failure is logged once and
    /// ignored.
    /// </summary>
    internal static void ResetLoaded()
    {
        try
        {
            foreach (var ai in UnityEngine.Object.FindObjectsOfType<AIPlay>())
                if (ai != null)
                    ai.buildOrders = null;
        }
        catch (Exception ex) { CoreLog.Once("bo:reset", "build orders reset: " + ex.Message); }
    }

    /// <summary>
    /// True when any civilization is registered, any mod order exists or a built-in tree was
    /// replaced; builtInTrees holds each replaced tree by built-in id below FirstId, null where
    /// unchanged.
    /// </summary>
    static bool Needed(out TechTree[] builtInTrees)
    {
        builtInTrees = new TechTree[CivilizationRegistry.FirstId];
        bool needed = CivilizationRegistry.All.Count > 0 || FromMods.Count > 0;
        for (int c = 0; c < CivilizationRegistry.FirstId; c++)
            if (BuiltInChanges.TryGetTree(c, out var replaced)) { builtInTrees[c] = replaced; needed = true; }
        return needed;
    }

    static string _builtInText;
    [ThreadStatic] static string _realPath;

    /// <summary>
    /// Takes the first public static string property of AIPlay that contains civilization=; a hit
    /// is cached, a miss is searched again on the next call.
    /// </summary>
    static string BuiltInText()
    {
        if (_builtInText != null) return _builtInText;
        foreach (var prop in typeof(AIPlay).GetProperties(BindingFlags.Static | BindingFlags.Public))
        {
            if (prop.PropertyType != typeof(string)) continue;
            string text = prop.GetValue(null) as string;
            if (text is { } && text.Contains("civilization=")) return _builtInText = text;
        }
        return null;
    }

    /// <summary>
    /// Building name to whether ai.ParseBuildingType accepted it; never cleared, so each name is
    /// parsed once.
    /// </summary>
    static readonly Dictionary<string, bool> KnownBuildings = new();

    /// <summary>
    /// Reports only the first unknown building of an order; a parse that throws counts as unknown.
    /// </summary>
    static bool Valid(AIPlay ai, Order o, List<string> problems)
    {
        foreach (var name in o.Buildings)
        {
            if (!KnownBuildings.TryGetValue(name, out bool known))
            {
                try { known = ai.ParseBuildingType(name) != null; }
                catch { known = false; }
                KnownBuildings[name] = known;
            }
            if (!known)
            { problems.Add(o.Source + " '" + o.Name + "': unknown building " + name); return false; }
        }
        return true;
    }
    /// <summary>
    /// Orders the tree's technologies so each follows at least one of its dependencies: wanted ones
    /// in the tree come first in the given order, then the remaining slots; wanted names outside
    /// the tree are dropped. Example: slots A, B needing A, C needing B, wanted [C, A] gives queue
    /// C, A, B and result A, B, C.
    /// </summary>
    internal static List<string> Arrange(IEnumerable<string> wanted, TechTree tree)
    {
        var deps = new Dictionary<string, string[]>();
        var roots = new List<string>();
        var byName = new Dictionary<TechnologyName, Technology>();
        foreach (var t in GameBalance.Technologies() ?? Array.Empty<Technology>())
            if (t != null) byName[t.name] = t;
        foreach (var slot in tree.slots)
        {
            var name = slot?.technology;
            if (name == null || !byName.TryGetValue(name.Value, out var t)) continue;
            string n = name.Value.ToString();
            // A name in several slots keeps its first entry; no dependency array means a root.
            if (!deps.ContainsKey(n)) { roots.Add(n); deps[n] = (tree.GetDependencies(t) ?? new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Technology>(0))
                .Where(d => d != null).Select(d => d.name.ToString()).ToArray(); }
        }
        var queue = wanted.Where(deps.ContainsKey).Distinct().ToList();
        queue.AddRange(roots.Where(n => !queue.Contains(n)));
        var arranged = new List<string>();
        var learnt = new HashSet<string>();
        while (queue.Count > 0)
        {
            // One learnt dependency is enough, and the earliest eligible entry wins.
            int pick = queue.FindIndex(n => deps[n].Length == 0 || deps[n].Any(learnt.Contains));
            // If nothing left can be taken, the rest is dropped instead of looping.
            if (pick < 0) break;
            learnt.Add(queue[pick]);
            arranged.Add(queue[pick]);
            queue.RemoveAt(pick);
        }

        return arranged;
    }

    sealed class Added
    {
        public int Civilization;
        public LobbyMod Owner;
        public List<Order> Orders;
    }

    /// <summary>
    /// Returns without touching the path when nothing needs changing; otherwise redirects
    /// customBuildOrdersPath to the merged file, which Restore must undo.
    /// </summary>
    internal static void Prepare(AIPlay ai)
    {
        using var slow = CoreLog.Slow("build orders");
        Loaded.Clear();
        string path = ai.customBuildOrdersPath;
        string written, from;
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        { written = File.ReadAllText(path); from = "custom-build-orders.txt"; }
        else
        {
            // Without a custom file, nothing is done in a Steam demo, with no Interface in the
            // scene, or in training.
            if (Utility.Steamworks.SteamworksInit.IsSteamAndDemo) return;
            var screen = UnityEngine.Object.FindObjectOfType<DiceKingdoms.Interface.Interface>();
            if (screen == null || screen.IsTraining) return;
            written = BuiltInText();
            from = "the game's build orders";
            if (written == null) return;
        }
        var problems = new List<string>();
        var parsed = Parse(written, from, problems.Add);
        // The game reads its own text unchanged only if nothing needs merging and every parsed
        // order has a known civilization and buildings.
        if (!Needed(out var builtInTrees)
            && problems.Count == 0 && parsed.All(o => o.Civilization >= 0
                && Valid(ai, o, problems)))
            return;
        var technologies = UnityEngine.Resources.FindObjectsOfTypeAll<Technologies>().FirstOrDefault();
        var text = new StringBuilder();
        var orders = new Dictionary<int, List<Order>>();
        foreach (var o in parsed)
        {
            if (o.Civilization < 0) { problems.Add(o.Source + " '" + o.Name + "': unknown civilization"); continue; }
            if (!Valid(ai, o, problems)) continue;
            if (!orders.TryGetValue(o.Civilization, out var list)) orders[o.Civilization] = list = new List<Order>();
            list.Add(o);
            // Only built-in civilizations with a replaced tree get rearranged technologies here.
            var own = o.Civilization < CivilizationRegistry.FirstId ? builtInTrees[o.Civilization] : null;
            text.Append(o.ToText(o.Civilization, own != null ? Arrange(o.Technologies, own) : o.Technologies));
        }
        // Mod orders for built-in civilizations are added after that civilization's own orders,
        // not in place of them.
        foreach (var mine in FromMods.Where(a => a.Civilization >= 0 && a.Civilization < CivilizationRegistry.FirstId))
        {
            var tree = builtInTrees[mine.Civilization] ?? technologies?.TechTree((Civilization)mine.Civilization);
            foreach (var o in mine.Orders)
            {
                if (!Valid(ai, o, problems)) continue;
                text.Append(o.ToText(mine.Civilization, tree != null ? Arrange(o.Technologies, tree) : o.Technologies));
            }
        }
        // A registered civilization gets its mods' orders first. It then gets the orders of the
        // civilization it copies (SkinsLike) for each strategy that no mod order covered. All of
        // these are written under its own id.
        foreach (var civ in CivilizationRegistry.All)
        {
            CivilizationRegistry.TryGetTree(civ.Id, out var tree);
            if (tree is null)
                tree = technologies?.TechTree((Civilization)civ.SkinsLike);
            var taken = new HashSet<string>();
            foreach (var mine in FromMods.Where(a => a.Civilization == civ.Id))
            {
                foreach (var o in mine.Orders)
                    if (Valid(ai, o, problems)) { text.Append(o.ToText(civ.Id, tree != null ? Arrange(o.Technologies, tree) : o.Technologies)); taken.Add(o.Strategy); }
            }
            // Copied strategies go into taken with a look: prefix, so they never hide one another;
            // only mod strategies hide them.
            if (orders.TryGetValue(civ.SkinsLike, out var theirs))
                foreach (var o in theirs)
                    if (!taken.Contains(o.Strategy))
                    { text.Append(o.ToText(civ.Id, tree != null ? Arrange(o.Technologies, tree) : o.Technologies)); taken.Add("look:" + o.Strategy); }
            // Marked only if something was written for it.
            if (taken.Count > 0) Loaded.Add(civ.Id);
        }
        foreach (var p in problems.Distinct()) CoreLog.Once("bo:" + p, "build order left out: " + p);
        string ours = DiskCache.PathFor("ModCore", "build-orders.txt");
        File.WriteAllText(ours, text.ToString());
        // The replaced path is kept for Restore before the swap.
        _realPath = path;
        ai.customBuildOrdersPath = ours;
    }

    internal static void Restore(AIPlay ai)
    {
        // When no path is saved but the AI points at the merged file, the path is reset to null.
        if (_realPath == null && ai.customBuildOrdersPath != DiskCache.PathFor("ModCore", "build-orders.txt"))
            return;
        ai.customBuildOrdersPath = _realPath;
        _realPath = null;
    }
}
