// Stand-in for the game's technologies (namespace DiceKingdoms.Game): technology names, a technology
// and its cost (kept in its block at 20, as src/GameBalance.cs reads it), the upgrades that replace
// one building type by another, the civilizations' tech trees, the Technologies asset holding all of
// them, and Statistics, an island's learnt technologies and resources. Not the game's code: plain
// objects doing that work.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DiceKingdoms.Interface;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public enum TechnologyName
    {
        Agriculture,
        Forestry,
        Masonry,
        Trade,
        Warfare,
        Archery,
        Fortification,
        UpgradeGuardTower,
        Unlock_Mongols,
    }

    /// <summary>A technology: its name at 16 and its cost at 20 of its block.</summary>
    public class Technology : ScriptableObject
    {
        public const int NameOffset = 16, CostOffset = 20;

        public Technology() { }
        public Technology(IntPtr pointer) : base(pointer) { }

        public new TechnologyName name
        {
            get => (TechnologyName)Memory.ReadInt(Pointer, NameOffset);
            set => Memory.WriteInt(Pointer, NameOffset, (int)value);
        }

        public unsafe ResourceSet cost
        {
            get => *(ResourceSet*)((byte*)Pointer + CostOffset);
            set => *(ResourceSet*)((byte*)Pointer + CostOffset) = value;
        }
    }

    /// <summary>A technology that upgrades every building of one type to another.</summary>
    public class ReplaceBuildings : Technology
    {
        public BuildingTypeName baseBuildingType;
        public BuildingTypeName upgradedBuildingType;

        public ReplaceBuildings() { }
        public ReplaceBuildings(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>A place in a tech tree: its technology and those it follows (one of them must be learnt first).</summary>
    public class TechTreeSlot : Il2CppSystem.Object
    {
        public TechnologyName technology;
        public Il2CppStructArray<TechnologyName> dependencies;

        public TechTreeSlot() { }
        public TechTreeSlot(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>A civilization's tech tree.</summary>
    public class TechTree : ScriptableObject
    {
        public Il2CppReferenceArray<TechTreeSlot> slots;
        /// <summary>The technologies the slots name.</summary>
        public Technologies technologies;

        public TechTree() { }
        public TechTree(IntPtr pointer) : base(pointer) { }

        /// <summary>The technologies that lead to this one in the tree; empty for a root.</summary>
        public Il2CppReferenceArray<Technology> GetDependencies(Technology technology)
        {
            var slot = slots?.FirstOrDefault(s => s != null && technology != null && s.technology == technology.name);
            var names = slot?.dependencies?.ToArray() ?? Array.Empty<TechnologyName>();
            return new Il2CppReferenceArray<Technology>(names.Select(n => technologies?.Get(n)).Where(t => t != null).ToArray());
        }

        /// <summary>A copy has slots of its own, so editing it leaves the original tree as it was.</summary>
        protected override void CopyStateFrom(UnityEngine.Object original, IReadOnlyDictionary<UnityEngine.Object, UnityEngine.Object> clones)
        {
            base.CopyStateFrom(original, clones);
            if (slots == null) return;
            slots = new Il2CppReferenceArray<TechTreeSlot>(slots.Select(s => s == null ? null : new TechTreeSlot
            {
                technology = s.technology,
                dependencies = s.dependencies == null ? null : new Il2CppStructArray<TechnologyName>(s.dependencies.ToArray()),
            }).ToArray());
        }
    }

    /// <summary>Every technology of the game and each civilization's tree.</summary>
    public class Technologies : ScriptableObject
    {
        public Il2CppReferenceArray<Technology> Values;
        public Technology upgradeGuardTower;
        /// <summary>The trees, by civilization number.</summary>
        public Il2CppReferenceArray<TechTree> trees;

        public Technologies() { }
        public Technologies(IntPtr pointer) : base(pointer) { }

        public Technology Get(TechnologyName name) => Values?.FirstOrDefault(t => t != null && t.name == name);

        // Each technology and the ones it follows, for the game's trees.
        private static readonly (TechnologyName, TechnologyName[])[] Tree =
        {
            (TechnologyName.Agriculture, new TechnologyName[0]),
            (TechnologyName.Warfare, new TechnologyName[0]),
            (TechnologyName.Forestry, new[] { TechnologyName.Agriculture }),
            (TechnologyName.Masonry, new[] { TechnologyName.Agriculture }),
            (TechnologyName.Trade, new[] { TechnologyName.Forestry }),
            (TechnologyName.Archery, new[] { TechnologyName.Warfare }),
            (TechnologyName.Fortification, new[] { TechnologyName.Warfare, TechnologyName.Masonry }),
            (TechnologyName.UpgradeGuardTower, new[] { TechnologyName.Fortification }),
        };

        /// <summary>
        /// The game's technologies loaded: one asset each (the guard tower upgrade replaces guard
        /// towers by stone towers), and a tree for each of the five civilizations; the last one's
        /// also holds Unlock_Mongols.
        /// </summary>
        public static Technologies Load()
        {
            var all = new List<Technology>();
            foreach (var name in Enum.GetValues<TechnologyName>())
            {
                var technology = name == TechnologyName.UpgradeGuardTower
                    ? new ReplaceBuildings { baseBuildingType = BuildingTypeName.GuardTower, upgradedBuildingType = BuildingTypeName.StoneTower }
                    : new Technology();
                technology.name = name;
                technology.cost = new ResourceSet(0, 0, 0, 1 + (int)name % 3, 0, 2 + (int)name % 4);
                Assets.Add(technology);
                all.Add(technology);
            }
            var technologies = new Technologies { Values = new Il2CppReferenceArray<Technology>(all.ToArray()) };
            technologies.upgradeGuardTower = technologies.Get(TechnologyName.UpgradeGuardTower);
            var trees = new TechTree[5];
            for (int civ = 0; civ < trees.Length; civ++)
            {
                var slots = Tree.Select(t => new TechTreeSlot { technology = t.Item1, dependencies = t.Item2 }).ToList();
                if (civ == 4) slots.Add(new TechTreeSlot { technology = TechnologyName.Unlock_Mongols, dependencies = new TechnologyName[0] });
                trees[civ] = new TechTree { slots = slots.ToArray(), technologies = technologies, name = "tech tree " + (Civilization)civ };
                Assets.Add(trees[civ]);
            }
            technologies.trees = trees;
            Assets.Add(technologies);
            return technologies;
        }

        /// <summary>The tree of a civilization; null for a number the game has no tree for.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TechTree TechTree(Civilization civilization)
        {
            int id = (int)civilization;
            return trees != null && id >= 0 && id < trees.Length ? trees[id] : null;
        }
    }

    /// <summary>An island's statistics: its resources and the technologies it has learnt.</summary>
    public class Statistics : Il2CppSystem.Object
    {
        public Island island;
        public Technologies technologies;
        public ResourceSet resources;
        public Il2CppSystem.Collections.Generic.List<Technology> LearntTechnologies = new();

        public Statistics() { }
        public Statistics(IntPtr pointer) : base(pointer) { }

        /// <summary>The tree of the island's civilization.</summary>
        public TechTree TechTree
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var skins = island?.Skins;
                return skins == null ? null : technologies?.TechTree(skins.civilization);
            }
        }

        /// <summary>Not learnt yet, and a root of the tree or following a learnt technology.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsTechnologyLearnable(Technology technology)
        {
            if (technology == null || LearntTechnologies.Contains(technology)) return false;
            var tree = TechTree;
            if (tree?.slots == null || !tree.slots.Any(s => s != null && s.technology == technology.name)) return false;
            var dependencies = tree.GetDependencies(technology);
            return dependencies.Length == 0 || dependencies.Any(LearntTechnologies.Contains);
        }
    }
}
