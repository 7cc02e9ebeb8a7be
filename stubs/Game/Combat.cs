// Stand-in for the game's combat (namespaces DiceKingdoms.Game and DiceKingdoms): the combat phase
// and its per-tile layers (pointers at 264 buildings, 280 remains, 296 regions, 312 ground of its
// block; a layer keeps its tile array at +16, width +24, height +28, as src/WalkableRegions.cs reads
// them) and its region flood fill; the ground kinds; the combat grid that makes units; units, a
// deployment of them, and the unit stats asset (each unit's numbers at 0x10..0x40 of its block, as
// src/UnitStatsRegistry.cs reads them). Not the game's code: plain objects doing that work.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DiceKingdoms.Game;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Mathematics;
using UnityEngine;

namespace DiceKingdoms
{
    /// <summary>Units a player sends into combat.</summary>
    public class Deployment : Il2CppSystem.Object
    {
        public Player Owner;
        public Unit.Type type;

        public Deployment() { }
        public Deployment(IntPtr pointer) : base(pointer) { }
    }
}

namespace DiceKingdoms.Game
{
    public enum GroundTile
    {
        Water,
        Grass,
        Rock,
        Cliff,
    }

    public static class GroundTileExtensions
    {
        /// <summary>Whether units walk on the ground kind.</summary>
        public static bool IsPassable(this GroundTile tile) => tile is GroundTile.Grass;
    }

    /// <summary>A building's mark on a combat tile (8 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct BuildingTile
    {
        public bool occupied;
    }

    /// <summary>What a destroyed building left on a combat tile (8 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct RemainsTile
    {
        public bool present;
    }

    /// <summary>One value per tile of the combat area: the tile array at +16, width +24, height +28.</summary>
    public class TileLayer<T> : Il2CppSystem.Object where T : unmanaged
    {
        public TileLayer() { }
        public TileLayer(IntPtr pointer) : base(pointer) { }

        public TileLayer(int width, int height)
        {
            tiles = new Il2CppStructArray<T>(width * height);
            Memory.WriteInt(Pointer, 24, width);
            Memory.WriteInt(Pointer, 28, height);
        }

        public Il2CppStructArray<T> tiles
        {
            get => Memory.ReadObject<Il2CppStructArray<T>>(Pointer, 16);
            private set => Memory.WriteObject(Pointer, 16, value);
        }

        public int width => Memory.ReadInt(Pointer, 24);
        public int height => Memory.ReadInt(Pointer, 28);

        public T this[int x, int y]
        {
            get => tiles[y * width + x];
            set => tiles[y * width + x] = value;
        }
    }

    public class CombatPhase : GamePhase
    {
        private const int BuildingsOffset = 264, RemainsOffset = 280, RegionsOffset = 296, GroundOffset = 312;

        public CombatPhase() { }
        public CombatPhase(IntPtr pointer) : base(pointer) { }

        public TileLayer<BuildingTile> buildings { get => Memory.ReadObject<TileLayer<BuildingTile>>(Pointer, BuildingsOffset); set => Memory.WriteObject(Pointer, BuildingsOffset, value); }
        public TileLayer<RemainsTile> remains { get => Memory.ReadObject<TileLayer<RemainsTile>>(Pointer, RemainsOffset); set => Memory.WriteObject(Pointer, RemainsOffset, value); }
        /// <summary>Each tile's region: the (x, y) of the region's first tile, (-1, -1) where no unit walks.</summary>
        public TileLayer<int2> connectedComponents { get => Memory.ReadObject<TileLayer<int2>>(Pointer, RegionsOffset); set => Memory.WriteObject(Pointer, RegionsOffset, value); }
        public TileLayer<GroundTile> ground { get => Memory.ReadObject<TileLayer<GroundTile>>(Pointer, GroundOffset); set => Memory.WriteObject(Pointer, GroundOffset, value); }

        /// <summary>Empty layers for a combat area of this size.</summary>
        public void SetUp(int width, int height)
        {
            buildings = new TileLayer<BuildingTile>(width, height);
            remains = new TileLayer<RemainsTile>(width, height);
            connectedComponents = new TileLayer<int2>(width, height);
            ground = new TileLayer<GroundTile>(width, height);
        }

        /// <summary>
        /// Labels the tiles units can walk - passable ground, or a building, or remains - by region:
        /// tiles joined through their four neighbours share the (x, y) of the region's first tile.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ComputeConnectedComponents()
        {
            var labels = connectedComponents;
            int w = labels.width, h = labels.height;
            bool Walkable(int x, int y) => ground[x, y].IsPassable() || buildings[x, y].occupied || remains[x, y].present;
            for (int i = 0; i < w * h; i++) labels.tiles[i] = new int2(-1, -1);
            var todo = new Stack<int2>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (labels[x, y].x != -1 || !Walkable(x, y)) continue;
                    var label = new int2(x, y);
                    labels[x, y] = label;
                    todo.Push(label);
                    while (todo.Count > 0)
                    {
                        var at = todo.Pop();
                        foreach (var next in new[] { new int2(at.x + 1, at.y), new int2(at.x - 1, at.y), new int2(at.x, at.y + 1), new int2(at.x, at.y - 1) })
                        {
                            if (next.x < 0 || next.y < 0 || next.x >= w || next.y >= h) continue;
                            if (labels[next.x, next.y].x != -1 || !Walkable(next.x, next.y)) continue;
                            labels[next.x, next.y] = label;
                            todo.Push(next);
                        }
                    }
                }
        }
    }

    public class Unit : Il2CppSystem.Object
    {
        public enum Type
        {
            Swordsman,
            Spearman,
            Archer,
            Horseman,
        }

        /// <summary>The stats the unit was made with.</summary>
        public UnitStats.Stats stats;

        public Unit() { }
        public Unit(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>Every unit type's numbers.</summary>
    public class UnitStats : ScriptableObject
    {
        /// <summary>One unit type's numbers, kept in its block from 0x10 to 0x40, then its references.</summary>
        public class Stats : Il2CppSystem.Object
        {
            public Stats() { }
            public Stats(IntPtr pointer) : base(pointer) { }

            private int Get(int offset) => Memory.ReadInt(Pointer, offset);
            private void Set(int offset, int value) => Memory.WriteInt(Pointer, offset, value);

            public int attackPeriod { get => Get(0x10); set => Set(0x10, value); }
            public int attackDelay { get => Get(0x14); set => Set(0x14, value); }
            public int aggroDistance { get => Get(0x18); set => Set(0x18, value); }
            public int parryNumerator { get => Get(0x1C); set => Set(0x1C, value); }
            public int parryDenominator { get => Get(0x20); set => Set(0x20, value); }
            public int blockArrowNumerator { get => Get(0x24); set => Set(0x24, value); }
            public int blockArrowDenominator { get => Get(0x28); set => Set(0x28, value); }
            public bool hasRangedAttack { get => (Get(0x2C) & 0xFF) != 0; set => Set(0x2C, value ? 1 : 0); }
            public int range { get => Get(0x30); set => Set(0x30, value); }
            public int missNumerator { get => Get(0x38); set => Set(0x38, value); }
            public int missDenominator { get => Get(0x3C); set => Set(0x3C, value); }

            /// <summary>What killing the unit gives, one amount per resource.</summary>
            public Il2CppStructArray<int> killRewardPool
            {
                get => Memory.ReadObject<Il2CppStructArray<int>>(Pointer, 0x40);
                set => Memory.WriteObject(Pointer, 0x40, value);
            }

            public Il2CppSystem.String lore
            {
                get => Memory.ReadObject<Il2CppSystem.String>(Pointer, 0x48);
                set => Memory.WriteObject(Pointer, 0x48, value);
            }
        }

        /// <summary>By unit type.</summary>
        public Il2CppReferenceArray<Stats> stats;

        public UnitStats() { }
        public UnitStats(IntPtr pointer) : base(pointer) { }

        public Stats this[Unit.Type type]
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => stats[(int)type];
        }

        /// <summary>The game's unit stats loaded; archers shoot.</summary>
        public static UnitStats Load()
        {
            var all = Enum.GetValues<Unit.Type>().Select(type =>
            {
                int n = (int)type;
                bool ranged = type == Unit.Type.Archer;
                return new Stats
                {
                    attackPeriod = 3 + n, attackDelay = n % 2, aggroDistance = 2 + n % 3,
                    parryNumerator = 1, parryDenominator = 3 + n,
                    blockArrowNumerator = 1, blockArrowDenominator = 4,
                    hasRangedAttack = ranged, range = ranged ? 4 + n : 0,
                    missNumerator = ranged ? 1 : 0, missDenominator = ranged ? 5 : 1,
                    killRewardPool = new Il2CppStructArray<int>(new[] { 0, 0, 0, 1 }),
                    lore = "The " + type + " of the game.",
                };
            }).ToArray();
            var unitStats = new UnitStats { stats = new Il2CppReferenceArray<Stats>(all) };
            Assets.Add(unitStats);
            return unitStats;
        }
    }

    /// <summary>The combat area's units.</summary>
    public class CombatGrid : Il2CppSystem.Object
    {
        public UnitStats unitStats;

        public CombatGrid() { }
        public CombatGrid(IntPtr pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit NewUnit(Unit.Type type, Player owner, int2 position) => Make(type);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit NewUnit(Deployment deployment, int2 position) => Make(deployment.type);

        private Unit Make(Unit.Type type) => new Unit { stats = unitStats[type] };
    }
}
