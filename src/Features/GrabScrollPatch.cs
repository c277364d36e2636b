using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RepoClientTools.Features;

/// <summary>
/// Scales the distance change the game's own grabber update made for a scroll, so each notch moves
/// the held item by the slider's multiple of the game's step, within the grabber's range.
/// </summary>
[HarmonyPatch(typeof(PhysGrabber), "Update")]
internal static class GrabScrollPatch
{
    internal static GrabScroll Feature;
    internal static ConfigEntry<bool> Enabled;
    internal static ManualLogSource Log;
    private static readonly AccessTools.FieldRef<PhysGrabber, float>? Distance = Field("pullerDistance"),
        MinDistance = Field("minDistanceFromPlayer"), MaxDistance = Field("maxDistanceFromPlayer");
    private static bool warned;

    // Null when the game has no such float field; the patch then leaves scrolling to the game.
    private static AccessTools.FieldRef<PhysGrabber, float>? Field(string name)
    {
        var field = AccessTools.Field(typeof(PhysGrabber), name);
        return field != null && field.FieldType == typeof(float) ? AccessTools.FieldRefAccess<PhysGrabber, float>(field) : null;
    }

    /// <summary>
    /// Records the local grabber's distance before the update. NaN means this update is left alone.
    /// </summary>
    private static void Prefix(PhysGrabber __instance, out float __state)
    {
        __state = float.NaN;
        if (Enabled?.Value != true || Feature == null || __instance != PhysGrabber.instance || SemiFunc.InputScrollY() == 0f) return;
        if (Distance == null || MinDistance == null || MaxDistance == null)
        {
            if (!warned) Log?.LogWarning("Grab scroll: the grabber's distance fields cannot be read; scrolling is left to the game.");
            warned = true;
            return;
        }
        __state = Distance(__instance);
    }

    private static void Postfix(PhysGrabber __instance, float __state)
    {
        if (float.IsNaN(__state)) return;
        // Example: the game's 0.2 step at sensitivity 3 becomes 0.6.
        float change = Distance!(__instance) - __state;
        if (change != 0f)
            Distance(__instance) = Mathf.Clamp(__state + change * Feature.Sensitivity, MinDistance!(__instance), MaxDistance!(__instance));
    }
}
