/*
 * Starts the mod under BepInEx: Load keeps the plugin's logger in a static field and binds three
 * config entries. It switches off console QuickEdit when asked, and only then hands over to
 * ModCore.Init, so the log and the entries already exist when the rest of the core starts.
 */
using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using MelsaNex.ModCore.Tools;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace MelsaNex.ModCore;

[BepInPlugin("MelsaNex.ModCore", "ModCore", "1.3.1")]
public class Plugin : BasePlugin
{
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> LogLobbyEvents;
    internal static ConfigEntry<bool> DisableConsoleQuickEdit;
    internal static ConfigEntry<bool> SaveIconPictures;

    public override void Load()
    {
        // Stored in a static field so code outside the plugin instance can write to the same log.
        Log = base.Log;
        DisableConsoleQuickEdit = Config.Bind("General", "DisableConsoleQuickEdit", true,
            "Switches off QuickEdit on the BepInEx console window. With QuickEdit on, a "
            + "click inside the console pauses the game until Enter is pressed.");
        LogLobbyEvents = Config.Bind("Debug", "LogLobbyEvents", false,
            "Writes every lobby event (entered, members, host, match start/end, rule changes) to the log. For testing; off by default.");
        SaveIconPictures = Config.Bind("Debug", "SaveIconPictures", false,
            "Also writes every picture sheet the icon renderer makes as a PNG into BepInEx\\cache\\ModCore\\icon-pictures, to look at. For testing; off by default.");

        // Done before ModCore.Init, so QuickEdit is already off while the core starts up.
        if (DisableConsoleQuickEdit.Value)
            ConsoleGuard.DisableQuickEdit();

        ModCore.Init();
    }
}
