// Stand-in for the game's match (namespace DiceKingdoms.Game): GameState, which wakes, spawns the
// islands, starts the match, enters its phases (start, harvest, disasters, build, combat, win) and
// counts turns, resets, approves joining clients and raises its events; the lobby settings the host
// chooses; and the game log. Not the game's code: plain objects doing that work.
using System.Runtime.CompilerServices;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MLAPI.NetworkVariable;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public enum MatchTimerSpeed
    {
        Slow = 2,
    }

    /// <summary>The rules the host sets in the lobby.</summary>
    public class LobbySettings : Il2CppSystem.Object
    {
        public NetworkVariable<MatchTimerSpeed> timerSpeed = new();
        public bool MultiMeteor;
        public bool Teams;
        public bool WonderVictory;

        public LobbySettings() { }
        public LobbySettings(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The match log; only the server adds to it.</summary>
    public class GameLog : Il2CppSystem.Object
    {
        public bool IsServer;
        public readonly List<StructuredText> messages = new();

        public GameLog() { }
        public GameLog(IntPtr pointer) : base(pointer) { }

        public void AddMessage(StructuredText message)
        {
            if (IsServer) messages.Add(message);
        }
    }

    /// <summary>One phase of a turn.</summary>
    public class GamePhase : Il2CppSystem.Object
    {
        public GamePhase() { }
        public GamePhase(IntPtr pointer) : base(pointer) { }
    }

    // How a run plays a match on this stand-in:
    //   var game = new GameObject("Game").AddComponent<GameState>();  // Awake: ModCore listens to it
    //   game.Players.Add(player); game.OwnerClientId = hostId; game.log.IsServer = true (on the host);
    //   game.SpawnIslands();                        // rules freeze, IslandsSpawned
    //   game.StartGame();                           // Match.Running, Started
    //   game.EnterPhase(game.startPhase); ...       // Phase, Turn (the start phase counts a turn)
    //   game.EndGame();                             // GameOver (the match still runs)
    //   game.FullReset();                           // the match ends: Reset, Ended, rules unfreeze
    //   Object.DestroyImmediate(game.gameObject);   // ModCore then sees no game (Destroy: after the frame)
    // A new GameState waking also ends a match left running.
    public class GameState : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Player> Players = new();
        public ulong OwnerClientId;
        public bool IsTraining;
        public bool GameStarted;
        public GameLog log;
        public LobbySettings LobbySettings;
        public GamePhase startPhase, harvestPhase, disastersPhase, buildPhase, winPhase;
        public CombatPhase combatPhase;
        public Il2CppSystem.Action onIslandSpawned, onStartGame, onEnterPhase, onSyncPhase, onEndGame, onRejoin;
        /// <summary>The clients approved to join, in order.</summary>
        public readonly List<ulong> approvedClients = new();

        public GameState() { }
        public GameState(IntPtr pointer) : base(pointer) { }

        /// <summary>The phase the turn is in; null before the first.</summary>
        public GamePhase TurnPhase { get; private set; }
        public int TurnCounter { get; private set; }

        /// <summary>Sets up the log, the lobby settings and the phases.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            log ??= new GameLog();
            LobbySettings ??= new LobbySettings();
            startPhase ??= new GamePhase();
            harvestPhase ??= new GamePhase();
            disastersPhase ??= new GamePhase();
            buildPhase ??= new GamePhase();
            combatPhase ??= new CombatPhase();
            winPhase ??= new GamePhase();
        }

        /// <summary>Gives every player without one an island of their own, then says so.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnIslands()
        {
            foreach (var player in Players)
            {
                if (player == null || player.Island != null) continue;
                var host = new GameObject("Island of " + player.UserName);
                var island = host.AddComponent<Island>();
                island.owner = player;
                island.statistics.technologies = UnityEngine.Resources.FindObjectsOfTypeAll<Technologies>().FirstOrDefault();
                island.grid = host.AddComponent<IslandGrid>();
                island.grid.island = island;
                player.Island = island;
            }
            onIslandSpawned?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame()
        {
            GameStarted = true;
            TurnCounter = 0;
            TurnPhase = null;
            onStartGame?.Invoke();
        }

        /// <summary>The turn moves into a phase; the start phase begins a new turn.</summary>
        public void EnterPhase(GamePhase phase)
        {
            if (phase == startPhase) TurnCounter++;
            TurnPhase = phase;
            onEnterPhase?.Invoke();
        }

        /// <summary>A client learns the phase the server is in.</summary>
        public void SyncPhase(GamePhase phase)
        {
            TurnPhase = phase;
            onSyncPhase?.Invoke();
        }

        public void EndGame()
        {
            TurnPhase = winPhase;
            onEndGame?.Invoke();
        }

        /// <summary>This player is back in the match after losing the connection.</summary>
        public void Rejoin() => onRejoin?.Invoke();

        /// <summary>Back to the lobby: the match, its turn and its islands are gone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FullReset()
        {
            GameStarted = false;
            TurnPhase = null;
            TurnCounter = 0;
            foreach (var player in Players)
            {
                if (player?.Island == null) continue;
                UnityEngine.Object.Destroy(player.Island.gameObject);
                player.Island = null;
            }
        }

        /// <summary>The server's answer to a client asking to join: every client but id 0 (no client) is let in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool _StartNetworking_b__69_5(Il2CppStructArray<byte> connectionData, ulong clientId)
        {
            if (clientId == 0) return false;
            approvedClients.Add(clientId);
            return true;
        }
    }
}
