using System.Reflection;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using HarmonyLib;
using MelsaNex.ModCore;
using Xunit;

namespace ModCore.Tests;

public class StartTests
{
    // The loader's Load binds the entries, runs every installer (DisableConsoleQuickEdit
    // is on by default and its Windows-only call fails quietly here) and loads the platform's texts.
    [Fact]
    public void LoadInstallsThePlatform()
    {
        var plugin = Host.Plugin;

        var saved = File.ReadAllText(plugin.Config.ConfigFilePath);
        foreach (var key in new[] { "DisableConsoleQuickEdit", "LogLobbyEvents", "SaveIconPictures" })
            Assert.Contains(key, saved);
        Assert.True(MelsaNex.ModCore.Plugin.DisableConsoleQuickEdit.Value);
        Assert.False(MelsaNex.ModCore.Plugin.SaveIconPictures.Value);
        foreach (var method in new MethodBase[]
        {
            AccessTools.Method(typeof(GameState), "Awake"),
            AccessTools.Method(typeof(Technologies), nameof(Technologies.TechTree)),
            AccessTools.Method(typeof(SkinRegistry), "Awake"),
            AccessTools.Method(typeof(CombatPhase), "ComputeConnectedComponents"),
        })
            Assert.NotNull(Harmony.GetPatchInfo(method));
        Assert.True(MelsaNex.ModCore.ModCore.Texts.ByAssembly["MelsaNex.ModCore"].Has("buildings.limit"));
        // Nothing the installers logged before "ModCore ready" tells of a failure.
        var start = BepInEx.Logging.Logger.Lines.TakeWhile(line => !line.Contains("ModCore ready")).ToList();
        Assert.True(Host.Logged("ModCore ready"));
        Assert.DoesNotContain(start, line => line.Contains("failed") || line.StartsWith("[Error"));
    }
}
