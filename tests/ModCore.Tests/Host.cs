using BepInEx;
using BepInEx.Unity.IL2CPP;
using Steamworks;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ModCore.Tests;

/// <summary>
/// The hosts' start, once for the run, as the example does it: the loader builds the plug-in
/// and calls Load(), the game signs in to Steam and loads its assets. ModCore's state is
/// process-wide, so every test meets this one start.
/// </summary>
public static class Host
{
    public const ulong LocalId = 76561190000000001;
    private static readonly object Gate = new();
    private static BasePlugin _plugin;

    public static BasePlugin Plugin
    {
        get
        {
            lock (Gate)
            {
                if (_plugin != null) return _plugin;
                Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "ModCoreTests-" + Environment.ProcessId);
                Paths.CreateFolders();
                BepInEx.Logging.Logger.WriteToConsole = false;
                _plugin = IL2CPPChainloader.Instance.LoadPlugin(typeof(MelsaNex.ModCore.Plugin));
                SteamHost.SignIn(LocalId, "Local");
                SteamClient.Init(0);
                DiceKingdoms.GameBoot.Load();
                Frames(1);
                return _plugin;
            }
        }
    }

    /// <summary>Runs frames as the game does: Steam's callbacks, then Unity's frame.</summary>
    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            SteamClient.RunCallbacks();
            UnityEngine.Frame.Run();
        }
    }

    public static bool Logged(string text) =>
        BepInEx.Logging.Logger.Lines.Any(line => line.Contains(text));
}
