using System.Reflection;
using System.Runtime.InteropServices;
using DiceKingdoms.Game;
using HarmonyLib;
using MelsaNex.ModCore;
using Unity.Mathematics;
using Xunit;

namespace ModCore.Tests;

public class CombatTests
{
    // The game asks for its regions; ModCore's flood fill answers from the game's layers.
    [Fact]
    public void WalkableRegionsLabelEachIsland()
    {
        _ = Host.Plugin;
        var method = AccessTools.Method(typeof(CombatPhase), nameof(CombatPhase.ComputeConnectedComponents));
        Assert.Contains(Harmony.GetPatchInfo(method).Prefixes, p => p.owner == "MelsaNex.ModCore.combat");

        // Row 0: grass grass water rock+building water rock grass; row 1: water water water cliff+remains water water grass.
        var phase = new CombatPhase();
        phase.SetUp(7, 2);
        foreach (var x in new[] { 0, 1 }) phase.ground[x, 0] = GroundTile.Grass;
        phase.ground[3, 0] = GroundTile.Rock;
        phase.buildings[3, 0] = new BuildingTile { occupied = true };
        phase.ground[3, 1] = GroundTile.Cliff;
        phase.remains[3, 1] = new RemainsTile { present = true };
        phase.ground[5, 0] = GroundTile.Rock;
        phase.ground[6, 0] = phase.ground[6, 1] = GroundTile.Grass;
        phase.connectedComponents[2, 0] = new int2(0, 0);

        phase.ComputeConnectedComponents();

        var none = new int2(-1, -1);
        var expected = new[]
        {
            new int2(0, 0), new int2(0, 0), none, new int2(3, 0), none, none, new int2(6, 0),
            none, none, none, new int2(3, 0), none, none, new int2(6, 0),
        };
        Assert.Equal(expected, phase.connectedComponents.tiles.ToArray());
        Assert.False(Host.Logged("walkable regions:"));   // not left to the game
    }

    // The fill, called through its native entry point as the game's code would reach it, on
    // layers laid out as its Layer reads them (tiles at 0, width at 32, height at 36).
    [Fact]
    public unsafe void SeaLevelFillLowersWhatItReaches()
    {
        _ = Host.Plugin;
        var fill = (delegate* unmanaged<long, int, void*, void*, void>)typeof(SeaLevelFill)
            .GetMethod("Fill", BindingFlags.NonPublic | BindingFlags.Static).MethodHandle.GetFunctionPointer();

        // 4 x 3: ground is sea (0) but for a ridge (1) in column 1; every allowed cell is at 1,
        // and one more int past the layer's end must stay as it is.
        var ground = Layer(4, 3, x => x == 1 ? 1 : 0);
        var allowed = Layer(4, 3, _ => 1);
        try
        {
            // Start at (2, 0) - x low, y high - with tile 3 (one level under 1, one above 0).
            fill(2L | (0L << 32), 3, (void*)ground, (void*)allowed);

            var tiles = *(int**)allowed;
            var cells = new int[13];
            for (var i = 0; i < cells.Length; i++) cells[i] = tiles[i];
            // Right of the ridge lowered to 3; the ridge and column 0 (reached only by running
            // past the right edge) untouched; nothing written past the end.
            Assert.Equal(new[] { 1, 1, 3, 3, 1, 1, 3, 3, 1, 1, 3, 3, 1 }, cells);
        }
        finally { Free(ground); Free(allowed); }
    }

    private static unsafe IntPtr Layer(int width, int height, Func<int, int> atColumn)
    {
        var layer = (byte*)NativeMemory.AllocZeroed(40);
        var tiles = (int*)NativeMemory.Alloc((nuint)(width * height + 1) * sizeof(int));
        for (var i = 0; i <= width * height; i++) tiles[i] = i == width * height ? 1 : atColumn(i % width);
        *(int**)layer = tiles;
        *(int*)(layer + 32) = width;
        *(int*)(layer + 36) = height;
        return (IntPtr)layer;
    }

    private static unsafe void Free(IntPtr layer)
    {
        NativeMemory.Free(*(void**)layer);
        NativeMemory.Free((void*)layer);
    }
}
