// The start of ModCore as its hosts start it, with the stand-ins in stubs/ as the hosts: the
// loader lays out its folders, builds the plug-in and calls Load(); the game signs in to Steam,
// loads its assets (the skin registry waking) and runs a few frames. Every log line is printed
// as it is written.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Steamworks;

Paths.GameRootPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "ModCoreExample");
Paths.CreateFolders();
IL2CPPChainloader.Instance.LoadPlugin(typeof(MelsaNex.ModCore.Plugin));

SteamHost.SignIn(76561190000000001, "Player");
SteamClient.Init(0);
DiceKingdoms.GameBoot.Load();
for (int frame = 0; frame < 3; frame++)
{
    SteamClient.RunCallbacks();
    UnityEngine.Frame.Run();
}
