namespace MelsaNex.ModCore;

/// <summary>A lobby rule of any type, as lists of rules show it.</summary>
public interface ILobbyRule
{
    string Key { get; }
    string Title { get; }
    string ModName { get; }
    string ModVersion { get; }

    /// <summary>Whether the rule changes the game itself, so every player must have it.</summary>
    bool AffectsSimulation { get; }

    /// <summary>True if the live value differs from the rule's default.</summary>
    bool IsNonDefault { get; }

    /// <summary>The group this rule is drawn under.</summary>
    LobbyGroup Group { get; }
}

/// <summary>What the core does with every rule, whatever its type: freezing it for a match and back.</summary>
internal interface ILobbyRuleInternal : ILobbyRule
{
    LobbyMod Mod { get; }

    /// <summary>Frozen for the running match at a value other than its default.</summary>
    bool InUse { get; }

    /// <summary>Keeps the live value for the match, or the default when someone lacks the rule.</summary>
    void Freeze();

    /// <summary>Keeps the host's value for the match; false when there is none to read.</summary>
    bool FreezeFrom(string raw);

    /// <summary>The kept value as it travels in lobby data.</summary>
    string FrozenRaw { get; }

    void Unfreeze();

    /// <summary>Tells the handlers if the value has changed since they were last told.</summary>
    void Reevaluate();
}
