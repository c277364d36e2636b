/*
 * Keeps the level map on screen as a top-right HUD panel while the local player is alive in a
 * level and the handheld map is closed. Tick binds to the current Map instance and resets when it
 * is lost or changes. It polls for the vanilla render texture and map camera once per second, and
 * switches the map on when it is off, remembering that it did so. With a source camera,
 * UpdateHudCamera builds a second camera that renders into a larger antialiased texture. Draw
 * shows that texture when it is ready and otherwise shows the vanilla one, and Reset undoes the
 * forced activation and destroys what was created.
 */
using BepInEx.Logging;
using RepoClientTools.Core;
using RepoClientTools.Game;
using UnityEngine;

namespace RepoClientTools.Features;

internal sealed class AlwaysVisibleMap : Feature
{
    private readonly ManualLogSource log;
    private Map? owner;
    private Camera? sourceCamera;
    private Camera? hudCamera;
    private RenderTexture? vanillaTexture;
    private RenderTexture? highResolution;
    /// <summary>
    /// True only when this feature switched the map on itself, so Reset switches it back off only
    /// in that case.
    /// </summary>
    private bool forced;
    private bool warnedMissingTexture;
    /// <summary>
    /// Unscaled time of the next texture and camera lookup; 0 means look on the next tick.
    /// </summary>
    private float nextTextureCheck;

    public override string Category => "Map";
    public override string Key => "AlwaysVisibleMap";
    public override string Label => "High-resolution map HUD";
    public override string JapaneseLabel => "高画質マップを右上に常時表示";

    public AlwaysVisibleMap(ManualLogSource log) => this.log = log;

    public override void Tick()
    {
        var map = Map.Instance;
        if (map == null || !LocalGame.InLevel || !LocalGame.IsAlive(LocalGame.Player))
        {
            // Reset runs only when bound, so idle ticks outside a level do no work.
            if (owner != null) Reset();
            return;
        }
        if (owner != map)
        {
            // The HUD camera is parented under the old map, so it must be torn down before binding
            // the new one.
            Reset();
            owner = map;
        }
        if (MapAccess.IsHandheldOpen)
        {
            // Cleared so that a later Reset will not switch off the map while the handheld still
            // uses it; the map is forced on again once the handheld closes if it is then inactive.
            forced = false;
            if (hudCamera != null) hudCamera.enabled = false;
            return;
        }
        if (vanillaTexture == null || sourceCamera == null)
        {
            // Unscaled time keeps the one-second throttle working even when the time scale is
            // zero.
            if (Time.unscaledTime >= nextTextureCheck)
            {
                nextTextureCheck = Time.unscaledTime + 1f;
                vanillaTexture = MapAccess.FindTexture(map);
                sourceCamera = MapAccess.FindCamera(map);
                // The warning is logged once per binding; Reset clears the flag.
                if (vanillaTexture == null && !warnedMissingTexture)
                {
                    warnedMissingTexture = true;
                    log.LogWarning("Vanilla map render texture unavailable; waiting for the map camera or display.");
                }
            }
        }
        if (vanillaTexture == null) return;
        if (!map.Active)
        {
            map.ActiveSet(true);
            forced = true;
        }
        // Without a source camera the HUD falls back to the vanilla texture, so the extra camera
        // stays off.
        if (sourceCamera != null) UpdateHudCamera();
        else if (hudCamera != null) hudCamera.enabled = false;
    }

    private void UpdateHudCamera()
    {
        if (hudCamera == null)
        {
            var cameraObject = new GameObject("Client Tools map HUD camera");
            // Tick has already set owner before this runs; parenting ties the camera's lifetime to
            // the map object.
            cameraObject.transform.SetParent(owner!.transform, false);
            hudCamera = cameraObject.AddComponent<Camera>();
            // Looks for a "Scanlines" sibling under the source camera's parent and, when found,
            // attaches a filter for it.
            var scanlines = sourceCamera!.transform.parent == null ? null : sourceCamera.transform.parent.Find("Scanlines");
            if (scanlines != null) cameraObject.AddComponent<HudScanlineFilter>().Configure(hudCamera, scanlines);
            // The width is fixed at 768 and the height keeps the vanilla aspect, e.g. a 256×192
            // source gives 768×576, with a 24-bit depth buffer.
            highResolution = new RenderTexture(768, Mathf.RoundToInt(768f * vanillaTexture!.height / vanillaTexture.width), 24)
            {
                name = "Client Tools map HUD",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // MSAA must be part of creation; setting it afterwards
            // would not allocate the final antialiased render surface.
            var descriptor = highResolution.descriptor;
            descriptor.msaaSamples = 2;
            // Asks for 2 samples, and the call returns the count the device supports for this
            // descriptor.
            highResolution.antiAliasing = SystemInfo.GetRenderTextureSupportedMSAASampleCount(descriptor);
            highResolution.Create();
        }
        // Copied on every update so the HUD follows the source camera, then overridden below
        // because CopyFrom also brings the source's target texture and clear settings.
        hudCamera.CopyFrom(sourceCamera!);
        hudCamera.transform.SetPositionAndRotation(sourceCamera!.transform.position, sourceCamera.transform.rotation);
        hudCamera.targetTexture = highResolution;
        hudCamera.clearFlags = CameraClearFlags.SolidColor;
        hudCamera.backgroundColor = new Color(.025f, .038f, .055f);
        hudCamera.allowHDR = false;
        hudCamera.allowMSAA = true;
        hudCamera.allowDynamicResolution = false;
        hudCamera.useOcclusionCulling = false;
        // One above the source depth so it renders after the source camera.
        hudCamera.depth = sourceCamera!.depth + 1f;
        hudCamera.enabled = true;
    }

    public override void Draw()
    {
        // Nothing is drawn until a vanilla texture has been found, or while the handheld shows the
        // map.
        if (owner == null || !owner.Active || vanillaTexture == null || MapAccess.IsHandheldOpen) return;
        var texture = hudCamera != null && hudCamera.enabled && highResolution != null && highResolution.IsCreated()
            ? highResolution
            : vanillaTexture;
        // The region is a fixed fraction of the screen; at 1920×1080 it starts at (1363.2, 153.36)
        // and is 349.44×321.84.
        var region = new Rect(Screen.width * .71f, Screen.height * .142f, Screen.width * .182f, Screen.height * .298f);
        var imageAspect = (float)texture.width / texture.height;
        // Fits the image inside the region and leaves 10 px for the frame; with a 4:3 image the
        // width is min(349.44, 429.12) − 10 = 339.44 and the height is 254.58.
        var fittedWidth = Mathf.Min(region.width, region.height * imageAspect) - 10f;
        var fittedHeight = fittedWidth * texture.height / texture.width;
        var rect = new Rect(region.center.x - fittedWidth * .5f, region.center.y - fittedHeight * .5f,
            fittedWidth, fittedHeight);
        var frame = new Rect(rect.x - 5f, rect.y - 5f, rect.width + 10f, rect.height + 10f);
        // A soft shadow offset slightly downward, drawn under the 5 px frame.
        GUI.DrawTexture(new Rect(frame.x - 3f, frame.y - 1f, frame.width + 6f, frame.height + 6f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0f, 0f, 0f, .6f), 0, 10);
        GUI.DrawTexture(frame, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(.15f, .2f, .26f), 0, 8);
        GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, false, 0, Color.white, 0, 4);
        // The pointer is projected with the same camera that produced the displayed texture.
        MapPlayerPointer.Draw(owner, hudCamera != null && hudCamera.enabled ? hudCamera : sourceCamera!, rect, 16f);
    }

    public override void Reset()
    {
        // The map is left on while the handheld is open, because the handheld needs it.
        if (forced && owner != null && !MapAccess.IsHandheldOpen) owner.ActiveSet(false);
        if (hudCamera != null)
        {
            hudCamera.enabled = false;
            // The target is detached before the camera is destroyed, and the texture is released
            // before it is destroyed.
            hudCamera.targetTexture = null;
            Object.Destroy(hudCamera.gameObject);
        }
        if (highResolution != null)
        {
            highResolution.Release();
            Object.Destroy(highResolution);
        }
        forced = false;
        owner = null;
        sourceCamera = null;
        hudCamera = null;
        vanillaTexture = null;
        highResolution = null;
        warnedMissingTexture = false;
        nextTextureCheck = 0;
    }
}
