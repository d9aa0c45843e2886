/*
 * Every 0.75 seconds of unscaled time, while settings exist, are enabled and the assets are ready,
 * finds all loaded PlayerAvatarVisuals and passes each one that lives in a valid scene to
 * UwUNarutoAvatar.Attach.
 */
using UnityEngine;

namespace Alranix.REPO.UwUNaruto
{
    internal sealed class UwUNarutoScanner : MonoBehaviour
    {
        private float _nextScan;

        private void Update()
        {
            if (UwUNarutoPlugin.Settings == null || !UwUNarutoPlugin.Settings.Enabled.Value || !UwUNarutoAssets.Ready)
            {
                return;
            }
            if (Time.unscaledTime < _nextScan)
            {
                return;
            }

            // Unscaled time keeps the scan interval steady when the time scale is slowed or set to
            // zero.
            _nextScan = Time.unscaledTime + 0.75f;
            var visuals = Resources.FindObjectsOfTypeAll<PlayerAvatarVisuals>();
            foreach (var visual in visuals)
            {
                if (visual == null || visual.gameObject == null)
                {
                    continue;
                }
                // FindObjectsOfTypeAll also returns prefabs and assets outside any scene; this
                // check skips them.
                if (!visual.gameObject.scene.IsValid())
                {
                    continue;
                }
                UwUNarutoAvatar.Attach(visual);
            }
        }
    }
}
