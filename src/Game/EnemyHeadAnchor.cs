using UnityEngine;

namespace RepoClientTools.Game
{
    internal static class EnemyHeadAnchor
    {
        /// <summary>
        /// worldAnchor sits just above the top of the enemy's body: the bounds of the renderers
        /// under meshParent, else under the enemy, or the enemy's centre when it has none.
        /// </summary>
        public static Vector3 ScreenPosition(Camera camera, Enemy enemy, EnemyHealth health, out Vector3 worldAnchor)
        {
            Transform root = health.meshParent ? health.meshParent : enemy.transform;
            Vector3 top = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position;
            Bounds bounds = default;
            bool found = false;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled) continue;
                // The first renderer seeds the bounds, so the origin is not pulled in.
                if (found) bounds.Encapsulate(renderer.bounds);
                else bounds = renderer.bounds;
                found = true;
            }
            if (found) top = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            worldAnchor = top + Vector3.up * 0.25f;
            return GameplayProjection.ToScreen(camera, worldAnchor);
        }
    }
}
