/*
 * Locates the render texture the handheld map shows and the camera drawing into it, and converts
 * world positions into the map overlay's space.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoClientTools.Game
{
    internal static class MapAccess
    {
        private static readonly AccessTools.FieldRef<MapToolController, bool> ToolActive =
            AccessTools.FieldRefAccess<MapToolController, bool>("Active");

        public static bool IsHandheldOpen => MapToolController.instance && ToolActive(MapToolController.instance);

        /// <summary>
        /// Search order: the tool display material's main texture, then any of its texture
        /// properties holding a live RenderTexture, then the first camera under ActiveParent
        /// (inactive included) with a target texture, then any loaded texture with the fixed name;
        /// null if all of these fail.
        /// </summary>
        public static RenderTexture FindTexture(Map map)
        {
            MapToolController tool = MapToolController.instance;
            Material toolMaterial = tool && tool.DisplayMesh ? tool.DisplayMesh.sharedMaterial : null;
            if (toolMaterial)
            {
                if (toolMaterial.HasProperty("_MainTex") && toolMaterial.mainTexture is RenderTexture texture && texture)
                    return texture;
                foreach (string property in toolMaterial.GetTexturePropertyNames())
                    if (toolMaterial.GetTexture(property) is RenderTexture found && found)
                        return found;
            }
            if (map.ActiveParent)
                foreach (Camera camera in map.ActiveParent.GetComponentsInChildren<Camera>(true))
                    if (camera.targetTexture)
                        return camera.targetTexture;
            foreach (RenderTexture texture in Resources.FindObjectsOfTypeAll<RenderTexture>())
                if (texture.name == "Dirt Finder Map Texture")
                    return texture;
            return null;
        }

        /// <summary>
        /// Prefers a camera under ActiveParent that targets the found texture, then searches every
        /// camera in the scene, inactive ones included. Returns null when no texture is found.
        /// </summary>
        public static Camera FindCamera(Map map)
        {
            RenderTexture texture = FindTexture(map);
            if (!texture) return null;
            if (map.ActiveParent)
                foreach (Camera camera in map.ActiveParent.GetComponentsInChildren<Camera>(true))
                    if (camera.targetTexture == texture)
                        return camera;
            foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (camera.targetTexture == texture)
                    return camera;
            return null;
        }

        public static Vector3 ToMapPosition(Map map, Vector3 worldPosition)
        {
            // Flattens height, scales, then offsets. World (10, 5, -4) with Scale 0.1 and the
            // overlay parent at (100, 2, 50) gives (101, 2, 49.6).
            return (new Vector3(worldPosition.x, 0f, worldPosition.z) * map.Scale) + map.OverLayerParent.position;
        }
    }
}
