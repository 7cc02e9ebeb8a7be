// Stand-in for the game's buildings (namespace DiceKingdoms.Game): the building types and their
// names, the list of types the game loads, placed buildings and their ids, and BuildData, an island's
// building rules (what it may build and afford, placing walls in bulk, and its actions - a repair -
// handled by the game's native DoAction). Not the game's code: plain objects doing that work. A
// building type keeps its numbers in its block at the offsets src/GameBalance.cs reads.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP.Hook;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Mathematics;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public enum BuildingTypeName
    {
        Castle,
        House,
        Farm,
        Sawmill,
        Quarry,
        Mine,
        Market,
        Barracks,
        Wall,
        GuardTower,
        StoneTower,
        Temple,
    }

    /// <summary>An amount of each resource, as the game lays it out: eight ints.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ResourceSet
    {
        public int food, wood, stone, gold, hammer, culture, military, disaster;

        public ResourceSet(int food, int wood, int stone, int gold, int hammer = 0, int culture = 0, int military = 0, int disaster = 0)
        {
            this.food = food; this.wood = wood; this.stone = stone; this.gold = gold;
            this.hammer = hammer; this.culture = culture; this.military = military; this.disaster = disaster;
        }

        public int[] All => new[] { food, wood, stone, gold, hammer, culture, military, disaster };

        public static ResourceSet From(int[] v) => new(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7]);

        /// <summary>Whether this much pays for the cost, resource by resource.</summary>
        public bool Covers(ResourceSet cost)
        {
            int[] have = All, need = cost.All;
            for (int i = 0; i < have.Length; i++)
                if (have[i] < need[i]) return false;
            return true;
        }

        public static ResourceSet operator *(ResourceSet r, int n) => From(r.All.Select(v => v * n).ToArray());

        public static ResourceSet operator -(ResourceSet a, ResourceSet b)
        {
            int[] x = a.All, y = b.All;
            return From(x.Select((v, i) => v - y[i]).ToArray());
        }
    }

    /// <summary>A kind of building and its numbers, kept in its block.</summary>
    public class BuildingType : ScriptableObject
    {
        public const int NameOffset = 16, CostOffset = 20, StorageOffset = 52, PillageOffset = 84, RemainsOffset = 116,
            HealthOffset = 148, TierOffset = 152, IsTowerOffset = 156, TowerRangeOffset = 160, TowerPeriodOffset = 164;

        public BuildingType() { }
        public BuildingType(IntPtr pointer) : base(pointer) { }

        public new BuildingTypeName name
        {
            get => (BuildingTypeName)Memory.ReadInt(Pointer, NameOffset);
            set => Memory.WriteInt(Pointer, NameOffset, (int)value);
        }

        public ResourceSet cost { get => Read(CostOffset); set => Write(CostOffset, value); }
        public ResourceSet storageCapacity { get => Read(StorageOffset); set => Write(StorageOffset, value); }
        public ResourceSet pillageReward { get => Read(PillageOffset); set => Write(PillageOffset, value); }
        public ResourceSet remainsReward { get => Read(RemainsOffset); set => Write(RemainsOffset, value); }
        public int health { get => Memory.ReadInt(Pointer, HealthOffset); set => Memory.WriteInt(Pointer, HealthOffset, value); }
        public int tier { get => Memory.ReadInt(Pointer, TierOffset); set => Memory.WriteInt(Pointer, TierOffset, value); }
        public bool isTower { get => (Memory.ReadInt(Pointer, IsTowerOffset) & 0xFF) != 0; set => Memory.WriteInt(Pointer, IsTowerOffset, value ? 1 : 0); }
        public int towerRange { get => Memory.ReadInt(Pointer, TowerRangeOffset); set => Memory.WriteInt(Pointer, TowerRangeOffset, value); }
        public int towerPeriod { get => Memory.ReadInt(Pointer, TowerPeriodOffset); set => Memory.WriteInt(Pointer, TowerPeriodOffset, value); }

        private unsafe ResourceSet Read(int offset) => *(ResourceSet*)((byte*)Pointer + offset);
        private unsafe void Write(int offset, ResourceSet value) => *(ResourceSet*)((byte*)Pointer + offset) = value;
    }

    /// <summary>Every building type of the game, as its assets list them.</summary>
    public class BuildingTypes : ScriptableObject
    {
        public Il2CppReferenceArray<BuildingType> Types;

        public BuildingTypes() { }
        public BuildingTypes(IntPtr pointer) : base(pointer) { }

        public BuildingType Get(BuildingTypeName name) => Types?.FirstOrDefault(t => t != null && t.name == name);

        /// <summary>The game's building types loaded: one asset per name, with its numbers.</summary>
        public static BuildingTypes Load()
        {
            var all = new List<BuildingType>();
            foreach (var name in Enum.GetValues<BuildingTypeName>())
            {
                int n = (int)name;
                bool tower = name is BuildingTypeName.GuardTower or BuildingTypeName.StoneTower;
                var type = new BuildingType
                {
                    name = name,
                    cost = new ResourceSet(0, 2 + n % 3, 1 + n % 2, n / 4),
                    storageCapacity = new ResourceSet(5, 5, 5, 5),
                    pillageReward = new ResourceSet(0, 1, 1, n % 2),
                    remainsReward = new ResourceSet(0, 1, 0, 0),
                    health = 10 + 2 * n,
                    tier = name == BuildingTypeName.StoneTower ? 2 : 1,
                    isTower = tower,
                    towerRange = tower ? 3 + n % 2 : 0,
                    towerPeriod = tower ? 4 : 0,
                };
                Assets.Add(type);
                all.Add(type);
            }
            var types = new BuildingTypes { Types = new Il2CppReferenceArray<BuildingType>(all.ToArray()) };
            Assets.Add(types);
            return types;
        }
    }

    /// <summary>A building placed on an island.</summary>
    public class Building : Il2CppSystem.Object
    {
        /// <summary>A building's number on its island, 32 bits.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Id
        {
            public int value;

            public Id(int value) { this.value = value; }
        }

        public BuildingType type;
        public Id id;
        public int2 position;
        public int health;

        public Building() { }
        public Building(IntPtr pointer) : base(pointer) { }
    }

    public enum BuildActionType
    {
        Repair = 0,
    }

    /// <summary>An action on the island's buildings, as the game lays it out: its type at 0, the building at 12.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct BuildAction
    {
        [FieldOffset(0)] public BuildActionType type;
        [FieldOffset(12)] public Building.Id buildingId;
    }

    /// <summary>An island's building rules and actions.</summary>
    public class BuildData : Il2CppSystem.Object
    {
        // The island is kept in the block, so a view made from the pointer (new BuildData(ptr)) sees it.
        private const int IslandOffset = 16;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate byte DoActionFn(IntPtr self, IntPtr action, IntPtr method);

        // The game's own DoAction, behind a native function pointer that a detour can redirect.
        private static readonly DoActionFn NativeDoAction = DoActionNative;
        private static readonly IntPtr NativeMethodInfoPtr_DoAction_Public_Boolean_BuildAction_0 =
            NativeFunctions.MethodInfo(NativeDoAction);

        public BuildData() { }
        public BuildData(IntPtr pointer) : base(pointer) { }

        public Island Island
        {
            get => Memory.ReadObject<Island>(Pointer, IslandOffset);
            set => Memory.WriteObject(Pointer, IslandOffset, value);
        }

        private ResourceSet Stock => Island?.statistics?.resources ?? default;

        /// <summary>Whether the island may build this type: it is the game's and the island can pay.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanBuildType(BuildingType type) => type != null && Island != null && Stock.Covers(type.cost);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAfford(BuildingType type) => type != null && Stock.Covers(type.cost);

        /// <summary>Whether the island can pay for count buildings of the type (walls are placed in bulk).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAffordBulk(BuildingType type, int count) => type != null && Stock.Covers(type.cost * Math.Max(1, count));

        /// <summary>Places the buildings on the island and pays for them; false when it cannot pay.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PlaceBuildingBulk(Il2CppReferenceArray<Building> buildings)
        {
            var island = Island;
            if (island?.grid == null || buildings == null || buildings.Length == 0) return false;
            var type = buildings[0].type;
            if (type == null || !Stock.Covers(type.cost * buildings.Length)) return false;
            foreach (var building in buildings)
            {
                island.statistics.resources -= building.type.cost;
                island.grid.AddBuilding(building);
            }
            return true;
        }

        /// <summary>Repairs a building: the action goes through the game's action handler.</summary>
        public bool RepairBuilding(Building.Id buildingId) =>
            DoAction(new BuildAction { type = BuildActionType.Repair, buildingId = buildingId });

        public unsafe bool DoAction(BuildAction action) =>
            NativeFunctions.Get<DoActionFn>(NativeMethodInfoPtr_DoAction_Public_Boolean_BuildAction_0)
                (Pointer, (IntPtr)(&action), NativeMethodInfoPtr_DoAction_Public_Boolean_BuildAction_0) != 0;

        // The game's handler: a repair gives the building its type's full health back.
        private static unsafe byte DoActionNative(IntPtr self, IntPtr action, IntPtr method)
        {
            var data = Il2CppObjectBase.ObjectAt(self) as BuildData ?? new BuildData(self);
            var a = *(BuildAction*)action;
            if (a.type != BuildActionType.Repair) return 0;
            var building = data.Island?.grid?.Buildings?.FirstOrDefault(b => b.id.Equals(a.buildingId));
            if (building?.type == null) return 0;
            building.health = building.type.health;
            return 1;
        }
    }
}
