// Stand-in for the game's islands (namespace DiceKingdoms.Game): an island with its owner, statistics
// and build data, and its grid - the buildings and their visuals, the ground mesh, the inner cliffs
// (hills) and the nature tiles, each drawn with the prefab the owner's skins give. Not the game's
// code: plain objects doing that work.
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public enum NatureTile
    {
        Forest,
        Rocks,
        Mountain,
    }

    public class Island : MonoBehaviour
    {
        public Player owner;
        public IslandGrid grid;
        public Statistics statistics = new();
        public BuildData buildData = new();

        public Island()
        {
            statistics.island = this;
            buildData.Island = this;
        }

        public Island(IntPtr pointer) : base(pointer) { }

        /// <summary>The looks of the island: its owner's.</summary>
        public PlayerSkins Skins => owner?.Skins;
    }

    public class IslandGrid : MonoBehaviour
    {
        public Island island;
        public Il2CppSystem.Collections.Generic.List<Building> Buildings = new();
        public Dictionary<Building.Id, BuildingVisual> buildingVisuals = new();
        public Transform buildingsParent;
        public Transform natureParent;
        public MeshFilter groundMeshFilter;
        public Il2CppSystem.Collections.Generic.List<NatureVisualHub> innerCliffVisuals = new();
        /// <summary>The nature tile at each position, and its visual.</summary>
        public Dictionary<int2, NatureTile> nature = new();
        public Dictionary<int2, NatureVisualHub> natureVisuals = new();
        private int _nextId;

        public IslandGrid() { }
        public IslandGrid(IntPtr pointer) : base(pointer) { }

        /// <summary>Makes the parents of the buildings and the nature, and the ground.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            buildingsParent ??= Child("Buildings");
            natureParent ??= Child("Nature");
            if (groundMeshFilter == null)
            {
                var ground = Child("Ground").gameObject;
                groundMeshFilter = ground.AddComponent<MeshFilter>();
                ground.AddComponent<MeshRenderer>().sharedMaterial = VisualPrefabs.Palette;
            }
        }

        private Transform Child(string name)
        {
            var child = new GameObject(name).transform;
            child.SetParent(transform, false);
            return child;
        }

        /// <summary>Puts a building on the island under a new id, with its visual.</summary>
        public void AddBuilding(Building building)
        {
            building.id = new Building.Id(++_nextId);
            Buildings.Add(building);
            var prefab = island?.Skins?.GetBuildingVisualPrefab(building.type);
            if (prefab == null) return;
            buildingVisuals[building.id] = UnityEngine.Object.Instantiate(prefab, buildingsParent);
            UpdateBuildingVisual(building);
        }

        /// <summary>Moves a building's visual to the building's place.</summary>
        public void UpdateBuildingVisual(Building building)
        {
            if (building == null || !buildingVisuals.TryGetValue(building.id, out var visual) || visual == null) return;
            visual.transform.localPosition = new Vector3(building.position.x, 0f, building.position.y);
        }

        /// <summary>A hill inside the island at a position, drawn with the skins' inner cliff.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddInnerCliff(int2 position)
        {
            var prefab = island?.Skins?.GetInnerCliffVisualHubPrefab();
            if (prefab == null) return;
            var cliff = UnityEngine.Object.Instantiate(prefab, natureParent);
            cliff.transform.localPosition = new Vector3(position.x, 0f, position.y);
            innerCliffVisuals.Add(cliff);
        }

        /// <summary>Draws the nature tile at a position anew, or takes its visual away when there is none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateNatureVisual(int2 position)
        {
            if (natureVisuals.TryGetValue(position, out var old) && old != null)
                UnityEngine.Object.Destroy(old.gameObject);
            natureVisuals.Remove(position);
            if (!nature.TryGetValue(position, out var tile)) return;
            var prefab = island?.Skins?.GetNatureVisualHubPrefab(tile);
            if (prefab == null) return;
            var visual = UnityEngine.Object.Instantiate(prefab, natureParent);
            visual.transform.localPosition = new Vector3(position.x, 0f, position.y);
            natureVisuals[position] = visual;
        }
    }
}
