using System;
using System.Reflection;
using BepInEx;
using DiceKingdoms.Game;
using DiceKingdoms.Generated;
using MelsaNex.ModCore.Tools;
using Fivemid.Platform.Steam;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

namespace MelsaNex.ModCore;

// One seat in the match, as mods see it. Every value is read through `Try` and answers
// "" or -1 or null rather than throwing, also for a player the game has destroyed. The
// AI's settings, which the game keeps in no field of its own, are read from memory and
// left out if that layout looks changed.
public sealed class MatchPlayer
{
    // Where the player keeps its AI state.
    const int AiField = 0xD0;

    // The AI state's nullable `Opt<AiDifficulty>` and `Opt<AIStrategySelection>` arrive
    // in the same block, one setting after another, in declaration order and padded to
    // their alignment, with the `Opt`'s flag ahead of the value: difficulty's flag at 0x38
    // and value at 0x3C, strategy's flag at 0x40 and value at 0x44. OptHasValue is how far
    // each flag stands ahead of its value.
    const int OptHasValue = 4;
    const int DifficultyOffset = 0x3C;
    const int StrategyOffset = 0x44;

    /// <summary>
    /// A null player gives a seat with IsValid false, and every read returns its fallback.
    /// </summary>
    internal MatchPlayer(Player player) => Game = player;

    public Player Game { get; }
    public bool IsValid => Game != null;

    // The seat's owner id as the game keeps it.
    public ulong Id => Try(() => Game.InitialOwnerId, 0ul);

    /// <summary>
    /// The `?? ""` also covers a UserName that is null.
    /// </summary>
    public string Name => Try(() => Game.UserName, "") ?? "";

    // Whether the seat is played by the computer.
    public bool IsAI => Try(() => Game.IsAI, false);

    // Whether this is the local player's seat.
    public bool IsLocal => Try(() => LocalPlayer());

    bool LocalPlayer()
    {
        var local = Player.LocalPlayer;
        // Compared by native pointer, not by wrapper.
        return local != null && local.Pointer == Game.Pointer;
    }

    public bool IsHost => Try(() =>
    {
        GameState state = MatchState.Game;
        // An AI seat is never the host. The host is the seat whose initial owner is the game
        // state's owner client.
        return state != null && !Game.IsAI && Game.InitialOwnerId == state.OwnerClientId;
    }, false);

    // The AI's difficulty and strategy, or null for a human seat or where the value
    // cannot be read.
    public AiDifficulty? Difficulty
    {
        // Difficulty is accepted from 0 to 5 and strategy from 0 to 1. Anything outside gives
        // null.
        get => ReadAi(DifficultyOffset, 0, 5, out int value) ? (AiDifficulty?)value : null;
    }
    public AiStrategy? Strategy
    {
        get => ReadAi(StrategyOffset, 0, 1, out int value) ? (AiStrategy?)value : null;
    }

    // Reads a nullable AI setting from the player's AI state and says whether it was
    // there and in range, refusing to look at a layout that no longer matches - a wrong
    // number presented as a difficulty is worse than none.
    bool ReadAi(int offset, int min, int max, out int value)
    {
        value = 0;
        try
        {
            // Human seats return before any memory is read.
            if (Game == null || !Game.IsAI) return false;
            nint ai = Mem.ReadPtr(Mem.PtrOf(Game), AiField);
            // Only the low byte of the setting's own flag is tested. Zero means the setting is unset.
            if (ai == nint.Zero || (Mem.ReadInt(ai, offset - OptHasValue) & 0xFF) == 0) return false;
            value = Mem.ReadInt(ai, offset);
            if (value < min || value > max)
            {
                CoreLog.Once("players:ai-layout", "players: the AI state has an unexpected value (" + value + "), the game's layout may have changed; AI difficulty/strategy are not reported");
                return false;
            }
            return true;
        }
        catch { return false; }
    }

    // The seat's civilization: 0 Europe, 1 Middle East, 2 Viking, 3 Ancient, 4 Maya, and
    // whatever number a mod gave to its own. -1 where it cannot be read.
    public int Civilization => Try(() => (int)Game.Skins.Civilization, -1);

    static readonly string[] BuiltInCivilizations = { "Europe", "Middle East", "Viking", "Ancient", "Maya" };

    // The civilization's name: a built-in one's from the list above, a mod's the one it
    // was registered with, and "" for an unknown number.
    public string CivilizationName
    {
        get
        {
            int civ = Civilization;
            // Numbers 0 to 4 are built in, so 2 gives "Viking". Any other number goes to the
            // registry.
            if (civ >= 0 && civ < BuiltInCivilizations.Length) return BuiltInCivilizations[civ];
            ModCivilization registered = CivilizationRegistry.Find(civ);
            return registered == null ? "" : registered.Name;
        }
    }

    // The colour the seat plays with.
    public int ColorIndex => Try(() => Game.Color.Index, -1);
    public string ColorName => Try(() => Game.Color.Name, "") ?? "";
    public Color Color => Try(() => Game.Color.Color, Color.white);

    public int Team => Try(() => Game.Team.Index, -1);

    public Island Island => Try(() => Game.Island);
    public bool IsDefeated => Try(() => Game.IsDefeated);
    public bool IsConnected => Try(() => Game.IsConnected);

    T Try<T>(Func<T> read, T fallback = default)
    {
        // A seat with no player returns the fallback without calling read.
        if (Game == null) return fallback;
        try { return read(); }
        catch { return fallback; }
    }

    public override string ToString() => Name + " (" + (IsAI ? "AI" : "human") + ", " + CivilizationName + ", " + ColorName + ")";
}
