using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MelsaNex.ModCore;

/// <summary>Prefabs, models and island colours that replace what a civilisation shows. Whatever is not
/// given here comes from the built-in civilisation it resembles.</summary>
public sealed class CivilizationSkins
{
    internal readonly Dictionary<int, BuildingVisual> Buildings = new();
    internal readonly Dictionary<int, UnitVisual> Units = new();
    internal readonly Dictionary<int, NatureVisualHub> NatureTiles = new();

    /// <summary>Whether these skins are used in place of the inherited ones.</summary>
    public bool Enabled { get; set; } = true;

    public CivilizationSkins Building(BuildingTypeName type, BuildingVisual prefab)
    {
        // A later call for the same type replaces the earlier prefab. A null prefab is stored, but
        // the hooks skip null, so the game's own prefab stays.
        Buildings[(int)type] = prefab;
        return this;
    }

    public CivilizationSkins Unit(int type, UnitVisual prefab)
    {
        Units[type] = prefab;
        return this;
    }

    public CivilizationSkins Nature(NatureTile tile, NatureVisualHub prefab)
    {
        NatureTiles[(int)tile] = prefab;
        return this;
    }

    internal ShipVisual ShipPrefab;

    public CivilizationSkins Ship(ShipVisual prefab)
    {
        ShipPrefab = prefab;
        return this;
    }

    // -- generated models: plain meshes, drawn on top of a copy of a built-in civilisation model ------

    internal sealed class ModelEntry
    {
        public Mesh Mesh;
        public Vector3? FlagPosition;
        public float FlagYaw;
        public Sprite[] Icons;
        /// <summary>
        /// Cached copy. BuildingModel stores a fresh entry, so a new mesh gets a new copy.
        /// </summary>
        public BuildingVisual Built;      // made once
    }

    internal readonly Dictionary<int, ModelEntry> BuildingModels = new();

    // -- island colours --------------------------------------------------------------------------------
    // Each cell is (x, y, colour).
    internal readonly List<(int, int, Color)> GroundCells = new();
    internal readonly List<(int, int, Color)> NatureCells = new();
    internal readonly List<(int, int, Color)> HillCells = new();

    internal bool HasIslandColours => GroundCells.Count > 0 || NatureCells.Count > 0 || HillCells.Count > 0;

    /// <summary>The nature cells merged with the hill cells; a hill cell replaces a nature cell at the
    /// same position.</summary>
    internal List<(int, int, Color)> HillsAndNature()
    {
        // Works on a copy, so NatureCells itself never changes.
        var cells = new List<(int, int, Color)>(NatureCells);
        foreach (var h in HillCells)
        {
            // A hill cell takes the place of a nature cell at the same position. For example,
            // nature (1,2,red) with hill (1,2,green) leaves only (1,2,green).
            cells.RemoveAll(c => c.Item1 == h.Item1 && c.Item2 == h.Item2);
            cells.Add(h);
        }
        return cells;
    }

    /// <summary>The ground colour at one cell; replaces an earlier colour for that cell.</summary>
    public CivilizationSkins GroundColour(int x, int y, Color colour)
    {
        // Removing first keeps one entry per cell, and the last colour given wins. The same holds
        // in NatureColour and HillColour.
        GroundCells.RemoveAll(c => c.Item1 == x && c.Item2 == y);
        GroundCells.Add((x, y, colour));
        return this;
    }

    public CivilizationSkins NatureColour(int x, int y, Color colour)
    {
        NatureCells.RemoveAll(c => c.Item1 == x && c.Item2 == y);
        NatureCells.Add((x, y, colour));
        return this;
    }

    public CivilizationSkins HillColour(int x, int y, Color colour)
    {
        HillCells.RemoveAll(c => c.Item1 == x && c.Item2 == y);
        HillCells.Add((x, y, colour));
        return this;
    }

    /// <summary>Use this mesh for one building. It is fitted into a copy of the model of the
    /// civilisation these skins resemble.
    /// flagPosition and flagYaw move the big flag so it sits on the new model.
    /// icons: one sprite per player colour; an array of the wrong size is ignored and the icons of
    /// the copied model stay. Null keeps them.</summary>
    public CivilizationSkins BuildingModel(BuildingTypeName type, Mesh mesh,
        Vector3? flagPosition = null, float flagYaw = 0, Sprite[] icons = null)
    {
        // Null takes the model away: a reload without this building then builds the inherited model.
        if (mesh == null) { BuildingModels.Remove((int)type); return this; }

        // A new entry drops any copy already built for the old mesh.
        BuildingModels[(int)type] = new ModelEntry
            { Mesh = mesh, FlagPosition = flagPosition, FlagYaw = flagYaw, Icons = icons };
        return this;
    }
}
