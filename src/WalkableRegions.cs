using DiceKingdoms.Game;
using HarmonyLib;
using Unity.Mathematics;

namespace MelsaNex.ModCore;

/// <summary>
/// Replaces <see cref="CombatPhase.ComputeConnectedComponents"/> with a flood fill
/// computed straight from the game's own per-tile layer data: a tile is walkable
/// when it is passable ground, or holds a building, or holds a remain.
/// </summary>
[HarmonyPatch(typeof(CombatPhase), nameof(CombatPhase.ComputeConnectedComponents))]
internal static class WalkableRegions
{
    /// <summary>
    /// Raw view over a layer's tile array: the array pointer at +16, the width and
    /// height at +24 and +28, and the array's element data at +32.
    /// </summary>
    private readonly unsafe struct Raw
    {
        /// <summary>
        /// Data points at the first tile; Width and Height bound every index read through it.
        /// </summary>
        public readonly byte* Data;
        public readonly int Width, Height;

        public Raw(IntPtr layer)
        {
            var array = *(IntPtr*)((byte*)layer + 16);
            Width = *(int*)((byte*)layer + 24);
            Height = *(int*)((byte*)layer + 28);
            // The array's element count is read from +24 of the array object; zero when there is
            // no array.
            var tiles = array == IntPtr.Zero ? 0 : *(int*)((byte*)array + 24);
            // Rejects any layout where Width * Height tiles would not fit in the array, so later
            // reads by tile index stay inside it.
            if (array == IntPtr.Zero || Width <= 0 || Height <= 0 || tiles < Width * Height)
                throw new InvalidOperationException("unexpected layer layout");
            Data = (byte*)array + 32;
        }
    }

    private struct Job
    {
        public Raw Ground;
        public bool[] PassableGround;
        public Raw Buildings;
        public Raw Remains;
        public unsafe int2* Labels;
    }

    private struct Pending
    {
        public int2 Label;
        public int Count;
    }

    private const int BuildingsLayer = 264;
    private const int RemainsLayer = 280;
    private const int LabelsLayer = 296;
    private const int GroundLayer = 312;

    private static bool[] _passableGround;

    private static bool[] PassableGround()
    {
        // Computed once per process and reused on every call.
        if (_passableGround != null) return _passableGround;
        var all = new bool[16];
        for (var i = 0; i < all.Length; i++)
        {
            // A ground kind whose IsPassable throws counts as impassable.
            try { all[i] = ((GroundTile)i).IsPassable(); }
            catch (Exception) { all[i] = false; }
        }
        return _passableGround = all;
    }

    /// <summary>The flood fill's work stack of tile indices, shared between calls.</summary>
    private static int[] _todo = new int[4096];

    private static unsafe bool IsWalkable(int i, ref Job job)
    {
        var tile = ((int*)job.Ground.Data)[i];
        // A ground value outside the table is not passable ground, but the tile can still be
        // walkable through a building or remain.
        if (tile >= 0 && tile < job.PassableGround.Length && job.PassableGround[tile]) return true;
        // These two layers are read 8 bytes per tile, testing only the first byte; the ground
        // layer is read as 4-byte ints.
        return job.Buildings.Data[i * 8] != 0 || job.Remains.Data[i * 8] != 0;
    }

    private static unsafe void Push(int next, ref Job job, ref Pending p)
    {
        // (-1, -1) marks an unlabelled tile. Labelling on push means each tile is pushed at most
        // once.
        if (job.Labels[next].x != -1 || job.Labels[next].y != -1 || !IsWalkable(next, ref job)) return;
        job.Labels[next] = p.Label;
        // Count is the stack top; the new index goes in the slot it pointed at.
        _todo[p.Count++] = next;
    }

    /// <summary>
    /// Labels every walkable tile with the (x, y) of its region's first tile in row order, and
    /// (-1, -1) every other tile, in place of the game's own computation.
    /// </summary>
    [HarmonyPrefix]
    public static unsafe bool Prefix(CombatPhase __instance)
    {
        var job = new Job { PassableGround = PassableGround() };
        Raw labels;
        try
        {
            var self = (byte*)__instance.Pointer;
            // A missing layer, or layers of different sizes, leave the work to the game.
            foreach (var offset in new[] { BuildingsLayer, RemainsLayer, LabelsLayer, GroundLayer })
                if (*(IntPtr*)(self + offset) == IntPtr.Zero)
                    throw new InvalidOperationException("unexpected layer layout");
            job.Ground = new Raw(*(IntPtr*)(self + GroundLayer));
            job.Buildings = new Raw(*(IntPtr*)(self + BuildingsLayer));
            job.Remains = new Raw(*(IntPtr*)(self + RemainsLayer));
            labels = new Raw(*(IntPtr*)(self + LabelsLayer));
            foreach (var layer in new[] { job.Buildings, job.Remains, labels })
                if (layer.Width != job.Ground.Width || layer.Height != job.Ground.Height)
                    throw new InvalidOperationException("layers of different sizes");
        }
        catch (InvalidOperationException e)
        {
            CoreLog.Once("walkable:layout", "walkable regions: " + e.Message + "; the game computes them");
            return true;
        }
        job.Labels = (int2*)labels.Data;

        int width = job.Ground.Width, height = job.Ground.Height, tiles = width * height;
        // Each tile is pushed at most once, so a stack of one slot per tile never overflows.
        if (_todo.Length < tiles) _todo = new int[tiles];
        for (var i = 0; i < tiles; i++) job.Labels[i] = new int2(-1, -1);

        var p = new Pending();
        for (var i = 0; i < tiles; i++)
        {
            // An unlabelled walkable tile met in row order starts a region named after it.
            p.Label = new int2(i % width, i / width);
            Push(i, ref job, ref p);
            while (p.Count > 0)
            {
                var at = _todo[--p.Count];
                int x = at % width, y = at / width;
                if (x > 0) Push(at - 1, ref job, ref p);
                if (x + 1 < width) Push(at + 1, ref job, ref p);
                if (y > 0) Push(at - width, ref job, ref p);
                if (y + 1 < height) Push(at + width, ref job, ref p);
            }
        }
        return false;
    }
}
