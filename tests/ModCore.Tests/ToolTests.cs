/*
 * Exercises the mod toolkit's disk cache, reflection helpers and Harmony patch lever against real
 * files, an emitted type and a patched static method. Each test first reads Host.Plugin and
 * discards it, so the host is touched before any tool is used. The cache tests share
 * DiskCache.Root and its index.txt on disk, as well as DiskCache's static state. For that reason
 * the prune test resets that state by reflection before building its own index.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using DiceKingdoms.Game;
using HarmonyLib;
using MelsaNex.ModCore.Tools;
using Xunit;

namespace ModCore.Tests;

public class ToolTests
{
    // A file per owner, names made safe; a prefetched file reads back whole.
    [Fact]
    public void DiskCacheKeepsFilesPerOwner()
    {
        _ = Host.Plugin;
        // Slashes in both owner and name become underscores, so "ToolTests/a" and "b/c.bin" map to
        // one flat folder and one flat file under Root.
        var path = DiskCache.PathFor("ToolTests/a", "b/c.bin");
        Assert.Equal(Path.Combine(DiskCache.Root, "ToolTests_a", "b_c.bin"), path);
        // A blank owner and an empty name are both rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => DiskCache.PathFor(" ", "x"));
        Assert.Throws<ArgumentException>(() => DiskCache.PathFor("ToolTests", ""));

        // The write can succeed without creating a folder here only because PathFor already made
        // the owner folder.
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        Assert.Equal(new[] { path }, DiskCache.FilesOf("ToolTests/a"));
        DiskCache.Prefetch(path);
        Assert.Equal(new byte[] { 1, 2, 3 }, DiskCache.ReadAllBytes(path));
    }

    // Pruning as game-data load runs it, once per launch, after the launches before it
    // (launch 5 last) left their record; this is launch 6.
    [Fact]
    public void DiskCachePruneDropsWhatThreeLaunchesLeftUnused()
    {
        _ = Host.Plugin;
        // The per-process state a new launch starts with (the boot's own run had no cache folder).
        var type = typeof(DiskCache);
        // Setting _launch to -1 and _index to null makes Prune read index.txt afresh, as a new
        // process would, instead of reusing what earlier tests left.
        type.GetField("_launch", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
        type.GetField("_index", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        string File(string owner, string name)
        {
            var path = Path.Combine(DiskCache.Root, owner, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, name);
            return path;
        }
        var old = File("ToolTestsOld", "a.bin");
        var newer = File("ToolTestsKeep", "b.bin");
        var used = File("ToolTestsKeep", "c.bin");
        // Each line is a launch number, a tab, then a path relative to Root. Launch 5 is the last
        // one recorded, so this run counts as 6. a.bin, last used in launch 3, went unused through
        // launches 4, 5 and 6 and is dropped. b.bin, last used in 4, has missed only two launches
        // and is kept.
        System.IO.File.WriteAllLines(Path.Combine(DiskCache.Root, "index.txt"), new[]
        {
            "5\t#launch", "3\t" + Path.Combine("ToolTestsOld", "a.bin"),
            "4\t" + Path.Combine("ToolTestsKeep", "b.bin"), "1\t" + Path.Combine("ToolTestsKeep", "c.bin"),
        });
        Assert.Equal(used, DiskCache.PathFor("ToolTestsKeep", "c.bin"));
        // A folder asked for but not yet written to stays for its file.
        var fresh = DiskCache.PathFor("ToolTestsFresh", "e.bin");

        DiskCache.Prune();

        // Once a.bin is gone its owner folder is empty, and it is removed as well.
        Assert.False(System.IO.File.Exists(old));
        Assert.False(Directory.Exists(Path.GetDirectoryName(old)));
        Assert.True(System.IO.File.Exists(newer));
        Assert.True(System.IO.File.Exists(used));
        // The folder that PathFor created survives, even though it has neither a file nor an index
        // entry.
        Assert.True(Directory.Exists(Path.GetDirectoryName(fresh)));
        var index = System.IO.File.ReadAllLines(Path.Combine(DiskCache.Root, "index.txt"));
        // The launch record advances from 5 to 6.
        Assert.Contains("6\t#launch", index);
        Assert.Contains("6\t" + Path.Combine("ToolTestsKeep", "c.bin"), index);
        // A file first asked for after the prune is recorded at once.
        DiskCache.PathFor("ToolTestsKeep", "d.bin");
        Assert.Contains("6\t" + Path.Combine("ToolTestsKeep", "d.bin"), System.IO.File.ReadAllLines(Path.Combine(DiskCache.Root, "index.txt")));
    }

    private enum Shade { Light, Dark }

    /// <summary>
    /// Every member is private to Base, so reaching them through a Derived instance shows that
    /// Reflect searches the base types.
    /// </summary>
    private class Base
    {
        private int secret = 7;
        private int Mix(int n, Shade shade) => n * 10 + (int)shade;
        private void Fail(int n) => throw new InvalidOperationException("own " + n);
        private static string Name() => "base";
    }

    private class Derived : Base { }

    // A type with a property V (reads 1, writes W) and a field V, which C# cannot declare.
    private static object Twin()
    {
        // The getter always returns 1, and the setter stores into W rather than V. The values read
        // back therefore show whether Reflect used the property or the field.
        var type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("ToolTestsTwin"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("ToolTestsTwin").DefineType("Twin", TypeAttributes.Public);
        type.DefineField("V", typeof(int), FieldAttributes.Public);
        var w = type.DefineField("W", typeof(int), FieldAttributes.Public);
        const MethodAttributes accessor = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig;
        var get = type.DefineMethod("get_V", accessor, typeof(int), Type.EmptyTypes);
        var il = get.GetILGenerator();
        il.Emit(OpCodes.Ldc_I4_1);
        il.Emit(OpCodes.Ret);
        var set = type.DefineMethod("set_V", accessor, null, new[] { typeof(int) });
        il = set.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Stfld, w);
        il.Emit(OpCodes.Ret);
        var property = type.DefineProperty("V", PropertyAttributes.None, typeof(int), null);
        property.SetGetMethod(get);
        property.SetSetMethod(set);
        return Activator.CreateInstance(type.CreateType());
    }

    // Members by name up the base types, enums from ints, the method's own exception.
    [Fact]
    public void ReflectReachesMembersUpTheBaseTypes()
    {
        _ = Host.Plugin;
        var derived = new Derived();
        // Mix(4, 1) converts the int 1 to Shade.Dark and returns 4 * 10 + 1 = 41.
        Assert.Equal(41, Reflect.Call(derived, "Mix", 4, 1));
        // The method's own InvalidOperationException reaches the caller, not a reflection wrapper
        // around it.
        Assert.Equal("own 2", Assert.Throws<InvalidOperationException>(() => Reflect.Call(derived, "Fail", 2)).Message);
        // Supplying too few arguments fails with MissingMethodException instead of filling in
        // defaults.
        Assert.Throws<MissingMethodException>(() => Reflect.Call(derived, "Mix", 4));
        Assert.Equal("base", Reflect.CallStatic(typeof(Derived), "Name"));

        Assert.True(Reflect.TryGetMember(derived, "secret", out var secret));
        Assert.Equal(7, secret);
        Assert.True(Reflect.TrySetMember(derived, "secret", 8));
        Assert.True(Reflect.TryGetMember(derived, "secret", out secret) && (int)secret == 8);
        // A string value for the int field makes TrySetMember return false rather than throw.
        Assert.False(Reflect.TrySetMember(derived, "secret", "eight"));
        Assert.False(Reflect.TryGetMember(derived, "missing", out _));

        // The property wins over the field of its name, reading and writing.
        var twin = Twin();
        Assert.True(Reflect.TryGetMember(twin, "V", out var v) && (int)v == 1);
        Assert.True(Reflect.TrySetMember(twin, "V", 5));
        Assert.Equal(5, twin.GetType().GetField("W").GetValue(twin));
        // Field V is still 0, so the write went only through the property.
        Assert.Equal(0, twin.GetType().GetField("V").GetValue(twin));

        var unit = new Unit();
        Assert.Equal(unit.Pointer, ((Unit)Reflect.Wrap(typeof(Unit), unit.Pointer)).Pointer);
        // A zero pointer gives null instead of a wrapper.
        Assert.Null(Reflect.Wrap(typeof(Unit), IntPtr.Zero));
    }

    /// <summary>
    /// NoInlining stops the JIT from folding Target into its callers, so calls from the test go
    /// through the patched method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Target(int n) => n;
    /// <summary>
    /// Used as a prefix, it doubles the argument before Target runs.
    /// </summary>
    public static void Double(ref int n) => n *= 2;
    public static void AddOne(ref int __result) => __result += 1;
    public static void AddHundred(ref int __result) => __result += 100;

    // A mod's lever puts its own prefix and postfix on and takes only them off.
    [Fact]
    public void PatchSwitchPutsItsPatchOnAndOff()
    {
        _ = Host.Plugin;
        var target = AccessTools.Method(typeof(ToolTests), nameof(Target));
        var other = new Harmony("ToolTests.other");
        // A second Harmony id adds 100, to show the lever never removes patches it does not own.
        other.Patch(target, postfix: new HarmonyMethod(typeof(ToolTests), nameof(AddHundred)));
        var lever = new PatchSwitch(new Harmony("ToolTests.switch"), target,
            AccessTools.Method(typeof(ToolTests), nameof(Double)), AccessTools.Method(typeof(ToolTests), nameof(AddOne)),
            "ToolTests", new ManualLogSource("ToolTests"));
        try
        {
            Assert.Equal(101, Target(1));
            lever.On = true;
            lever.On = true;
            Assert.True(lever.On);
            // The prefix turns 1 into 2, Target returns 2, and the postfixes add 1 and 100, giving
            // 103.
            Assert.Equal(2 * 1 + 1 + 100, Target(1));
            lever.On = false;
            // Only the lever's own patches come off, which leaves other's 1 + 100.
            Assert.Equal(101, Target(1));
            Assert.True(Host.Logged("[patch] off  ToolTests"));
        }
        finally
        {
            // Target is a shared static method, so the patches are removed even if an assertion
            // failed.
            lever.On = false;
            other.UnpatchAll("ToolTests.other");
        }
    }
}
