using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using DiceKingdoms.Network;
using HarmonyLib;
using System.Text;

namespace MelsaNex.ModCore;

/// <summary>The mapping from civilisation numbers in the reserved range 5-127 to keys, and back.</summary>
/// <remarks><para>Mod civilisations are sent over the network under the number this table gives their
/// key, so every player in the lobby reads the same civilisation whatever id it has locally.</para>
/// <para>Synced through the session value. Format v1: "v1" followed by entries separated by ';' - the
/// civilisation's key, then '=', then the number: "v1&lt;key&gt;=&lt;number&gt;;&lt;key&gt;=&lt;number&gt;;".
/// Entries that do not parse are skipped.</para>
/// <para>Built-in civilisations (0-4) are not in the table and go over the network unchanged.</para></remarks>
internal static class CivilizationTable
{
    internal const string Key = "modcore.civtable";

    /// <summary>
    /// Ordinal, to match the exact-string comparison that Lookup does against Clean(civ.Key).
    /// </summary>
    private static readonly Dictionary<string, int> ByKey = new(StringComparer.Ordinal);
    private static readonly Dictionary<int, string> ByNumber = new();
    private static string _raw;
    private static bool _frozen;
    private static bool _patched;

    private static readonly Harmony Patches = new("MelsaNex.ModCore.civtable");

    /// <summary>Whether any mapping with numbers has been read in this lobby.</summary>
    public static bool Active => ByKey.Count > 0;

    public static void Install()
    {
        if (_patched) return;
        _patched = true;
        try
        {
            Patches.PatchAll(typeof(WritePatch));
            Patches.PatchAll(typeof(ReadPatch));
            Patches.PatchAll(typeof(VarWritePatch));
            Patches.PatchAll(typeof(VarReadPatch));
        }
        catch (Exception ex) { CoreLog.Error($"civilization table patches failed: {ex}"); }
    }

    /// <summary>Reads the mapping off the session value; a value without the v1 prefix leaves the
    /// table empty. Nothing changes while frozen or when the value is the same.</summary>
    public static void Read(string raw)
    {
        // An unchanged value is not parsed again. While frozen, the mapping a game started with
        // stays put.
        if (_frozen || raw == _raw) return;
        // Remembered before the prefix check, so an invalid value is not parsed again either.
        _raw = raw;
        ByKey.Clear();
        ByNumber.Clear();

        // An empty table makes Active false, and all ids then cross the wire unchanged.
        if (string.IsNullOrEmpty(raw) || !raw.StartsWith("v1", StringComparison.Ordinal)) return;

        // Take what parses; a duplicate key or number keeps the first entry.
        foreach (var entry in raw[2..].Split(';'))
        {
            // The last '=' splits the entry, and "=7" with an empty key is rejected. In
            // "v1a=7;b=9;" the trailing empty entry has no '=' and is skipped.
            var at = entry.LastIndexOf('=');
            if (at <= 0 || !int.TryParse(entry[(at + 1)..], out int n)
                || n < CivilizationRegistry.FirstId || n > CivilizationRegistry.LastId) continue;
            var key = entry[..at];
            // The first entry wins, so no key has two numbers and no number has two keys.
            if (ByKey.ContainsKey(key) || ByNumber.ContainsKey(n)) continue;
            ByKey[key] = n;
            ByNumber[n] = key;
        }

        CoreLog.Trace($"civilization table: {ByKey.Count} entr{(ByKey.Count == 1 ? "y" : "ies")}");
    }

    /// <summary>The table as the lobby value should read: the existing entries, with this computer's
    /// civilisations added where they are missing. A new entry takes its civilisation's id, or the next
    /// free number after it; when none is free the civilisation is left out.</summary>
    public static string Build(string existing)
    {
        // While frozen, Read ignores existing and the frozen mapping is built on.
        Read(existing);
        // A copy, so the live table changes only when the built value comes back through Read.
        var map = new Dictionary<string, int>(ByKey, StringComparer.Ordinal);
        var taken = new HashSet<int>(ByNumber.Keys);

        foreach (var civ in CivilizationRegistry.All)
        {
            var key = Clean(civ.Key);
            // Keys already in the table keep their numbers, so someone joining does not move
            // anyone's number.
            if (map.ContainsKey(key)) continue;
            int n = civ.Id;
            // Starts at the local id and walks at most 123 steps, wrapping 127 to 5. For example,
            // id 126 with 126 and 127 taken gets 5.
            for (int tries = 0; taken.Contains(n) && tries <= CivilizationRegistry.LastId - CivilizationRegistry.FirstId; tries++)
                n = n == CivilizationRegistry.LastId ? CivilizationRegistry.FirstId : n + 1;
            if (taken.Contains(n))
            {
                CoreLog.Warn($"civilization table is full: '{civ.Name}' cannot be played in this lobby.");
                continue;
            }
            map[key] = n;
            taken.Add(n);
        }

        var sb = new StringBuilder("v1");
        foreach (var e in map) sb.Append(e.Key).Append('=').Append(e.Value).Append(';');
        return sb.ToString();
    }

    /// <summary>Keeps the mapping from being replaced by the value changing under a game.</summary>
    public static void Freeze() => _frozen = true;
    public static void Unfreeze() => _frozen = false;

    /// <summary>Forgets the mapping (the main menu, another lobby).</summary>
    public static void Clear()
    {
        // Clearing also unfreezes, so the next lobby's value is read.
        _frozen = false;
        _raw = null;
        ByKey.Clear();
        ByNumber.Clear();
    }

    // ';' ends an entry and '=' splits one; neither can be left in a key.
    // ',' and '@' are replaced as well.
    internal static string Clean(string key) => (key ?? "").Replace(';', '_').Replace('=', '_').Replace(',', '_').Replace('@', '_');

    /// <summary>The number the table gives a civilisation's key; -1 if it has none.</summary>
    public static int NumberOf(ModCivilization civ) => civ != null && ByKey.TryGetValue(Clean(civ.Key), out var n) ? n : -1;

    /// <summary>What goes on the wire for a local civilization id: built-ins unchanged, a mods
    /// civilisation its table number, or the built-in it resembles when the table lacks it;
    /// 0 for an id this computer does not know.</summary>
    public static int ToWire(int local)
    {
        // Built-ins, and every id while the table is inactive, pass unchanged.
        if (!Active || local < CivilizationRegistry.FirstId) return local;
        var civ = CivilizationRegistry.Find(local);
        if (civ == null) return 0;
        int n = NumberOf(civ);
        // A civilisation the table lacks goes out as the built-in it resembles, so other players
        // see that one.
        return n < 0 ? civ.SkinsLike : n;
    }

    /// <summary>The local civilization id for a wire number; Europe (0) for a number this computer
    /// does not have.</summary>
    public static int FromWire(int wire)
    {
        int local = Lookup(wire);
        if (local >= 0) return local;
        CoreLog.Once("civtable:unknown:" + wire,
            $"civilization number {wire} from the network is not a civilization this computer has; shown as Europe.");
        return 0;
    }

    /// <summary>The civilization id a wire number names on this computer: -1 for a number no mod named
    /// here.</summary>
    public static int Lookup(int wire)
    {
        // Built-ins and inactive tables pass through. A table number whose key no local
        // civilisation has gives -1.
        if (!Active || wire < CivilizationRegistry.FirstId) return wire;
        if (ByNumber.TryGetValue(wire, out var key))
            foreach (var civ in CivilizationRegistry.All)
                if (Clean(civ.Key) == key) return civ.Id;
        return -1;
    }

    /// <summary>The table number for one of this computer's civilisations; -1 when the table lacks it.
    /// Built-ins and unknown ids come back unchanged.</summary>
    public static int Number(int local)
    {
        if (!Active || local < CivilizationRegistry.FirstId) return local;
        var civ = CivilizationRegistry.Find(local);
        // Unlike ToWire, an id the registry lacks comes back as it is, not as 0.
        return civ != null ? NumberOf(civ) : local;
    }

    // -- the game's serializer ----------------------------------------------------------------------

    /// <summary>Puts the wire number on the skins for the duration of the serialisation.</summary>
    private static void SwapOut(PlayerSkins skins, ref int state)
    {
        // -1 means there is nothing to restore. Civilisation values are never negative here, so
        // SwapBack can tell the two apart.
        state = -1;
        if (skins == null || !Active) return;
        int local = (int)skins.civilization, n = ToWire(local);
        if (n == local) return;
        state = local;
        // The caller's object is changed in place for the write. The postfix puts the local id
        // back, so it keeps that id afterwards.
        skins.civilization = (Civilization)n;
    }

    private static void SwapBack(PlayerSkins skins, int state)
    {
        if (skins != null && state >= 0) skins.civilization = (Civilization)state;
    }

    /// <summary>Maps the civilization number read off the wire onto this computer's id.</summary>
    private static void Translate(PlayerSkinsSerialization serializer, ref PlayerSkins result)
    {
        if (result == null || !Active) return;
        int n = (int)result.civilization;
        int local = FromWire(n);
        if (local == n) return;
        // A new PlayerSkins with the local id replaces the result. It takes the serializer's own
        // skinRegistry.
        result = new PlayerSkins((Civilization)local, serializer.skinRegistry);
    }

    [HarmonyPatch(typeof(PlayerSkinsSerialization), nameof(PlayerSkinsSerialization.WritePlayerSkins))]
    private static class WritePatch
    {
        /// <summary>
        /// __1 is the method's second argument. __state carries the original id from prefix to
        /// postfix.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(PlayerSkins __1, ref int __state)
        {
            try { SwapOut(__1, ref __state); }
            catch (Exception ex) { CoreLog.Once("civtable:w", "civilization table (write): " + ex.Message); }
        }
        /// <summary>
        /// SwapBack does nothing when the prefix changed nothing or threw before swapping.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(PlayerSkins __1, int __state) => SwapBack(__1, __state);
    }

    [HarmonyPatch(typeof(PlayerSkinsSerialization), nameof(PlayerSkinsSerialization.ReadPlayerSkins))]
    private static class ReadPatch
    {
        [HarmonyPostfix]
        public static void Postfix(PlayerSkinsSerialization __instance, ref PlayerSkins __result)
        {
            try { Translate(__instance, ref __result); }
            catch (Exception ex) { CoreLog.Once("civtable:r", "civilization table (read): " + ex.Message); }
        }
    }

    // The var serializer's encode/decode lambdas carry skins too, so they are mapped the same way.
    [HarmonyPatch(typeof(PlayerSkinsSerialization), nameof(PlayerSkinsSerialization._OnEnable_b__5_0))]
    private static class VarWritePatch
    {
        [HarmonyPrefix]
        public static void Prefix(PlayerSkins __1, ref int __state)
        {
            try { SwapOut(__1, ref __state); }
            catch (Exception ex) { CoreLog.Once("civtable:vw", "civilization table (var write): " + ex.Message); }
        }
        [HarmonyPostfix]
        public static void Postfix(PlayerSkins __1, int __state) => SwapBack(__1, __state);
    }

    [HarmonyPatch(typeof(PlayerSkinsSerialization), nameof(PlayerSkinsSerialization._OnEnable_b__5_1))]
    private static class VarReadPatch
    {
        [HarmonyPostfix]
        public static void Postfix(PlayerSkinsSerialization __instance, ref PlayerSkins __result)
        {
            try { Translate(__instance, ref __result); }
            catch (Exception ex) { CoreLog.Once("civtable:vr", "civilization table (var read): " + ex.Message); }
        }
    }
}
