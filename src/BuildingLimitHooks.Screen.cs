using DiceKingdoms.Game;
using UnityEngine;

namespace MelsaNex.ModCore;

internal static partial class BuildingLimitHooks
{
    /// <summary>
    /// Count, for what the screen asks many times a frame (the build bar, its tooltip, the keep-
    /// placing check). Counts are kept for one frame and one island, and counted again when the
    /// island's number of buildings changes within the frame.
    /// </summary>
    static int CountForScreen(IslandGrid grid, BuildingTypeName baseType)
    {
        if (grid == null) return 0;
        int frame = Time.frameCount;
        int total = grid.Buildings?.Count ?? 0;
        // Another frame, another island or a building placed or removed since: the counts start over.
        if (frame != _frame || grid.Pointer != _grid || total != _total)
        {
            Counted.Clear();
            _frame = frame;
            _grid = grid.Pointer;
            _total = total;
        }
        if (!Counted.TryGetValue((int)baseType, out int count))
            Counted[(int)baseType] = count = Count(grid, baseType);
        return count;
    }
}
