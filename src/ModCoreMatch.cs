/*
 * Exposes the running match's state and eight events. Their backing delegates are private so that
 * every subscription calls Core.Ensure first, and the internal Raise methods call each handler on
 * its own, timing it and logging failures. Messages adds a line to the game's log (host only) or
 * chats as the local player; errors turn into one-time log lines and a false result. Players
 * builds fresh MatchPlayer wrappers from the game's player list on every read, and Host and Find
 * scan that list. TrySetCivilization checks host-only and pre-start conditions before replacing a
 * player's skins.
 */
using System;
using System.Collections.Generic;

namespace MelsaNex.ModCore;

public static partial class ModCore
{
    /// <summary>The running match: its phase, turn and events.</summary>
    public static class Match
    {
        private static Action _islandsSpawned;
        private static Action _started;
        private static Action<MatchPhase> _phaseEntered;
        private static Action<MatchPhase> _phaseSynced;
        private static Action _gameOver;
        private static Action _rejoined;
        private static Action _reset;
        private static Action _ended;

        public static bool Running { get { Core.Ensure(); return LobbyState.MatchRunning; } }
        public static MatchPhase Phase { get { Core.Ensure(); return MatchState.Phase; } }
        public static int Turn { get { Core.Ensure(); return MatchState.Turn; } }

        public static bool IsTraining
        {
            get {
                Core.Ensure();
                try {
                    var game = MatchState.Game;
                    // Any exception while reading the game counts as not training, as does having
                    // no game.
                    return game != null && game.IsTraining;
                } catch {
                    return false;
                }
            }
        }

        /// <summary>Fewer than two human players.</summary>
        public static bool IsSolo
        {
            get {
                Core.Ensure();
                int humans = 0;
                // With no game, the player list is empty and the count is 0, so IsSolo is true
                // outside a match too; one human with AI players is also solo.
                foreach (var p in Players.All) if (!p.IsAI) humans++;
                return humans < 2;
            }
        }

        /// <summary>
        /// Each event's add runs Core.Ensure, and remove only unsubscribes.
        /// </summary>
        public static event Action IslandsSpawned { add { Core.Ensure(); _islandsSpawned += value; } remove { _islandsSpawned -= value; } }
        public static event Action Started { add { Core.Ensure(); _started += value; } remove { _started -= value; } }
        public static event Action<MatchPhase> PhaseEntered { add { Core.Ensure(); _phaseEntered += value; } remove { _phaseEntered -= value; } }
        public static event Action<MatchPhase> PhaseSynced { add { Core.Ensure(); _phaseSynced += value; } remove { _phaseSynced -= value; } }
        public static event Action GameOver { add { Core.Ensure(); _gameOver += value; } remove { _gameOver -= value; } }
        public static event Action Rejoined { add { Core.Ensure(); _rejoined += value; } remove { _rejoined -= value; } }
        public static event Action Reset { add { Core.Ensure(); _reset += value; } remove { _reset -= value; } }
        public static event Action Ended { add { Core.Ensure(); _ended += value; } remove { _ended -= value; } }

        internal static void RaiseIslandsSpawned() => Raise(_islandsSpawned, "Match.IslandsSpawned");
        internal static void RaiseStarted() => Raise(_started, "Match.Started");
        internal static void RaisePhaseEntered(MatchPhase phase) => Raise(_phaseEntered, phase, "Match.PhaseEntered");
        internal static void RaisePhaseSynced(MatchPhase phase) => Raise(_phaseSynced, phase, "Match.PhaseSynced");
        internal static void RaiseGameOver() => Raise(_gameOver, "Match.GameOver");
        internal static void RaiseRejoined() => Raise(_rejoined, "Match.Rejoined");
        internal static void RaiseReset() => Raise(_reset, "Match.Reset");
        internal static void RaiseEnded() => Raise(_ended, "Match.Ended");

        private static void Raise(Action handler, string what)
        {
            if (handler == null) return;
            // Handlers run one by one inside CoreLog.Slow; a failure is logged with the event's
            // name and the next handler still runs.
            foreach (var h in handler.GetInvocationList()) {
                try { using (CoreLog.Slow("handler " + CoreLog.NameOf(h))) ((Action)h)(); }
                catch (Exception e) { CoreLog.Error(what + " handler failed: " + e); }
            }
        }

        private static void Raise(Action<MatchPhase> handler, MatchPhase phase, string what)
        {
            if (handler == null) return;
            foreach (var h in handler.GetInvocationList()) {
                try { using (CoreLog.Slow("handler " + CoreLog.NameOf(h))) ((Action<MatchPhase>)h)(phase); }
                catch (Exception e) { CoreLog.Error(what + " handler failed: " + e); }
            }
        }

        /// <summary>
        /// Created once with the class and shared by every reader.
        /// </summary>
        public static MatchSettings Settings { get; } = new MatchSettings();
    }

    /// <summary>Lines in the game's log and the chat.</summary>
    public static class Messages
    {
        /// <summary>Adds a line to the game's log (host only).</summary>
        public static bool Post(GameText text)
        {
            Core.Ensure();
            if (text == null) return false;
            try {
                var game = MatchState.Game;
                var log = game != null ? game.log : null;
                if (log == null) return false;
                // A client cannot add log lines; the warning is logged once under a fixed key, as
                // is the failure below.
                if (!log.IsServer) {
                    CoreLog.Once("messages:post-client", "Messages.Post: only the host can add log lines (this machine is a client)");
                    return false;
                }
                log.AddMessage(text.ToGame());
                return true;
            } catch (Exception e) {
                CoreLog.Once("messages:post", "Messages.Post failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A plain string is wrapped as a GameText holding just that text.
        /// </summary>
        public static bool Post(string text) => Post(new GameText().Text(text));

        /// <summary>Sends a chat line as the local player.</summary>
        public static bool Chat(string text)
        {
            Core.Ensure();
            // Empty or whitespace text is not sent.
            if (string.IsNullOrWhiteSpace(text)) return false;
            try {
                var player = DiceKingdoms.Game.Player.LocalPlayer;
                if (player == null) return false;
                player.Chat(text);
                return true;
            } catch (Exception e) {
                CoreLog.Once("messages:chat", "Messages.Chat failed: " + e.Message);
                return false;
            }
        }
    }

    /// <summary>The match's players.</summary>
    public static class Players
    {
        public static IReadOnlyList<MatchPlayer> All
        {
            get {
                Core.Ensure();
                // A new list on every read, so callers can keep it; it is empty when there is no
                // game or the read fails.
                var list = new List<MatchPlayer>();
                try {
                    var game = MatchState.Game;
                    var players = game != null ? game.Players : null;
                    if (players is null) return list;
                    for (int i = 0; i < players.Count; i++) {
                        var player = players[i];
                        // Null entries in the game's list are skipped, so indexes here may differ
                        // from the game's.
                        if (player != null) list.Add(new MatchPlayer(player));
                    }
                } catch (Exception e) {
                    CoreLog.Once("players:all", "players: could not read the game's player list: " + e.Message);
                }
                return list;
            }
        }

        public static MatchPlayer Local
        {
            get {
                Core.Ensure();
                try {
                    var player = DiceKingdoms.Game.Player.LocalPlayer;
                    return player != null ? new MatchPlayer(player) : null;
                } catch {
                    return null;
                }
            }
        }

        public static MatchPlayer Host
        {
            get {
                // Reads All anew on each access and returns the first player marked as host, or
                // null.
                foreach (var p in All) if (p.IsHost) return p;
                return null;
            }
        }

        public static MatchPlayer Find(ulong id)
        {
            // Returns the first player whose Id matches, or null when there is none.
            foreach (var p in All) if (p.Id == id) return p;
            return null;
        }

        /// <summary>The host changes a player's civilization before the match starts.</summary>
        public static bool TrySetCivilization(MatchPlayer player, int civilization, out string why)
        {
            Core.Ensure();
            // why stays null on success and holds the reason on every false result.
            why = null;
            try {
                var game = player?.Game;
                if (game == null) { why = "no such player"; return false; }
                // The checks run in order: a known player, host-only, match not started, player
                // not ready; the first one that fails gives the reason.
                if (!game.IsServer) { why = "only the host can change civilizations"; return false; }
                if (LobbyState.MatchRunning) { why = "the match has started"; return false; }
                if (game.StartGameReady) { why = "the player is already ready"; return false; }
                // Built-in ids 0..Mongols use their own skins; a mod civilization borrows
                // SkinsLike. For example, mod civilization 7 with SkinsLike 2 gets skins built for
                // 2, and the civilization field is then set to 7.
                int skinsCivilization = civilization;
                if (civilization < 0 || civilization > (int)DiceKingdoms.Interface.Civilization.Mongols) {
                    var civ = CivilizationRegistry.Find(civilization);
                    if (civ == null) { why = "civilization " + civilization + " is not known"; return false; }
                    // The everyone-has-it check applies only while in a lobby.
                    if (LobbyState.InLobby && !LobbyState.EveryoneHasCivilization(civ)) {
                        why = "'" + civ.Name + "' is not installed for everybody in the lobby";
                        return false;
                    }
                    skinsCivilization = civ.SkinsLike;
                }
                var skins = new DiceKingdoms.Game.PlayerSkins((DiceKingdoms.Interface.Civilization)skinsCivilization, game.skinRegistry);
                skins.civilization = (DiceKingdoms.Interface.Civilization)civilization;
                game.skins.Value = skins;
                return true;
            } catch (Exception e) {
                // An exception's message becomes the reason, and the call returns false.
                why = e.Message;
                return false;
            }
        }
    }
}
