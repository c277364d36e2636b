/*
 * Harmony prefixes make the game's input queries report nothing while Blocked: button checks
 * return false, and axes and vectors return zero. Blocked holds while Capturing is set and through
 * the frame stored in SuppressThroughFrame, so input from the frame a modal closes does not reach
 * gameplay.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoClientTools.Game
{
    internal static class MenuInput
    {
        public static bool Capturing { get; set; }
        /// <summary>
        /// Starts at -1, below any frame count, so nothing is suppressed until a value is stored. A
        /// value of 500 blocks through frame 500 and frees frame 501.
        /// </summary>
        public static int SuppressThroughFrame { get; set; } = -1;
        private static bool Blocked => Capturing || Time.frameCount <= SuppressThroughFrame;

        [HarmonyPatch]
        private static class Buttons
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(InputManager), nameof(InputManager.KeyDown));
                yield return AccessTools.Method(typeof(InputManager), nameof(InputManager.KeyHold));
                yield return AccessTools.Method(typeof(InputManager), nameof(InputManager.KeyUp));
            }

            private static bool Prefix(InputKey __0, ref bool __result)
            {
                // ToggleMap always passes through. Returning false skips the original and hands
                // back the false result.
                if (!Blocked || __0 == InputKey.ToggleMap) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class Axes
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(InputManager), nameof(InputManager.GetMovementX));
                yield return AccessTools.Method(typeof(InputManager), nameof(InputManager.GetMovementY));
                yield return AccessTools.Method(typeof(InputManager), nameof(InputManager.GetScrollY));
            }

            private static bool Prefix(ref float __result)
            {
                if (!Blocked) return true;
                __result = 0f;
                return false;
            }
        }

        [HarmonyPatch(typeof(InputManager), nameof(InputManager.GetMovement))]
        private static class Movement
        {
            private static bool Prefix(ref Vector2 __result)
            {
                if (!Blocked) return true;
                __result = Vector2.zero;
                return false;
            }
        }
        [HarmonyPatch(typeof(InputManager), nameof(InputManager.LookInputGet))]
        private static class Look
        {
            private static bool Prefix(ref InputDevice __0, ref Vector2 __result)
            {
                if (!Blocked) return true;
                // Also clears the device out parameter along with the look vector.
                __0 = null;
                __result = Vector2.zero;
                return false;
            }
        }
    }
}
