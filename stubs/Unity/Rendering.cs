// Stand-in for the Unity engine: cameras, renderers, textures, materials, fonts and the render
// pipeline callbacks. Nothing is drawn; each camera records which renderers it would draw.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox, SolidColor }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum TextureFormat { RGBA32 }
    public enum SpriteMeshType { FullRect }

    public class Camera : Behaviour
    {
        public float depth, orthographicSize = 5, fieldOfView = 60, nearClipPlane = 0.3f, farClipPlane = 1000;
        public int cullingMask = -1;
        public bool orthographic, allowHDR = true, allowMSAA = true, allowDynamicResolution, useOcclusionCulling = true;
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new(0.19f, 0.3f, 0.47f, 0);
        float? aspectSet;
        // Stand-in member: the renderers this camera drew in the last render step.
        public List<Renderer> Drawn = new();

        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));
        public float aspect
        {
            get => aspectSet ?? (targetTexture ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height);
            set => aspectSet = value;
        }
        /// <summary>
        /// Empty because this stub keeps no projection matrix, whereas Unity puts the projection
        /// back to one computed from the camera's settings.
        /// </summary>
        public void ResetProjectionMatrix() { }

        // Copies the settings, not the transform.
        public void CopyFrom(Camera other)
        {
            (depth, orthographicSize, fieldOfView, nearClipPlane, farClipPlane) = (other.depth, other.orthographicSize, other.fieldOfView, other.nearClipPlane, other.farClipPlane);
            (cullingMask, orthographic, allowHDR, allowMSAA, allowDynamicResolution, useOcclusionCulling) = (other.cullingMask, other.orthographic, other.allowHDR, other.allowMSAA, other.allowDynamicResolution, other.useOcclusionCulling);
            (targetTexture, clearFlags, backgroundColor, aspectSet) = (other.targetTexture, other.clearFlags, other.backgroundColor, other.aspectSet);
        }

        // x, y in 0..1 from the bottom left; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
                return new(0.5f + p.x / (2 * orthographicSize * aspect), 0.5f + p.y / (2 * orthographicSize), p.z);
            float h = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2) * p.z;
            return new(0.5f + p.x / (2 * h * aspect), 0.5f + p.y / (2 * h), p.z);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff;
        public Material sharedMaterial;
        public int sortingLayerID, sortingOrder;
        // A unit box around the transform; a TextMesh's box follows its text.
        public Bounds localBounds
        {
            get
            {
                var text = GetComponent<TextMesh>();
                if (text == null) return new Bounds(Vector3.zero, Vector3.one);
                float h = 0.1f * text.characterSize * (text.fontSize > 0 ? text.fontSize : 13), w = 0.5f * h * (text.text ?? "").Length;
                return new Bounds(new Vector3(text.anchor == TextAnchor.MiddleLeft ? w / 2 : 0, 0), new Vector3(w, w > 0 ? h : 0, 0));
            }
        }
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var s = Vector3.Scale(local.size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(local.center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class TextMesh : Component
    {
        public string text = "";
        public TextAnchor anchor;
        public Font font;
        public int fontSize;
        public float characterSize = 1;
        public FontStyle fontStyle;
        public bool richText = true;
        public Color color = Color.white;
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Only the texture's name is kept; rect, pivot and pixels per unit are ignored, so the
        /// sprite has none of the geometry a Unity sprite would have.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { name = texture ? texture.name : "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit);
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader carrying the name, where Unity returns null when no shader
        /// of that name exists.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        // Its one texture property is _MainTex.
        public Material(Shader shader) { }
        public Texture mainTexture { get; set; }
        public bool HasProperty(string name) => name == "_MainTex";
        public Texture GetTexture(string name) => name == "_MainTex" ? mainTexture : null;
        public string[] GetTexturePropertyNames() => new[] { "_MainTex" };
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        // Pixels are not kept: nothing reads them back.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => white ? white : white = new Texture2D(4, 4, TextureFormat.RGBA32, true) { name = "UnityWhite" };
        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public struct RenderTextureDescriptor
    {
        public int msaaSamples;
    }

    public class RenderTexture : Texture
    {
        bool created;
        public int antiAliasing = 1;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTextureDescriptor descriptor => new() { msaaSamples = antiAliasing };
        /// <summary>
        /// Only a flag: nothing is allocated and creation always succeeds.
        /// </summary>
        public bool Create() => created = true;
        public bool IsCreated() => created;
        public void Release() => created = false;
    }

    public class Font : Object
    {
        Material fontMaterial;
        public Material material => fontMaterial ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new() { name = fontnames[0] };
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Hands back the requested sample count unchanged, so every count passes as supported,
        /// where Unity reports what the device allows.
        /// </summary>
        public static int GetRenderTextureSupportedMSAASampleCount(RenderTextureDescriptor desc) => desc.msaaSamples;
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;

        internal static void Raise(bool begin, Camera camera) =>
            (begin ? beginCameraRendering : endCameraRendering)?.Invoke(default, camera);

        // Drops handlers that belonged to destroyed objects.
        internal static void Prune()
        {
            beginCameraRendering = EngineHost.Prune(beginCameraRendering);
            endCameraRendering = EngineHost.Prune(endCameraRendering);
        }
    }
}
