using DiceKingdoms.Game;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Collections.Generic;

namespace MelsaNex.ModCore;

// Keeps which phase and turn the match is in, written to fields so they cost nothing
// to read from a hot path.
internal static class MatchState
{
    public static MatchPhase Phase { get; private set; }
    public static int Turn { get; private set; }
    private static nint _attachedTo;
    private static bool _installed;

    public static GameState Game => _game != null ? _game : null;
    private static GameState _game;

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        try { new Harmony("MelsaNex.ModCore.match").PatchAll(typeof(AwakePatch)); }
        catch (Exception e) { CoreLog.Error("match hooks failed: " + e); }
    }

    // Listens to the events a new GameState raises, once per game state.
    private static void Attach(GameState gs)
    {
        // Compared by native pointer, so a second Awake on the same object adds no second set of
        // handlers. A new GameState attaches again.
        if (gs == null || gs.Pointer == _attachedTo) return;
        // Don't let a leftover match flag leak into the next one, if that game
        // stopped without raising its end.
        if (LobbyState.MatchRunning || LobbyState.RulesFrozen)
        {
            CoreLog.Info("match: new game state while a match was marked running; ending it");
            LobbyState.MatchEnded();
        }
        // The leftover match is ended before the new state is recorded and phase and turn are
        // reset.
        _attachedTo = gs.Pointer;
        _game = gs;
        Phase = MatchPhase.None;
        Turn = 0;
        // Each handler is chained onto whatever the game already had, so the game's own listeners
        // still run.
        gs.onIslandSpawned = Add(gs.onIslandSpawned, () => ModCore.Match.RaiseIslandsSpawned());
        gs.onStartGame = Add(gs.onStartGame, () => LobbyState.MatchStarted());
        gs.onEnterPhase = Add(gs.onEnterPhase, () => OnEnterPhase(gs));
        // This passes the phase last set by OnEnterPhase. It does not read it again.
        gs.onSyncPhase = Add(gs.onSyncPhase, () => ModCore.Match.RaisePhaseSynced(Phase));
        gs.onEndGame = Add(gs.onEndGame, () => ModCore.Match.RaiseGameOver());
        gs.onRejoin = Add(gs.onRejoin, () => ModCore.Match.RaiseRejoined());
        CoreLog.Info("match: listening to the game's match events");
    }

    // Forgets the phase and turn of the last match.
    public static void Clear()
    {
        Phase = MatchPhase.None;
        Turn = 0;
    }

    // Everything the phase hook needs, in one go: a mod that subscribes to phases but
    // not to Turn still finds Turn set when its callback runs.
    private static void OnEnterPhase(GameState gs)
    {
        Phase = Read(gs);
        // If TurnCounter throws, Turn keeps its earlier value.
        try { Turn = gs.TurnCounter; } catch { }
        CoreLog.Trace("match: turn " + Turn + ", phase " + Phase);
        ModCore.Match.RaisePhaseEntered(Phase);
    }

    // Which phase begins, from TurnPhase itself.
    private static MatchPhase Read(GameState gs)
    {
        // The native objects are compared, not the managed wrappers. A phase not in this list
        // reads as None.
        nint current = PtrOf(gs.TurnPhase);
        if (current == nint.Zero) return MatchPhase.None;
        if (current == PtrOf(gs.startPhase)) return MatchPhase.Start;
        if (current == PtrOf(gs.harvestPhase)) return MatchPhase.Harvest;
        if (current == PtrOf(gs.disastersPhase)) return MatchPhase.Disasters;
        if (current == PtrOf(gs.buildPhase)) return MatchPhase.Build;
        if (current == PtrOf(gs.combatPhase)) return MatchPhase.Combat;
        if (current == PtrOf(gs.winPhase)) return MatchPhase.Win;
        return MatchPhase.None;
    }

    private static nint PtrOf(Il2CppObjectBase o) => o != null ? o.Pointer : nint.Zero;

    // The managed delegates and their IL2CPP counterparts, kept alive for as long as the
    // game may call them.
    private static readonly List<object> Keep = new();

    [HarmonyPatch(typeof(GameState), "Awake")]
    private static class AwakePatch
    {
        [HarmonyPostfix]
        public static void Postfix(GameState __instance)
        {
            try { Attach(__instance); }
            catch (Exception e) { CoreLog.Once("match:attach", "match: could not listen to the game's events: " + e); }
        }
    }

    // Adds a handler to the game's event rather than replacing it, the same as
    // Delegate.Combine does for `+=` in managed code.
    private static Il2CppSystem.Action Add(Il2CppSystem.Action existing, Action handler)
    {
        // Each handler is wrapped on its own, and the log key uses its method name, so each
        // failing handler is logged once.
        Action wrapped = () => { try { handler(); } catch (Exception e) { CoreLog.Once("match:handler:" + handler.Method.Name, "match: event handler failed: " + e); } };
        Il2CppSystem.Action native = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(wrapped);
        // Each Attach adds twelve entries here, two for each of the six events. The list is never
        // cleared.
        Keep.Add(wrapped);
        Keep.Add(native);
        Il2CppSystem.Delegate combined = Il2CppSystem.Delegate.Combine(existing, native);
        // Combine gives null only when both are null, so this falls back to the new delegate
        // alone.
        return combined != null ? combined.Cast<Il2CppSystem.Action>() : native;
    }
}
