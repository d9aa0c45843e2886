/*
 * Hooks the game's avatar visuals Start method with a Harmony postfix, so every avatar gets the
 * custom avatar attached right after its own Start has run.
 */
using System.Reflection;
using HarmonyLib;

namespace Alranix.REPO.UwUNaruto;

internal static class UwUNarutoPatches
{
    internal static void Apply(Harmony harmony)
    {
        MethodInfo? method = AccessTools.Method(typeof(PlayerAvatarVisuals), "Start");
        MethodInfo? postfix = AccessTools.Method(typeof(UwUNarutoPatches), nameof(PlayerAvatarVisualsStartPostfix));
        // If either method lookup fails, patching is skipped without throwing.
        if (method != null && postfix != null)
            harmony.Patch(method, postfix: new HarmonyMethod(postfix));
    }

    /// <summary>
    /// Harmony fills __instance by its name with the object whose Start just ran.
    /// </summary>
    private static void PlayerAvatarVisualsStartPostfix(PlayerAvatarVisuals __instance)
    {
        UwUNarutoAvatar.Attach(__instance);
    }
}
