// Stand-in for the game's visuals (BuildingVisual, UnitVisual, ShipVisual, NatureVisualHub; the code
// names BuildingVisual under DiceKingdoms.Game, and the others sit beside it) and for the plain
// prefabs its asset load makes of them. A building prefab is shared by the civilizations: one mesh
// group per civilization (children named "<type>-<civilization>-mesh_LOD0" with a MeshFilter), the big
// flag ("flag-big") and one icon per player colour. Every part is drawn with one material whose
// _ColorPalette texture gives its colours. Not the game's models: boxes.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DiceKingdoms.Game
{
    /// <summary>The look of a building: its model's children and its icons, one per player colour.</summary>
    public class BuildingVisual : MonoBehaviour
    {
        public Il2CppReferenceArray<Sprite> icons;

        public BuildingVisual() { }
        public BuildingVisual(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The look of a unit.</summary>
    public class UnitVisual : MonoBehaviour
    {
        public UnitVisual() { }
        public UnitVisual(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The look of a ship.</summary>
    public class ShipVisual : MonoBehaviour
    {
        public ShipVisual() { }
        public ShipVisual(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The look of a nature tile.</summary>
    public class NatureVisualHub : MonoBehaviour
    {
        public NatureVisualHub() { }
        public NatureVisualHub(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The prefabs the game's assets hold, made plainly: a box mesh per part.</summary>
    internal static class VisualPrefabs
    {
        /// <summary>The civilizations' parts of a building's name, in the order of Civilization.</summary>
        internal static readonly string[] Tokens = { "europe", "middle-east", "viking", "ancient", "maya" };

        /// <summary>Player colours, one icon each.</summary>
        internal const int Colours = 12;

        /// <summary>A prefab: an asset object holding the component T and a box under it.</summary>
        internal static T Make<T>(string name, string part) where T : Component
        {
            var root = new GameObject(name);
            Assets.Add(root);
            var visual = root.AddComponent<T>();
            Part(root, part);
            return visual;
        }

        /// <summary>A building: every civilization's mesh group, the big flag, and its icons.</summary>
        internal static BuildingVisual Building(string type)
        {
            string lower = type.ToLowerInvariant();
            var visual = Make<BuildingVisual>(type, "flag-big");
            foreach (var token in Tokens) Part(visual.gameObject, lower + "-" + token + "-mesh_LOD0");

            // One sheet, one cell per player colour.
            var sheet = new Texture2D(4 * Colours, 4) { name = "icons " + type };
            var icons = new Sprite[Colours];
            for (int i = 0; i < Colours; i++)
            {
                for (int x = 0; x < 4; x++)
                    for (int y = 0; y < 4; y++)
                        sheet.SetPixel(i * 4 + x, y, new Color(i / (float)Colours, 1f - i / (float)Colours, 0.5f));
                icons[i] = Sprite.Create(sheet, new Rect(i * 4, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
                icons[i].name = type + " icon " + i;
            }
            sheet.Apply();
            visual.icons = new Il2CppReferenceArray<Sprite>(icons);
            return visual;
        }

        /// <summary>A child with a box mesh named after it.</summary>
        private static void Part(GameObject parent, string name)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = Box(name);
            part.AddComponent<MeshRenderer>().sharedMaterial = Palette;
        }

        // The models' and the islands' ground's one material: its colours from a palette of 8 x 8 cells,
        // not CPU-readable, as the game's textures are.
        private static Material _palette;
        internal static Material Palette
        {
            get
            {
                if (_palette != null) return _palette;
                var texture = new Texture2D(64, 64) { name = "models palette" };
                for (int x = 0; x < 64; x++)
                    for (int y = 0; y < 64; y++)
                        texture.SetPixel(x, y, new Color(0.3f + x / 8 * 0.08f, 0.4f + y / 8 * 0.08f, 0.5f));
                texture.Apply(true, true);
                _palette = new Material { name = "models" };
                _palette.SetTexture("_ColorPalette", texture);
                return _palette;
            }
        }

        private static Mesh Box(string name)
        {
            var mesh = new Mesh { name = name };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1), (i >> 2 & 1) - 0.5f);
            mesh.vertices = corners;
            mesh.triangles = new[]
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
            };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
