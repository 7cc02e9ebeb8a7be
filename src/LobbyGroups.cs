using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaNex.ModCore;

/// <summary>A bucket rules are drawn under in the lobby settings.</summary>
public sealed class LobbyGroup
{
    internal LobbyGroup(string key, string title, int order, int? civilization)
    {
        Key = key;
        _title = title;
        Order = order;
        Civilization = civilization;
    }

    public string Key { get; }

    /// <summary>
    /// A registered civilization's display name, the game's own name for one
    /// of its five civilizations, or the group's translated title.
    /// </summary>
    public string Title
    {
        get
        {
            // Order of precedence: a registered civilization, then the game's own five (0–4), then
            // the translated group title.
            if (Civilization is int civ)
            {
                if (CivilizationRegistry.Find(civ) is { } def) return def.DisplayName;
                if (civ is >= 0 and <= (int)DiceKingdoms.Interface.Civilization.Mongols)
                {
                    string name = ((DiceKingdoms.Interface.Civilization)civ).ToString();
                    // Before the language system is ready the enum name is prettified instead, for
                    // example "FOO_BAR" becomes "Foo Bar".
                    return TextLanguage.Ready ? ModCore.Texts.Game("civilization." + name + ".name", Pretty(name)) : Pretty(name);
                }
            }
            // Strip "mod." so the lookup key is group.<key>.title either way.
            string key = Key.StartsWith("mod.", StringComparison.Ordinal) ? Key[4..] : Key;
            return ModCore.Texts.LookupAny("group." + key + ".title", _title);
        }
    }

    private readonly string _title;

    public int Order { get; }

    /// <summary>Set for civilization groups.</summary>
    public int? Civilization { get; }

    /// <summary>Whether the group is drawn collapsed at first.</summary>
    public bool StartsCollapsed { get; set; } = true;

    /// <summary>The rules drawn under this bucket.</summary>
    /// <remarks>Built on every call, so no list is held while the rules change.</remarks>
    public IReadOnlyList<ILobbyRule> Rules =>
        LobbyRuleRegistry.All.Where(r => ReferenceEquals(r.Group, this)).ToList();

    private static string Pretty(string enumName) =>
        string.Join(" ", enumName.Split('_').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
}

/// <summary>The groups this lobby's rules have claimed, named by key.</summary>
internal static class LobbyGroupRegistry
{
    public static LobbyGroup Get(string key, string title, int order, int? civilization)
    {
        // The first caller's title, order and civilization are kept. Later calls with the same key
        // ignore theirs.
        if (Items.TryGetValue(key, out var g)) return g;
        g = new LobbyGroup(key, title, order, civilization);
        Items[key] = g;
        // A group coming into existence adds a bucket, so mounted UI needs
        // to re-shelve.
        ModCore.Lobby.Groups.RaiseChanged();
        return g;
    }

    /// <summary>The group for one civilization; the game's five sort before any other.</summary>
    public static LobbyGroup ForCivilization(int civ) =>
        Get("civilization." + civ, "Civilization " + civ, civ is >= 0 and <= (int)DiceKingdoms.Interface.Civilization.Mongols ? 100 + civ : 200 + civ, civ);

    public static IReadOnlyList<LobbyGroup> All =>
        Items.Values.OrderBy(g => g.Order).ThenBy(g => g.Key, StringComparer.Ordinal).ToList();

    // Insertion order is not kept: every reader sorts.
    private static readonly Dictionary<string, LobbyGroup> Items = new();
}
