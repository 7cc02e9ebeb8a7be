using System;
using System.Collections.Generic;

namespace MelsaNex.ModCore;

/// <summary>A typed lobby rule.</summary>
/// <typeparam name="T">bool / int / string / enum</typeparam>
public sealed class LobbyRule<T> : ILobbyRuleInternal, ILobbyRule
{
    /// <summary>
    /// Turns a value into the string stored in lobby data. _read is its inverse and reports false
    /// for text it cannot parse.
    /// </summary>
    private readonly Func<T, string> _write;
    private readonly Func<string, (bool ok, T value)> _read;
    private readonly Func<bool>? _visible;

    /// <summary>
    /// Meaningful only while _isFrozen is true. Otherwise Value ignores it.
    /// </summary>
    private T _frozen;
    private bool _isFrozen;
    /// <summary>
    /// The last value passed to Changed handlers. It starts at Default, so the first change is
    /// reported only if Value moves away from the default.
    /// </summary>
    private T _reported;

    // Host's local value while not in a lobby (UI testing)
    private T _local;
    private bool _hasLocal;

    private readonly string? _title;
    private readonly string? _description;
    private IReadOnlyList<string>? _choices;

    /// <summary>
    /// UI hint: how far one arrow press moves an <c>int</c> rule. Defaults to
    /// <c>1</c>; assign a larger value for rules with a wide range.
    /// </summary>
    public int Step { get; internal set; } = 1;

    internal LobbyRule(
        LobbyMod mod,
        string key, string title, T defaultValue, string? description,
        Func<bool>? visible, bool affectsSimulation,
        Func<T, string> write, Func<string, (bool ok, T value)> read)
    {
        Mod = mod;
        Key = key;
        _title = title;
        Default = defaultValue;
        _description = description;
        AffectsSimulation = affectsSimulation;
        _visible = visible;
        _write = write;
        _read = read;
        _reported = defaultValue;
        // Declaring a simulation rule is enough to mark its mod as a simulation mod, which
        // republishes the mod list.
        if (affectsSimulation) LobbyMods.MarkSimulation(mod);
    }

    public string Key { get; }
    public string Title => ModCore.Texts.Lookup(Mod?.AssemblyName, "rule." + Key + ".title", _title);
    public T Default { get; }
    public string? Description => _description != null ? ModCore.Texts.Lookup(Mod?.AssemblyName, "rule." + Key + ".description", _description) : null;
    public bool AffectsSimulation { get; }
    public string ModId => Mod.Id;
    public string ModName => Mod.Name;
    public string ModVersion => Mod.Version;
    public int Min { get; internal set; }
    public int Max { get; internal set; }

    /// <summary>Presets shown instead of the numeric slider (e.g. <c>1</c> / <c>2-3</c>).</summary>
    public IReadOnlyList<string>? Choices
    {
        get
        {
            // Each read builds a new translated list. The translation key uses the index, so
            // reordering choices moves their translations with them.
            if (_choices == null) return null;
            var list = new List<string>(_choices.Count);
            for (int i = 0; i < _choices.Count; i++)
                list.Add(ModCore.Texts.Lookup(Mod?.AssemblyName, "rule." + Key + ".choice." + i, _choices[i]));
            return list;
        }
        internal set => _choices = value;
    }

    /// <summary>What the running match actually uses for this rule.</summary>
    /// <remarks>Frozen for the match, so a hook that reads it behaves identically on every machine.</remarks>
    public T Value => _isFrozen ? _frozen : Live;

    /// <summary>What this rule will be once the next match starts. Same as <see cref="Value"/> between matches.</summary>
    public T Live
    {
        get
        {
            if (!LobbyState.InLobby)
                return _hasLocal ? _local : Default;
            string? raw = LobbyState.GetLobbyData(StorageKey);
            // Missing, empty or unparsable lobby data all read as Default, never as an error.
            if (!string.IsNullOrEmpty(raw))
            {
                var (ok, value) = _read(raw);
                if (ok) return value;
            }
            return Default;
        }
    }

    /// <summary>
    /// True if the local player may change this rule.
    ///
    /// <para>Outside a lobby there is nobody else to ask, so the player edits
    /// their own local value (used for UI testing).</para>
    /// </summary>
    public bool Editable => !LobbyState.RulesFrozen && (LobbyState.IsHost || !LobbyState.InLobby);

    /// <summary>True when the rule should be drawn (the <c>visible</c> predicate, if any).</summary>
    /// <remarks>A predicate that throws leaves the rule visible rather than losing it.</remarks>
    public bool Visible
    {
        get
        {
            try
            {
                return _visible == null || _visible();
            }
            catch (Exception ex)
            {
                CoreLog.Once("lobbyrule:visible:" + Key,
                    "lobby rule '" + Key + "': visible() failed: " + ex.Message);
                return true;
            }
        }
    }

    /// <summary>True if the live value differs from the rule's default.</summary>
    public bool IsNonDefault => !EqualityComparer<T>.Default.Equals(Live, Default);

    /// <summary>The group this rule is drawn under.</summary>
    public LobbyGroup? Group { get; private set; }

    /// <summary>Put this rule under <paramref name="group"/>, replacing whatever it was in.</summary>
    public LobbyRule<T> InGroup(LobbyGroup group)
    {
        // Re-assigning the same group raises no Groups change.
        if (ReferenceEquals(Group, group)) return this;
        Group = group;
        ModCore.Lobby.Groups.RaiseChanged();
        return this;
    }

    /// <summary>Attempts to set the rule value.</summary>
    /// <returns>False if the write is rejected (for example, rules frozen).</returns>
    public bool TrySet(T value)
    {
        if (!Editable) return false;
        // Outside a lobby the value stays on this machine and nothing is written to lobby data.
        if (!LobbyState.InLobby)
        {
            _local = value;
            _hasLocal = true;
            Reevaluate();
            return true;
        }
        // If the lobby write fails, the value and _reported stay as they were and no handler runs.
        if (!LobbyState.SetLobbyData(StorageKey, _write(value))) return false;
        Reevaluate();
        return true;
    }

    /// <summary>Invoked whenever <see cref="Value"/> changes (player, the host, a freeze, or an unfreeze).</summary>
    public event Action<T>? Changed;

    internal LobbyMod Mod { get; }
    LobbyMod ILobbyRuleInternal.Mod => Mod;

    /// <summary>
    /// A rule that fell back to its default at freeze time, or was frozen at its default, does not
    /// count as in use.
    /// </summary>
    bool ILobbyRuleInternal.InUse => AffectsSimulation && _isFrozen && !EqualityComparer<T>.Default.Equals(_frozen, Default);
    private string StorageKey => "modcore.rule." + Key;

    void ILobbyRuleInternal.Freeze()
    {
        T newValue = Live;
        _frozen = newValue;

        // A rule that affects simulation only means anything if every player
        // runs the mod. If the value is not the default and someone lacks the
        // mod, the match falls back to the default and the reason is reported.
        string? missing = AffectsSimulation && !EqualityComparer<T>.Default.Equals(newValue, Default)
            ? LobbyRuleRegistry.FirstMissing(this) : null;
        if (missing != null)
        {
            _frozen = Default;
            CoreLog.Warn($"lobby rule '{Key}' is off for this match: {missing} does not have {Mod.Name} {ModVersion}.");
        }
        _isFrozen = true;

        // Only the fallback can change Value here. Otherwise the frozen value equals the Live
        // value that Value already returned.
        if (missing != null) Reevaluate();
    }

    bool ILobbyRuleInternal.FreezeFrom(string? raw)
    {
        // A null or unparsable raw value leaves the rule's frozen state untouched and returns
        // false, so the caller picks the fallback.
        if (raw == null) return false;
        var (ok, value) = _read(raw);
        if (!ok) return false;
        _frozen = value;
        _isFrozen = true;
        Reevaluate();
        return true;
    }

    /// <summary>
    /// Between matches this serializes Live, so it always yields a string.
    /// </summary>
    string? ILobbyRuleInternal.FrozenRaw => _write(_isFrozen ? _frozen : Live);

    void ILobbyRuleInternal.Unfreeze()
    {
        // Value follows Live again, so handlers fire if the match value differed from the lobby
        // value.
        _isFrozen = false;
        Reevaluate();
    }

    void ILobbyRuleInternal.Reevaluate() => Reevaluate();

    private void Reevaluate()
    {
        T value = Value;
        // Compared with the last reported value, so repeated calls notify at most once per
        // distinct value.
        if (EqualityComparer<T>.Default.Equals(value, _reported)) return;
        _reported = value;
        // The delegate is read once. Handlers added or removed during the loop take effect on the
        // next change.
        var handlers = Changed;
        if (handlers == null) return;
        // A handler that throws must not skip the ones after it.
        foreach (Action<T> handler in handlers.GetInvocationList())
        {
            try
            {
                using (CoreLog.Slow("handler " + CoreLog.NameOf(handler))) handler(value);
            }
            catch (Exception ex) { CoreLog.Error($"lobby rule '{Key}' Changed handler failed: {ex}"); }
        }
    }
}
