using UnityEngine;

namespace RepoClientTools.Game
{
    internal static class GameplayProjection
    {
        public static Camera Camera => Camera.main;

        /// <summary>
        /// The game renders gameplay into a smaller texture, so the camera's own pixels are not the
        /// Screen's. The viewport point is scaled to Screen pixels instead; z stays the depth.
        /// </summary>
        public static Vector3 ToScreen(Camera camera, Vector3 worldPoint)
        {
            Vector3 viewport = camera.WorldToViewportPoint(worldPoint);
            return new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, viewport.z);
        }
    }
}
