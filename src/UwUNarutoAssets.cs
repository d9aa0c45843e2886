/*
 * Loads one asset bundle from the plugin directory, selects a player prefab from it, and caches
 * both in static fields so that Create can instantiate copies. Load does nothing once a prefab is
 * cached, Create returns null until Load has succeeded, and Unload clears both fields.
 */
using System.IO;
using UnityEngine;

namespace Alranix.REPO.UwUNaruto
{
    internal static class UwUNarutoAssets
    {
        private static AssetBundle _bundle;
        private static GameObject _prefab;

        internal static bool Ready { get { return _prefab != null; } }

        internal static void Load()
        {
            if (_prefab != null)
                return;

            // The names are tried in order. For example, if only "UwUNaruto.bundle" exists, the
            // first three are skipped and that one is loaded.
            string[] candidates = new string[]
            {
                Path.Combine(UwUNarutoPlugin.PluginDirectory, "uwunaruto"),
                Path.Combine(UwUNarutoPlugin.PluginDirectory, "uwunaruto.bundle"),
                Path.Combine(UwUNarutoPlugin.PluginDirectory, "UwUNaruto"),
                Path.Combine(UwUNarutoPlugin.PluginDirectory, "UwUNaruto.bundle")
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(candidates[i]))
                {
                    // A file that exists but fails to load leaves _bundle null, so the loop moves
                    // on to the next name.
                    _bundle = AssetBundle.LoadFromFile(candidates[i]);
                    if (_bundle != null)
                        break;
                }
            }

            if (_bundle == null)
            {
                UwUNarutoPlugin.Log.LogError("Reina Kuroda asset bundle was not found beside the DLL.");
                return;
            }

            GameObject[] assets = _bundle.LoadAllAssets<GameObject>();
            for (int i = 0; i < assets.Length; i++)
            {
                // An exact name match is preferred. Otherwise the first loaded GameObject is used
                // as the prefab.
                if (assets[i] != null && assets[i].name == "UwUTemariPrefab")
                {
                    _prefab = assets[i];
                    break;
                }
            }

            if (_prefab == null && assets.Length > 0)
                _prefab = assets[0];

            // An empty bundle leaves Ready false even though _bundle stays set.
            if (_prefab == null)
                UwUNarutoPlugin.Log.LogError("Reina Kuroda asset bundle did not contain a player prefab.");
        }

        internal static GameObject Create(Transform parent)
        {
            if (_prefab == null)
                return null;
            // Passing false for worldPositionStays applies the prefab's local position, rotation
            // and scale relative to parent.
            return Object.Instantiate(_prefab, parent, false);
        }

        internal static void Unload()
        {
            // Passing false unloads the bundle data but leaves any assets already loaded and any
            // instances already created in place.
            if (_bundle != null)
                _bundle.Unload(false);
            _bundle = null;
            _prefab = null;
        }
    }
}
