/*
 * Drives the game's own GameState and Player components through a match and checks what ModCore's
 * static Match, Players and Messages views report. NewGame adds a GameState to a fresh object,
 * whose Awake is where ModCore starts listening, and seats players built by Seat. Close resets to
 * the lobby and destroys seats and game at once, so the next test starts with no match running.
 * Handlers are added before the game runs and removed in finally, since the events are static.
 */
using DiceKingdoms.Game;
using DiceKingdoms.Generated;
using DiceKingdoms.Interface;
using MelsaNex.ModCore;
using UnityEngine;
using Xunit;
using static MelsaNex.ModCore.ModCore;

namespace ModCore.Tests;

public class MatchTests
{
    // A game state woken as the game wakes one (ModCore listens from Awake).
    private static GameState NewGame(params Player[] seats)
    {
        _ = Host.Plugin;
        var game = new GameObject("MatchTests game").AddComponent<GameState>();
        foreach (var seat in seats) game.Players.Add(seat);
        return game;
    }

    /// <summary>
    /// Seats that share an owner id belong to the same client, which is how a human and a bot are
    /// put on one owner below.
    /// </summary>
    private static Player Seat(string name, ulong id, bool ai = false, Player.AIState state = null)
    {
        var seat = new GameObject("MatchTests " + name).AddComponent<Player>();
        (seat.UserName, seat.InitialOwnerId, seat.IsAI) = (name, id, ai);
        seat.aiState = state;
        return seat;
    }

    /// <summary>
    /// Both values are nullable so that an unset setting can be tested apart from a set one.
    /// </summary>
    private static Player.AIState Ai(int? difficulty, int? strategy) => new() { Difficulty = difficulty, Strategy = strategy };

    // Back to the lobby, and the game gone.
    private static void Close(GameState game)
    {
        game.FullReset();
        // Null seats are skipped, because PlayersReadEachSeat seats a null on purpose.
        foreach (var seat in game.Players) if (seat != null) UnityEngine.Object.DestroyImmediate(seat.gameObject);
        UnityEngine.Object.DestroyImmediate(game.gameObject);
    }

    // The game's match runs; phase and turn follow it and every event reaches its handlers
    // once, in order, a throwing handler not stopping the next one.
    [Fact]
    public void AMatchFollowsTheGame()
    {
        var game = NewGame(Seat("One", 1));
        var seen = new List<string>();
        Action On(string what) => () => seen.Add(what);
        Action<MatchPhase> OnPhase(string what) => phase => seen.Add(what + " " + phase);
        Action boom = () => throw new InvalidOperationException();
        Action<MatchPhase> phaseBoom = _ => boom();
        Action spawned = On("spawned"), started = On("started"), over = On("over"), rejoined = On("rejoined"),
            reset = On("reset"), ended = On("ended");
        Action<MatchPhase> entered = OnPhase("entered"), synced = OnPhase("synced");
        // boom and phaseBoom are added before the handlers that record. Their labels still appear,
        // so a throwing handler is only logged and does not stop the next one.
        Match.IslandsSpawned += spawned; Match.Started += boom; Match.Started += started;
        Match.PhaseEntered += phaseBoom; Match.PhaseEntered += entered; Match.PhaseSynced += synced;
        Match.GameOver += over; Match.Rejoined += rejoined; Match.Reset += reset; Match.Ended += ended;
        try
        {
            game.SpawnIslands();
            game.StartGame();
            Assert.True(Match.Running);
            // Game phases in order map to MatchPhase 1 to 6. The turn stays 1 through the win
            // phase, and entering the start phase again makes it 2.
            var phases = new[] { game.startPhase, game.harvestPhase, game.disastersPhase, game.buildPhase, game.combatPhase, game.winPhase };
            for (int i = 0; i < phases.Length; i++)
            {
                game.EnterPhase(phases[i]);
                Assert.Equal((MatchPhase)(i + 1), Match.Phase);
                Assert.Equal(1, Match.Turn);
            }
            game.EnterPhase(game.startPhase);
            Assert.Equal(2, Match.Turn);
            // The synced handler receives Start, the phase Match already holds, not the build
            // phase passed to SyncPhase.
            game.SyncPhase(game.buildPhase);
            game.Rejoin();
            // EndGame raises GameOver but leaves Running true. Only FullReset ends the match,
            // setting phase and turn to None and 0; the handlers see over, then ended, then reset.
            game.EndGame();
            Assert.True(Match.Running);
            game.FullReset();
            Assert.False(Match.Running);
            Assert.Equal((MatchPhase.None, 0), (Match.Phase, Match.Turn));
            Assert.Equal(new[] { "spawned", "started", "entered Start", "entered Harvest", "entered Disasters", "entered Build",
                "entered Combat", "entered Win", "entered Start", "synced Start", "rejoined", "over", "ended", "reset" }, seen);
            Assert.True(Host.Logged("Match.Started handler failed") && Host.Logged("Match.PhaseEntered handler failed"));
        }
        finally
        {
            Match.IslandsSpawned -= spawned; Match.Started -= boom; Match.Started -= started;
            Match.PhaseEntered -= phaseBoom; Match.PhaseEntered -= entered; Match.PhaseSynced -= synced;
            Match.GameOver -= over; Match.Rejoined -= rejoined; Match.Reset -= reset; Match.Ended -= ended;
            Close(game);
        }
    }

    // A game state woken again is not listened to twice; a new one ends a match left running.
    [Fact]
    public void ANewGameStateEndsAMatchLeftRunning()
    {
        var first = NewGame();
        GameState second = null;
        int entered = 0, ended = 0;
        Action<MatchPhase> onEntered = _ => entered++;
        Action onEnded = () => ended++;
        Match.PhaseEntered += onEntered;
        Match.Ended += onEnded;
        try
        {
            first.StartGame();
            // Waking the same state again must not add a second listener: one phase entry counts
            // 1, not 2.
            first.Awake();
            first.EnterPhase(first.startPhase);
            Assert.Equal(1, entered);
            // Waking a new game state ends the match the first left running: Ended fires once and
            // phase and turn return to None and 0.
            second = NewGame();
            Assert.False(Match.Running);
            Assert.Equal((1, MatchPhase.None, 0), (ended, Match.Phase, Match.Turn));
        }
        finally
        {
            Match.PhaseEntered -= onEntered;
            Match.Ended -= onEnded;
            if (second != null) Close(second);
            Close(first);
        }
    }

    // Solo counts humans; training and settings come from the game, with fallbacks when it is gone.
    [Fact]
    public void SoloTrainingAndSettingsReadTheGame()
    {
        // Both seats have owner 11 and one is a bot, so there is a single human owner and the
        // match is solo; adding owner 12 ends that.
        var game = NewGame(Seat("Human", 11), Seat("Bot", 11, ai: true));
        try
        {
            Assert.True(Match.IsSolo);
            game.Players.Add(Seat("Other", 12));
            Assert.False(Match.IsSolo);
            game.IsTraining = true;
            game.LobbySettings.timerSpeed.Value = DiceKingdoms.Game.MatchTimerSpeed.Slow;
            game.LobbySettings.Teams = true;
            Assert.True(Match.IsTraining);
            // The game's timer value is mapped onto ModCore's own MatchTimerSpeed enum.
            Assert.Equal(MelsaNex.ModCore.MatchTimerSpeed.Slow, Match.Settings.TimerSpeed);
            Assert.True(Match.Settings.Teams && !Match.Settings.WonderVictory);
        }
        finally { Close(game); }
        // With the game closed, the fallbacks apply: solo, not training, Fast timer, no teams.
        Assert.Equal((true, false, MelsaNex.ModCore.MatchTimerSpeed.Fast, false), (Match.IsSolo, Match.IsTraining, Match.Settings.TimerSpeed, Match.Settings.Teams));
    }

    // Each seat as the game keeps it; the host is the human seat of the game's owner.
    [Fact]
    public void PlayersReadEachSeat()
    {
        // Bot and host share owner 21 and OwnerClientId is 21, so only the human seat of that
        // owner is the host. The null seat is left out of Players.All.
        var bot = Seat("Bot", 21, ai: true, state: Ai(4, 1));
        var host = Seat("Host", 21);
        var guest = Seat("Guest", 22);
        host.skins.Value = new PlayerSkins(Civilization.Viking, null);
        var yellow = new Color(0.9f, 0.8f, 0.1f);
        host.Color = new PlayerColor { Index = 3, Name = "Yellow", Color = yellow };
        host.Team = new Team { Index = 1 };
        (guest.IsDefeated, guest.IsConnected) = (true, false);
        var game = NewGame(bot, null, host, guest);
        game.OwnerClientId = 21;
        var local = Player.LocalPlayer;
        Player.LocalPlayer = guest;
        game.SpawnIslands();
        try
        {
            Assert.Equal(new[] { "Bot", "Host", "Guest" }, Players.All.Select(p => p.Name));
            Assert.Equal(("Guest", "Guest"), (Players.Local.Name, Players.Find(22).Name));
            Assert.Null(Players.Find(99));
            var h = Players.Host;
            Assert.Equal(("Host", 21ul, false, true, false), (h.Name, h.Id, h.IsAI, h.IsHost, h.IsLocal));
            // The civilization comes back as a number and a name from the seat's skins. The guest
            // has no skins and gets -1 and "".
            Assert.Equal((2, "Viking", 3, "Yellow", yellow, 1), (h.Civilization, h.CivilizationName, h.ColorIndex, h.ColorName, h.Color, h.Team));
            Assert.Same(host.Island ?? throw new Exception("no island"), h.Island);
            Assert.Equal((false, true, (AiDifficulty?)null), (h.IsDefeated, h.IsConnected, h.Difficulty));
            var g = Players.Local;
            Assert.Equal((false, true, true, false, -1, ""), (g.IsHost, g.IsLocal, g.IsDefeated, g.IsConnected, g.Civilization, g.CivilizationName));
            var b = Players.All[0];
            // Ai(4, 1) on an AI seat reads as Expert and Fixed.
            Assert.Equal((true, false, AiDifficulty.Expert, AiStrategy.Fixed), (b.IsAI, b.IsHost, b.Difficulty, b.Strategy));
        }
        finally
        {
            Player.LocalPlayer = local;
            Close(game);
        }
    }

    // The AI settings are read only for an AI seat whose state has them set and in range.
    [Fact]
    public void AiSettingsNeedASetInRangeState()
    {
        // Null settings are expected for the human with a state, the AI without one, the unset AI,
        // and the AI at 6, which is out of range and logged. Ai(5, 0) still reads as Master and
        // Random, and Ai(4, null) reads as a difficulty alone.
        var game = NewGame(Seat("Human", 31, state: Ai(2, 0)), Seat("None", 31, ai: true),
            Seat("Unset", 31, ai: true, state: Ai(null, null)), Seat("Odd", 31, ai: true, state: Ai(6, 2)),
            Seat("Edge", 31, ai: true, state: Ai(5, 0)), Seat("Half", 31, ai: true, state: Ai(4, null)));
        try
        {
            var seats = Players.All;
            Assert.All(seats.Take(4), seat => Assert.Equal((null, null), (seat.Difficulty, seat.Strategy)));
            Assert.True(Host.Logged("the AI state has an unexpected value (6)"));
            Assert.Equal((AiDifficulty.Master, AiStrategy.Random), (seats[4].Difficulty, seats[4].Strategy));
            // Each setting has a flag of its own.
            Assert.Equal((AiDifficulty.Expert, (AiStrategy?)null), (seats[5].Difficulty, seats[5].Strategy));
        }
        finally { Close(game); }
    }

    // On the host a line (wording and a player, braces kept as written) reaches the game's
    // log, on a client none; the local player says a chat line, not a blank one, and with no local
    // player nothing is said.
    [Fact]
    public void MessagesReachTheLogOnTheHostAndTheChat()
    {
        var me = Seat("Me", 41);
        var game = NewGame(me);
        var local = Player.LocalPlayer;
        Player.LocalPlayer = me;
        try
        {
            // While the log is not the server's, Post returns false and logs why. Once IsServer is
            // set, lines are appended with the player's name filled in and "{0}" left as written.
            Assert.False(Messages.Post("MatchTests client line"));
            Assert.True(Host.Logged("only the host can add log lines"));
            game.log.IsServer = true;
            Assert.True(Messages.Post(new GameText().Player(Players.Local).Text(" built {0}")));
            Assert.True(Messages.Post("Round two"));
            Assert.Equal(new[] { "Me built {0}", "Round two" }, game.log.messages.Select(m => m.Render()));
            Assert.True(Messages.Chat("gg"));
            // A blank chat line is refused, and with no local player Chat returns false and says
            // nothing.
            Assert.False(Messages.Chat("  "));
            Assert.Equal(new[] { "gg" }, me.chat);
            Player.LocalPlayer = null;
            Assert.False(Messages.Chat("hello"));
        }
        finally
        {
            Player.LocalPlayer = local;
            Close(game);
        }
    }
}
