/*
 * Sets up the plugin at load time. It stores the logger, plugin folder and settings in static
 * properties, detaches its GameObject and keeps it across scene loads, loads assets, adds the
 * scanner component and applies the patches. On destroy it removes its patches and unloads the
 * assets.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Alranix.REPO.UwUNaruto;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class UwUNarutoPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.alranix.repo.uwunaruto";
    public const string PluginName = "Reina Kuroda";
    public const string PluginVersion = "1.0.0";

    private Harmony _harmony = null!;

    internal static ManualLogSource Log { get; private set; } = null!;
    internal static UwUNarutoSettings Settings { get; private set; } = null!;
    internal static string PluginDirectory { get; private set; } = null!;

    private void Awake()
    {
        Log = Logger;
        PluginDirectory = Path.GetDirectoryName(Info.Location);
        Settings = new UwUNarutoSettings(Config);

        // DontDestroyOnLoad only works on root GameObjects, so the parent is cleared first.
        transform.parent = null;
        hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);

        UwUNarutoAssets.Load();
        gameObject.AddComponent<UwUNarutoScanner>();

        _harmony = new Harmony(PluginGuid);
        UwUNarutoPatches.Apply(_harmony);
        Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchSelf();
        UwUNarutoAssets.Unload();
    }

    internal static void DebugLog(string message)
    {
        // The null check lets calls made before Awake return without logging.
        if (Settings != null && Settings.DebugLogs.Value)
            Log.LogInfo(message);
    }
}
