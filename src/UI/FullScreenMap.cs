/*
 * Shows the game's map layers fullscreen by rendering them with a private orthographic camera into
 * a RenderTexture and drawing that texture, room labels, the player pointer and a toolbar through
 * IMGUI. Update opens on the configured key and closes whenever the map instance, level or player
 * state stops being valid, or on the toggle, Escape or the options input. LateUpdate creates the
 * camera from a template the map provides, sizes the texture to MapRect and places the camera
 * above center, with zoom as its orthographic size. FitFloor derives center and zoom from a
 * floor's renderer bounds, Draw applies drag and wheel changes, and Close tears down the camera
 * and texture.
 */
using System.Collections.Generic;
using RepoClientTools.Core;
using RepoClientTools.Game;
using UnityEngine;

namespace RepoClientTools.UI;

/// <summary>Fullscreen overlay that renders REPO's map layers through a top-down orthographic camera.</summary>
internal sealed class FullScreenMap
{
    private static readonly Color Background = new(0.026f, 0.043f, 0.062f);
    private static readonly Color Panel = new(0.063f, 0.086f, 0.119f);
    private static readonly Color Border = new(0.15f, 0.20f, 0.28f);
    private static readonly Color Accent = new(0.32f, 0.84f, 0.95f);
    private readonly MenuPreferences preferences;
    private readonly ModalCursor cursor = new();
    private readonly FullMapLabels labels = new();
    private readonly List<MapLayer> floors = new();
    private Map? map;
    private Camera? camera;
    private RenderTexture? texture;
    private FullMapRenderView? renderView;
    /// <summary>
    /// Set when this class switched the map on, so Close knows to switch it back off.
    /// </summary>
    private bool forcedMap;
    private bool dragging;
    /// <summary>
    /// floor is the layer being shown and playerFloor the player's layer last seen; the pointer is
    /// drawn only when they match.
    /// </summary>
    private int floor;
    private int playerFloor;
    /// <summary>
    /// Orthographic half-height in world units, so smaller values zoom in.
    /// </summary>
    private float zoom = 2f;
    private float fitZoom = 2f;
    /// <summary>
    /// Unscaled time before which no new camera template search is made.
    /// </summary>
    private float nextCameraCheck;
    private Vector2 center;
    private Font? font;
    private GUIStyle? heading;
    private GUIStyle? button;
    private GUIStyle? info;

    public bool IsOpen { get; private set; }

    public FullScreenMap(MenuPreferences preferences)
    {
        this.preferences = preferences;
    }

    /// <summary>
    /// 24 px side margins, a top edge below the 54 px header, and 142 px of vertical chrome; at
    /// 1920×1080 this gives (24, 66, 1872, 938), and the Max calls keep both sizes at least 1.
    /// </summary>
    private Rect MapRect => new(24f, 66f, Mathf.Max(1f, Screen.width - 48f), Mathf.Max(1f, Screen.height - 142f));

    public void Update()
    {
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        var key = preferences.FullMapKey.Value;
        bool toggle = keyboard != null && key != UnityEngine.InputSystem.Key.None && keyboard[key].wasPressedThisFrame;
        if (IsOpen)
        {
            // REPO can rebuild or close its map object during round transitions. Close without touching dead engine state.
            if (!map || map != Map.Instance || !LocalGame.InLevel || !LocalGame.IsAlive(LocalGame.Player) ||
                toggle || keyboard?.escapeKey.wasPressedThisFrame == true || (InputManager.instance && SemiFunc.InputDown(InputKey.OptionsMenu)))
                Close();
            else
            {
                cursor.Refresh();
                EnsureMapActive();
                // When the player changes floor, the view refits to the new floor.
                if (map!.PlayerLayer != playerFloor)
                {
                    playerFloor = map.PlayerLayer;
                    FitFloor(playerFloor);
                }
            }
            return;
        }
        if (toggle && Application.isFocused && SemiFunc.NoTextInputsActive() &&
            LocalGame.InLevel && LocalGame.IsAlive(LocalGame.Player) && Map.Instance) Open(Map.Instance);
    }

    private void Open(Map owner)
    {
        map = owner;
        IsOpen = true;
        EnsureMapActive();
        cursor.Open();
        playerFloor = map.PlayerLayer;
        FitFloor(playerFloor);
    }

    /// <summary>
    /// Called from both Update and LateUpdate, so whenever the map is found inactive while open it
    /// is turned back on and marked as forced.
    /// </summary>
    private void EnsureMapActive()
    {
        if (!map!.Active)
        {
            forcedMap = true;
            map.ActiveSet(true);
        }
    }

    public void LateUpdate()
    {
        if (!IsOpen || !map) return;
        EnsureMapActive();
        // Searches for a template camera at most every 0.4 s until one is found.
        if (!camera && Time.unscaledTime >= nextCameraCheck)
        {
            nextCameraCheck = Time.unscaledTime + 0.4f;
            var template = MapAccess.FindCamera(map!);
            if (template) CreateCamera(template);
        }
        if (!camera) return;

        var rect = MapRect;
        float aspect = rect.width / rect.height;
        int width = Mathf.Clamp(Mathf.RoundToInt(rect.width), 320, 1920);
        // Width is clamped to 320–1920 and height follows the area's aspect, clamped to 128–1440;
        // a 1872×938 area yields a 1872×938 texture, and any mismatch is stretched when drawn.
        int height = Mathf.Clamp(Mathf.RoundToInt(width / aspect), 128, 1440);
        // The texture is rebuilt only when its size changes.
        if (!texture || texture.width != width || texture.height != height)
        {
            ReleaseTexture();
            texture = new RenderTexture(width, height, 24) { name = "Client Tools full map", filterMode = FilterMode.Bilinear };
            var descriptor = texture.descriptor;
            descriptor.msaaSamples = 4;
            // Requests 4x MSAA but keeps only what the platform reports as supported, set before
            // Create.
            texture.antiAliasing = SystemInfo.GetRenderTextureSupportedMSAASampleCount(descriptor);
            texture.Create();
            camera!.targetTexture = texture;
        }
        camera!.aspect = aspect;
        camera.orthographicSize = zoom;
        // Rotating 90° about X points the camera straight down; with near 0.05 and far 70 it sees
        // from about 24 above the map's origin down to 46 below.
        camera.transform.SetPositionAndRotation(
            new Vector3(center.x, map!.transform.position.y + 24f, center.y), Quaternion.Euler(90f, 0f, 0f));
    }

    private void CreateCamera(Camera source)
    {
        var owner = new GameObject("Client Tools full map camera");
        // Parenting under the map means the camera object is destroyed along with the map object.
        owner.transform.SetParent(map!.transform, false);
        camera = owner.AddComponent<Camera>();
        camera.CopyFrom(source);
        // The copied target is cleared; LateUpdate assigns this class's texture instead.
        camera.targetTexture = null;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Background;
        camera.orthographic = true;
        camera.nearClipPlane = 0.05f;
        camera.farClipPlane = 70f;
        camera.allowHDR = false;
        camera.allowMSAA = true;
        camera.allowDynamicResolution = false;
        camera.useOcclusionCulling = false;
        // A higher depth makes this camera render after the template camera.
        camera.depth = source.depth + 2f;
        // Clears any custom projection copied from the template so the orthographic settings take
        // effect.
        camera.ResetProjectionMatrix();
        renderView = owner.AddComponent<FullMapRenderView>();
        renderView.Configure(camera, source);
    }

    /// <summary>
    /// Keeps only layers holding at least one MapObject, inactive ones included, ordered by layer
    /// number.
    /// </summary>
    private void RefreshFloors()
    {
        floors.Clear();
        foreach (var candidate in map!.Layers)
            if (candidate && candidate.GetComponentInChildren<MapObject>(true))
                floors.Add(candidate);
        floors.Sort((left, right) => left.layer.CompareTo(right.layer));
    }

    private void FitFloor(int requested)
    {
        RefreshFloors();
        floor = requested;
        MapLayer? selected = floors.Find(item => item.layer == floor);
        // When the requested layer is missing, the nearest one is chosen; ties keep the earlier,
        // lower layer, so with floors 0 and 2 a request for 1 shows 0.
        if (!selected && floors.Count > 0)
        {
            selected = floors[0];
            foreach (var candidate in floors)
                if (Mathf.Abs(candidate.layer - requested) < Mathf.Abs(selected.layer - requested)) selected = candidate;
            floor = selected.layer;
        }
        // Without a usable floor or bounds, the view centres on the player at zoom 2.
        var player = MapAccess.ToMapPosition(map!, LocalGame.Player.transform.position);
        center = new Vector2(player.x, player.z);
        fitZoom = 2f;
        if (selected && TryBounds(selected!, out var bounds))
        {
            center = new Vector2(bounds.center.x, bounds.center.z);
            var rect = MapRect;
            // The fit covers the larger of the depth extent and the width extent converted through
            // the aspect, plus 8%; extents x=30, z=10 in a 1872×938 area give 30·938/1872 ≈ 15.0,
            // then about 16.2.
            fitZoom = Mathf.Max(1f, Mathf.Max(bounds.extents.z, bounds.extents.x * rect.height / rect.width) * 1.08f);
        }
        zoom = fitZoom;
    }

    /// <summary>
    /// Unions the bounds of the first renderer found under each MapObject; returns false when no
    /// renderer exists.
    /// </summary>
    private static bool TryBounds(MapLayer layer, out Bounds bounds)
    {
        bounds = default;
        bool found = false;
        foreach (var item in layer.GetComponentsInChildren<MapObject>(true))
        {
            var renderer = item.GetComponentInChildren<Renderer>(true);
            if (renderer)
            {
                if (found) bounds.Encapsulate(renderer.bounds);
                else bounds = renderer.bounds;
                found = true;
            }
        }
        return found;
    }

    private void CenterPlayer()
    {
        playerFloor = map!.PlayerLayer;
        FitFloor(playerFloor);
        var player = MapAccess.ToMapPosition(map!, LocalGame.Player.transform.position);
        center = new Vector2(player.x, player.z);
        // FitFloor has already selected the floor and set fitZoom; this then centres on the player
        // and zooms in to at most 3.
        zoom = Mathf.Min(fitZoom, 3f);
    }

    public void Draw()
    {
        if (!IsOpen) return;
        EnsureStyles();
        var rect = MapRect;
        // Input is handled before painting so drag and wheel changes use this event.
        HandlePointer(rect);

        Paint(new Rect(0, 0, Screen.width, Screen.height), Background);
        Paint(new Rect(0, 0, Screen.width, 54), Panel);
        Paint(new Rect(0, 54, Screen.width, 1), Border);
        Paint(new Rect(0, Screen.height - 63, Screen.width, 63), Panel);
        Paint(new Rect(0, Screen.height - 63, Screen.width, 1), Border);
        Paint(new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2), Border, 9f);
        if (texture)
        {
            GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, false, 0f, Color.white, 0f, 8f);
            labels.Draw(camera!, rect, font);
            // The pointer appears only while viewing the player's own floor.
            if (floor == playerFloor && Event.current.type == EventType.Repaint)
                MapPlayerPointer.Draw(map!, camera!, rect, 26f);
        }

        bool japanese = preferences.Japanese;
        Paint(new Rect(24, 18, 3, 18), Accent, 1.5f);
        GUI.Label(new Rect(37, 0, 145, 54), japanese ? "全画面マップ" : "Full map", heading);
        float right = Screen.width - 24f;
        // Returns at once because Close has released the texture and camera used below.
        if (DrawButton(new Rect(right - 80, 11, 80, 32), japanese ? "閉じる" : "Close", true)) { Close(); return; }
        if (DrawButton(new Rect(right - 164, 11, 76, 32), japanese ? "全体" : "Fit")) FitFloor(floor);
        if (DrawButton(new Rect(right - 270, 11, 98, 32), japanese ? "現在地" : "Player")) CenterPlayer();
        GUI.Label(new Rect(24, Screen.height - 28, Screen.width - 48, 24),
            japanese ? "ホイールで拡大・縮小   /   ドラッグで移動" : "Scroll to zoom   /   Drag to pan", info);
        // Shown until a template camera is found and the texture exists.
        if (!texture) GUI.Label(rect, japanese ? "マップを読み込み中…" : "Loading map…", info);
    }

    private void HandlePointer(Rect area)
    {
        var e = Event.current;
        // Release ends a drag wherever the cursor is, even outside the map area.
        if (e.type == EventType.MouseUp && e.button == 0) dragging = false;
        if (e.type == EventType.MouseDown && e.button == 0 && area.Contains(e.mousePosition))
        {
            // Track until release even if the cursor leaves its texture between events.
            dragging = true;
            e.Use();
        }
        if (e.type == EventType.MouseDrag && dragging)
        {
            // The visible height is 2·zoom world units across area.height pixels; zoom 10 over 938
            // px is about 0.021 units per pixel. X is negated so the map follows the cursor.
            float worldPerPixel = 2f * zoom / area.height;
            center += new Vector2(-e.delta.x * worldPerPixel, e.delta.y * worldPerPixel);
            e.Use();
        }
        if (e.type == EventType.ScrollWheel && area.Contains(e.mousePosition))
        {
            // Each wheel step scales zoom by 1.13, with positive delta zooming out, clamped
            // between 0.75 and the larger of 4 and three times the fit zoom.
            float next = Mathf.Clamp(zoom * Mathf.Pow(1.13f, e.delta.y), 0.75f, Mathf.Max(4f, fitZoom * 3f));
            var offset = e.mousePosition - area.center;
            // Shifts center by the change in world-per-pixel so the point under the cursor stays
            // put; going from 10 to 8.85 with the cursor 100 px right of centre on 938 px moves
            // center about 0.245 units toward it.
            center += new Vector2(offset.x, -offset.y) * (2f * (zoom - next) / area.height);
            zoom = next;
            e.Use();
        }
    }

    private void EnsureStyles()
    {
        if (heading != null) return;
        // The OS font names are tried in order.
        font = Font.CreateDynamicFontFromOSFont(new[] { "Yu Gothic UI", "Meiryo", "Arial" }, 21);
        heading = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontSize = 21, fontStyle = FontStyle.Bold };
        button = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        info = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
        if (font) heading.font = button.font = info.font = font;
    }

    private bool DrawButton(Rect rect, string text, bool close = false)
    {
        var mouse = Event.current.mousePosition;
        bool hovered = rect.Contains(mouse);
        Paint(rect, hovered ? Border : new Color(0.092f, 0.127f, 0.181f), 7f);
        button!.normal.textColor = close ? Accent : new Color(0.87f, 0.92f, 0.98f);
        GUI.Label(rect, text, button);
        // The label gives the visuals and an invisible button over the same rect reports the
        // click.
        return GUI.Button(rect, GUIContent.none, GUIStyle.none);
    }

    private static void Paint(Rect area, Color tint, float radius = 0f) =>
        GUI.DrawTexture(area, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, tint, 0f, radius);

    private void ReleaseTexture()
    {
        if (texture)
        {
            // Detaches the camera before releasing so it never renders into a freed texture.
            if (camera) camera!.targetTexture = null;
            texture!.Release();
            UnityEngine.Object.Destroy(texture);
        }
        texture = null;
    }

    public void Close()
    {
        // Idempotent, so Plugin and Dispose can call it freely.
        if (!IsOpen) return;
        IsOpen = false;
        dragging = false;
        cursor.Close();
        if (camera) camera!.enabled = false;
        ReleaseTexture();
        if (camera) UnityEngine.Object.Destroy(camera!.gameObject);
        // Only hide the map again when it was forced on and the handheld map is not in use.
        if (forcedMap && map && !MapAccess.IsHandheldOpen) map!.ActiveSet(false);
        forcedMap = false;
        camera = null;
        renderView = null;
        map = null;
        floors.Clear();
        // Reset so the next open searches for a camera immediately.
        nextCameraCheck = 0f;
    }

    public void Dispose()
    {
        Close();
        // The font is owned here, created by EnsureStyles, so it is destroyed on dispose.
        if (font) UnityEngine.Object.Destroy(font);
    }
}
