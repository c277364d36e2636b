/*
 * Reads the local player and level state from game singletons, and from private PlayerAvatar
 * fields reached through Harmony field references bound once when the class initializes.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoClientTools.Game
{
    internal static class LocalGame
    {
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
        private static readonly AccessTools.FieldRef<PlayerAvatar, Vector3> LastNavmeshPosition =
            AccessTools.FieldRefAccess<PlayerAvatar, Vector3>("LastNavmeshPosition");
        private static readonly AccessTools.FieldRef<PlayerAvatar, string> DisplayName =
            AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");

        public static string Name(PlayerAvatar player) { return DisplayName(player); }

        /// <summary>
        /// Yields null when no PlayerController instance exists, without asking SemiFunc.
        /// </summary>
        public static PlayerAvatar Player => PlayerController.instance ? SemiFunc.PlayerAvatarLocal() : null;

        public static bool IsAlive(PlayerAvatar player)
        {
            // Unity's null check also treats a destroyed avatar as not alive, and the disabled
            // flag is read only after that check passes.
            return player && !IsDisabled(player);
        }

        public static Vector3 NavmeshPosition(PlayerAvatar player)
        {
            return LastNavmeshPosition(player);
        }

        /// <summary>
        /// Each check guards the next, so LevelGenerator.Generated is read only once a run level
        /// and a generator both exist.
        /// </summary>
        public static bool InLevel =>
            RunManager.instance && SemiFunc.RunIsLevel() &&
            LevelGenerator.Instance && LevelGenerator.Instance.Generated;

        /// <summary>
        /// Returns the position of the first path point whose room has Truck set. With no path
        /// points or no match it returns false and leaves position at zero.
        /// </summary>
        public static bool TryGetTruck(LevelGenerator generator, out Vector3 position)
        {
            position = default;
            if (generator.LevelPathPoints == null)
                return false;
            foreach (LevelPoint point in generator.LevelPathPoints)
            {
                if (point && point.Room && point.Room.Truck)
                {
                    position = point.transform.position;
                    return true;
                }
            }
            return false;
        }
    }
}
