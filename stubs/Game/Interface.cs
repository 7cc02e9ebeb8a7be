// Stand-in for the game's interface (namespace DiceKingdoms.Interface): the Civilization enum, the
// main screen, the build bar (BuildInterface, its buttons and tooltip), the skin registry with the
// prefabs of every civilization, and ColoredPaperOverrides, which gives a renderer a player's
// palette. Not the game's code: plain objects doing that work.
using System.Runtime.CompilerServices;
using DiceKingdoms.Game;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    /// <summary>The game's five civilizations; mods use the numbers above them.</summary>
    public enum Civilization
    {
        Europe = 0,
        Middle_East = 1,
        Viking = 2,
        Ancient = 3,
        Mongols = 4,
    }

    /// <summary>The main screen.</summary>
    public class Interface : MonoBehaviour
    {
        private bool _training;

        public Interface() { }
        public Interface(IntPtr pointer) : base(pointer) { }

        private Interface Own => Self as Interface ?? this;

        /// <summary>Whether the screen shows the training match.</summary>
        public bool IsTraining { get => Own._training; set => Own._training = value; }
    }

    /// <summary>A clickable button of the interface.</summary>
    public class GameButton : MonoBehaviour
    {
        private bool _interactable = true;

        public GameButton() { }
        public GameButton(IntPtr pointer) : base(pointer) { }

        private GameButton Own => Self as GameButton ?? this;

        public bool Interactable { get => Own._interactable; set => Own._interactable = value; }
    }

    /// <summary>One building's button in the build bar.</summary>
    public class BuildingButton : MonoBehaviour
    {
        public GameButton button;

        public BuildingButton() { }
        public BuildingButton(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The build bar: one button per building type the island can build.</summary>
    public class BuildInterface : MonoBehaviour
    {
        private BuildData _data;
        public Il2CppReferenceArray<BuildingType> buildableBuildingTypes;
        public Il2CppReferenceArray<BuildingButton> buildingButtons;

        public BuildInterface() { }
        public BuildInterface(IntPtr pointer) : base(pointer) { }

        private BuildInterface Own => Self as BuildInterface ?? this;

        /// <summary>The build data of the island the bar is for.</summary>
        public BuildData Data { get => Own._data; set => Own._data = value; }

        /// <summary>A button can be clicked when its building is affordable.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshBuildingButtons()
        {
            var data = Data;
            var types = buildableBuildingTypes;
            var buttons = buildingButtons;
            if (data == null || types == null || buttons == null) return;
            for (int i = 0; i < types.Length && i < buttons.Length; i++)
            {
                var button = buttons[i]?.button;
                if (button != null && types[i] != null)
                    button.Interactable = data.CanAfford(types[i]);
            }
        }

        /// <summary>The tooltip of a building's button.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public StructuredText TooltipText(BuildingType buildingType) =>
            new StructuredText(Il2CppSystem.Runtime.CompilerServices.FormattableStringFactory.Create("Build {0}",
                new Il2CppReferenceArray<Il2CppSystem.Object>(new Il2CppSystem.Object[]
                    { (Il2CppSystem.String)buildingType.name.ToString() })));
    }

    /// <summary>What one civilization looks like: its prefab per building, unit and nature tile, and its ship.</summary>
    public sealed class CivilizationSkinSet : Il2CppSystem.Object
    {
        public Civilization civilization;
        public readonly Dictionary<BuildingTypeName, BuildingVisual> buildings = new();
        public readonly Dictionary<Unit.Type, UnitVisual> units = new();
        public readonly Dictionary<NatureTile, NatureVisualHub> natureTiles = new();
        public ShipVisual ship;

        public CivilizationSkinSet() { }
        public CivilizationSkinSet(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>The game's skins: the prefabs of every civilization, looked up by civilization.</summary>
    public class SkinRegistry : MonoBehaviour
    {
        private readonly List<CivilizationSkinSet> _skinSets = new();
        private Dictionary<Civilization, CivilizationSkinSet> _byCivilization;

        public SkinRegistry() { }
        public SkinRegistry(IntPtr pointer) : base(pointer) { }

        private SkinRegistry Own => Self as SkinRegistry ?? this;

        /// <summary>Indexes the skin sets by their civilization.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            var own = Own;
            own._byCivilization = new Dictionary<Civilization, CivilizationSkinSet>();
            foreach (var set in own._skinSets)
                if (set != null) own._byCivilization[set.civilization] = set;
        }

        /// <summary>The skin set of a civilization; null for one the registry lacks.</summary>
        public CivilizationSkinSet SkinsOf(Civilization civilization)
        {
            return Own._byCivilization.TryGetValue(civilization, out var set) ? set : null;
        }

        public BuildingVisual GetBuildingVisual(Civilization civilization, BuildingTypeName type) =>
            SkinsOf(civilization) is { } set && set.buildings.TryGetValue(type, out var prefab) ? prefab : null;

        public UnitVisual GetUnitVisual(Civilization civilization, Unit.Type type) =>
            SkinsOf(civilization) is { } set && set.units.TryGetValue(type, out var prefab) ? prefab : null;

        public NatureVisualHub GetNatureVisualHub(Civilization civilization, NatureTile tile) =>
            SkinsOf(civilization) is { } set && set.natureTiles.TryGetValue(tile, out var prefab) ? prefab : null;

        public ShipVisual GetShipVisual(Civilization civilization) => SkinsOf(civilization)?.ship;

        /// <summary>
        /// The game's skins loaded: a registry (on an object of its own) with a set for each of the
        /// five civilizations. The building prefabs are shared, each holding every civilization's
        /// mesh group; units, nature tiles and ships are the civilization's own. The registry wakes
        /// once it is filled.
        /// </summary>
        public static SkinRegistry Load()
        {
            var host = new GameObject("Skin registry");
            host.SetActive(false);
            var registry = host.AddComponent<SkinRegistry>();

            var buildings = new Dictionary<BuildingTypeName, BuildingVisual>();
            foreach (var type in Enum.GetValues<BuildingTypeName>())
                buildings[type] = VisualPrefabs.Building(type.ToString());

            foreach (var civilization in Enum.GetValues<Civilization>())
            {
                string token = VisualPrefabs.Tokens[(int)civilization];
                var set = new CivilizationSkinSet { civilization = civilization };
                foreach (var pair in buildings) set.buildings[pair.Key] = pair.Value;
                foreach (var unit in Enum.GetValues<Unit.Type>())
                    set.units[unit] = VisualPrefabs.Make<UnitVisual>(token + " " + unit, "unit-" + token);
                foreach (var tile in Enum.GetValues<NatureTile>())
                    set.natureTiles[tile] = VisualPrefabs.Make<NatureVisualHub>(token + " " + tile, "nature-" + token);
                set.ship = VisualPrefabs.Make<ShipVisual>(token + " ship", "ship-" + token);
                registry._skinSets.Add(set);
            }

            host.SetActive(true);
            return registry;
        }
    }

    /// <summary>Draws a renderer with a palette of its own (a player's colours) over its material's.</summary>
    public class ColoredPaperOverrides : MonoBehaviour
    {
        private static readonly int PaletteId = Shader.PropertyToID("_ColorPalette");
        private Renderer _target;

        public ColoredPaperOverrides() { }
        public ColoredPaperOverrides(IntPtr pointer) : base(pointer) { }

        private ColoredPaperOverrides Own => Self as ColoredPaperOverrides ?? this;

        /// <summary>The overrides of the renderer's object, added when it has none.</summary>
        public static ColoredPaperOverrides GetOrCreateComponent(Renderer renderer)
        {
            if (renderer == null) return null;
            var overrides = renderer.GetComponent<ColoredPaperOverrides>()
                ?? renderer.gameObject.AddComponent<ColoredPaperOverrides>();
            overrides.Own._target = renderer;
            return overrides;
        }

        /// <summary>Gives the renderer the palette through its property block.</summary>
        public void SetColorPalette(Texture2D palette)
        {
            var target = Own._target;
            var block = new MaterialPropertyBlock();
            target.GetPropertyBlock(block);
            block.SetTexture(PaletteId, palette);
            target.SetPropertyBlock(block);
        }
    }
}
