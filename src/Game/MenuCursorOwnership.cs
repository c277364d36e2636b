/*
 * Harmony prefixes on the game's cursor update, unlock and positioning, and on the menu cursor's
 * Show, skip the originals while MenuInput.Capturing is set. This keeps the game from relocking,
 * moving or showing its own cursor during that time.
 */
using HarmonyLib;

namespace RepoClientTools.Game
{
    [HarmonyPatch]
    internal static class MenuCursorOwnership
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CursorManager), "Update");
            yield return AccessTools.Method(typeof(CursorManager), nameof(CursorManager.Unlock));
            yield return AccessTools.Method(typeof(CursorManager), nameof(CursorManager.PositionSet));
            yield return AccessTools.Method(typeof(MenuCursor), nameof(MenuCursor.Show));
        }

        private static bool Prefix() { return !MenuInput.Capturing; }
    }
}
