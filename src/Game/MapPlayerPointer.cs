/*
 * Draws, in IMGUI, an arrow on the map area at the local player's map position, pointing where the
 * gameplay camera faces on the horizontal plane. The player position and a point one unit ahead
 * are both projected through the map camera and turned into GUI coordinates. Their difference
 * gives the arrow's angle.
 */
using UnityEngine;

namespace RepoClientTools.Game
{
    internal static class MapPlayerPointer
    {
        public static void Draw(Map map, Camera camera, Rect area, float size)
        {
            PlayerAvatar local = LocalGame.Player;
            Camera view = GameplayProjection.Camera;
            if (!camera || !view || !LocalGame.IsAlive(local)) return;

            Vector3 position = local.transform.position;
            Vector3 center = camera.WorldToViewportPoint(MapAccess.ToMapPosition(map, position));
            Vector3 viewForward = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up);
            // When the view looks nearly straight up or down, its flattened forward vector
            // vanishes, so the player's body facing is used instead.
            if (viewForward.sqrMagnitude < 0.001f) viewForward = Vector3.ProjectOnPlane(local.transform.forward, Vector3.up);
            Vector3 ahead = camera.WorldToViewportPoint(MapAccess.ToMapPosition(map, position + viewForward.normalized));
            // Viewport y grows upward but GUI y grows downward, hence the flip.
            Vector2 pivot = new Vector2(area.x + center.x * area.width, area.y + (1f - center.y) * area.height);
            // Skips points behind the map camera or outside the area.
            if (center.z <= 0f || !area.Contains(pivot)) return;

            Vector2 direction = new Vector2((ahead.x - center.x) * area.width, (center.y - ahead.y) * area.height);
            // Zero means straight up the screen, and angles grow clockwise. For example, direction
            // (1, 0), to the right, gives Atan2(1, 0) = 90.
            float angle = Mathf.Atan2(direction.x, -direction.y) * Mathf.Rad2Deg;
            GUI.BeginGroup(area);
            // BeginGroup moves the origin to the area's corner, so the pivot is shifted into group
            // space.
            Vector2 localPivot = pivot - area.position;
            Matrix4x4 saved = GUI.matrix;
            try
            {
                GUIUtility.RotateAroundPivot(angle, localPivot);
                Paint(new Rect(localPivot.x - size * 0.5f, localPivot.y - size * 0.5f, size, size), Color.black, size);
                Paint(new Rect(localPivot.x - size * 0.13f, localPivot.y - size * 0.95f, size * 0.26f, size), Color.black, 2f);
                Color frost = new Color(0.20f, 0.95f, 1f);
                Paint(new Rect(localPivot.x - size * 0.36f, localPivot.y - size * 0.36f, size * 0.72f, size * 0.72f), frost, size);
                Paint(new Rect(localPivot.x - size * 0.055f, localPivot.y - size * 0.88f, size * 0.11f, size * 0.88f), Color.white, 1f);
                // Dock is the shaft's tip, 0.83 of size above the pivot because GUI y points down.
                // The two fins hang from it at plus and minus 45 degrees.
                Vector2 dock = localPivot + Vector2.down * (size * 0.83f);
                Rect fin = new Rect(dock.x - size * 0.06f, dock.y, size * 0.12f, size * 0.34f);
                // RotateAroundPivot applies its turn after the current matrix, so each fin starts
                // from the saved matrix, turns about the unturned tip, then turns with the arrow.
                GUI.matrix = saved;
                GUIUtility.RotateAroundPivot(45f, dock);
                GUIUtility.RotateAroundPivot(angle, localPivot);
                Paint(fin, Color.white, 1f);
                GUI.matrix = saved;
                GUIUtility.RotateAroundPivot(-45f, dock);
                GUIUtility.RotateAroundPivot(angle, localPivot);
                Paint(fin, Color.white, 1f);
            }
            finally { GUI.matrix = saved; GUI.EndGroup(); }
        }

        private static void Paint(Rect area, Color color, float radius)
        {
            GUI.DrawTexture(area, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, radius);
        }
    }
}
