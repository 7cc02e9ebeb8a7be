// Stand-in for the game's players (namespace DiceKingdoms.Game): a seat in the match with its name,
// owner, colour, team, island and skins (a network variable), its AI state (kept in its block at
// 0xD0, its two optional settings each a flag ahead of its value: difficulty 0x38/0x3C, strategy
// 0x40/0x44), its inventory of unlocked civilizations and the castle click that cycles them;
// PlayerSkins, a civilization's looks; and the player colours. Also MLAPI's NetworkVariable, the
// synced value the game keeps skins in. Not the game's code: plain objects doing that work.
using System.Runtime.CompilerServices;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MLAPI.NetworkVariable;
using UnityEngine;

namespace MLAPI.NetworkVariable
{
    /// <summary>A value the network keeps in sync; here a plain value.</summary>
    public class NetworkVariable<T> : Il2CppSystem.Object
    {
        private T _value;

        public NetworkVariable() { }
        public NetworkVariable(IntPtr pointer) : base(pointer) { }

        public T Value
        {
            get => (Self as NetworkVariable<T> ?? this)._value;
            set => (Self as NetworkVariable<T> ?? this)._value = value;
        }
    }
}

namespace DiceKingdoms.Game
{
    public class Team : Il2CppSystem.Object
    {
        public int Index;

        public Team() { }
        public Team(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The civilizations a player has unlocked, in the game's order.</summary>
    public class PlayerInventory : Il2CppSystem.Object
    {
        public Il2CppStructArray<Civilization> UnlockedCivilizations;

        public PlayerInventory() { }
        public PlayerInventory(IntPtr pointer) : base(pointer) { }
    }

    public class Player : MonoBehaviour
    {
        private const int AIStateOffset = 0xD0;

        /// <summary>The computer's settings for an AI seat.</summary>
        public class AIState : Il2CppSystem.Object
        {
            // Opt<AiDifficulty>, then Opt<AIStrategySelection>: each a flag, then 4-byte aligned its value.
            private const int DifficultyOffset = 0x3C, StrategyOffset = 0x44;

            public enum AIStrategy
            {
                MILITARY,
                ECONOMY,
            }

            public AIState() { }
            public AIState(IntPtr pointer) : base(pointer) { }

            /// <summary>Null when the setting is unset.</summary>
            public int? Difficulty { set => Set(DifficultyOffset, value); }
            public int? Strategy { set => Set(StrategyOffset, value); }

            private void Set(int offset, int? value)
            {
                Memory.WriteInt(Pointer, offset - 4, value.HasValue ? 1 : 0);
                Memory.WriteInt(Pointer, offset, value ?? 0);
            }
        }

        public static Player LocalPlayer { get; set; }

        public ulong InitialOwnerId;
        public string UserName;
        public bool IsAI;
        public bool IsServer;
        public bool IsDefeated;
        public bool IsConnected = true;
        public PlayerColor Color;
        public Team Team;
        public Island Island;
        public GameState GameState;
        public PlayerInventory Inventory;
        public SkinRegistry skinRegistry;
        public NetworkVariable<PlayerSkins> skins = new();
        public NetworkVariable<bool> startGameReady = new();
        public readonly List<string> chat = new();

        public Player() { }
        public Player(IntPtr pointer) : base(pointer) { }

        public PlayerSkins Skins => skins?.Value;
        public bool StartGameReady => startGameReady != null && startGameReady.Value;

        public AIState aiState
        {
            get => Memory.ReadObject<AIState>(Pointer, AIStateOffset);
            set => Memory.WriteObject(Pointer, AIStateOffset, value);
        }

        /// <summary>A chat line from this player.</summary>
        public void Chat(string text) => chat.Add(text);

        /// <summary>
        /// The castle click: on the server, before the game starts, the skins move to the next
        /// unlocked civilization, from the last back to the first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NextCivilization()
        {
            var unlocked = Inventory?.UnlockedCivilizations;
            if (!IsServer || (GameState != null && GameState.GameStarted) || unlocked == null || unlocked.Length == 0) return;
            int at = Skins == null ? -1 : Array.IndexOf(unlocked.ToArray(), Skins.civilization);
            skins.Value = new PlayerSkins(unlocked[(at + 1) % unlocked.Length], skinRegistry);
        }
    }

    /// <summary>A player's looks: their civilization's prefabs, from the skin registry.</summary>
    public class PlayerSkins : Il2CppSystem.Object
    {
        public Civilization civilization;
        public SkinRegistry skinRegistry;

        public PlayerSkins() { }
        public PlayerSkins(IntPtr pointer) : base(pointer) { }

        public PlayerSkins(Civilization civilization, SkinRegistry skinRegistry)
        {
            this.skinRegistry = skinRegistry;
            Civilization = civilization;
        }

        public Civilization Civilization
        {
            get => civilization;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => civilization = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerSkins Clone() => new PlayerSkins(civilization, skinRegistry);

        // Each lookup reads the civilization as it is at the call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BuildingVisual GetBuildingVisualPrefab(BuildingType buildingType) =>
            buildingType == null ? null : skinRegistry?.GetBuildingVisual(civilization, buildingType.name);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnitVisual GetUnitVisualPrefab(Unit.Type unitType) => skinRegistry?.GetUnitVisual(civilization, unitType);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NatureVisualHub GetNatureVisualHubPrefab(NatureTile natureTile) => skinRegistry?.GetNatureVisualHub(civilization, natureTile);

        /// <summary>An inner cliff (a hill inside the island) looks like the civilization's mountain.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NatureVisualHub GetInnerCliffVisualHubPrefab() => skinRegistry?.GetNatureVisualHub(civilization, NatureTile.Mountain);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ShipVisual GetShipVisualPrefab() => skinRegistry?.GetShipVisual(civilization);
    }

    public class PlayerColor : Il2CppSystem.Object
    {
        public int Index;
        public string Name;
        public Color Color;
        /// <summary>The palette a player's models are drawn with.</summary>
        public Texture2D CustomColorPalette;

        public PlayerColor() { }
        public PlayerColor(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The player colours asset: names and colours, made into PlayerColors by Init.</summary>
    public class PlayerColors : ScriptableObject
    {
        public string[] names;
        public Color[] colors;
        public Il2CppReferenceArray<PlayerColor> Colors;

        public PlayerColors() { }
        public PlayerColors(IntPtr pointer) : base(pointer) { }

        /// <summary>One colour per entry, with a one-pixel palette of it.</summary>
        public void Init()
        {
            int n = Math.Min(names?.Length ?? 0, colors?.Length ?? 0);
            var list = new PlayerColor[n];
            for (int i = 0; i < n; i++)
            {
                var palette = new Texture2D(1, 1) { name = "palette " + names[i] };
                palette.SetPixel(0, 0, colors[i]);
                palette.Apply();
                list[i] = new PlayerColor { Index = i, Name = names[i], Color = colors[i], CustomColorPalette = palette };
            }
            Colors = new Il2CppReferenceArray<PlayerColor>(list);
        }

        /// <summary>The game's twelve player colours loaded (Colors is made by Init, on first use).</summary>
        public static PlayerColors Load()
        {
            var colours = new PlayerColors
            {
                names = new[] { "Red", "Blue", "Green", "Yellow", "Purple", "Orange", "Cyan", "Pink", "Brown", "White", "Black", "Teal" },
                colors = new[]
                {
                    new Color(0.8f, 0.1f, 0.1f), new Color(0.1f, 0.2f, 0.8f), new Color(0.1f, 0.6f, 0.2f), new Color(0.9f, 0.8f, 0.1f),
                    new Color(0.5f, 0.1f, 0.6f), new Color(0.9f, 0.5f, 0.1f), new Color(0.1f, 0.8f, 0.8f), new Color(0.9f, 0.5f, 0.7f),
                    new Color(0.5f, 0.3f, 0.1f), new Color(0.95f, 0.95f, 0.95f), new Color(0.1f, 0.1f, 0.1f), new Color(0.1f, 0.5f, 0.5f),
                },
            };
            Assets.Add(colours);
            return colours;
        }
    }
}
