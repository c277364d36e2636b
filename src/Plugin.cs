/*
 * Runs as a BepInEx plugin that builds a set of client features, a settings menu and a fullscreen
 * map, then drives all of them from Unity's frame callbacks. Awake registers each feature with a
 * registry bound to the plugin config, passes some registration results to static patch members,
 * and applies every Harmony patch in the assembly. Update lets an open full map claim input first,
 * LateUpdate ticks features, and OnGUI draws either the full map alone or the features, legend and
 * menu. A scene change closes both overlays and resets features, and OnDestroy unhooks, disposes
 * and unpatches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using RepoClientTools.Core;
using RepoClientTools.Features;
using RepoClientTools.Game;
using RepoClientTools.UI;

namespace RepoClientTools;

[BepInPlugin(Id, "R.E.P.O. Client Tools", Version)]
[DefaultExecutionOrder(-500)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Version = "0.0.1";
    private const string Id = "repo.clienttools";

    private FeatureRegistry features = null!;
    private SettingsMenu menu = null!;
    private FullScreenMap fullMap = null!;
    private Harmony? harmony;

    private void Awake()
    {
        var preferences = new MenuPreferences(Config);
        features = new FeatureRegistry(Config, Logger);
        // The value returned by Add is kept on a static member so patch code can read it without
        // holding the registry.
        PlayerNames.Enabled = features.Add(new PlayerNames());
        features.Add(new ZundamonTextChat(this, Logger, Config));
        features.Add(new EnemyHealthDisplay());
        var grabScroll = new GrabScroll(Config);
        GrabScrollPatch.Feature = grabScroll;
        GrabScrollPatch.Enabled = features.Add(grabScroll);
        GrabScrollPatch.Log = Logger;
        features.Add(new AlwaysVisibleMap(Logger));
        features.Add(new RevealRooms());
        features.Add(new TruckRoute());
        features.Add(new EnemyMapMarkers(Config, preferences));
        features.Add(new AllyMapMarkers(Config));
        features.Add(new ValuableMapMarkers(Config));
        // Preserve an older weapon/utility setting when the grouped item preference is first written.
        bool hadItemMarkers = Config.Bind(
            "Map", "WeaponMapMarkers", false, (ConfigDescription?)null).Value ||
            Config.Bind("Map", "UtilityItemMapMarkers", false, (ConfigDescription?)null).Value;
        // Bind applies its default only when the key is absent from the config file, so a stored
        // ItemsMapMarkers value is kept; with an old WeaponMapMarkers=true and no ItemsMapMarkers
        // entry, the new entry starts true.
        Config.Bind("Map", "ItemsMapMarkers", hadItemMarkers, (ConfigDescription?)null);
        features.Add(new ItemMapMarkers(Config));
        menu = new SettingsMenu(features, preferences);
        fullMap = new FullScreenMap(preferences);

        harmony = new Harmony(Id);
        harmony.PatchAll();
        SceneManager.activeSceneChanged += OnSceneChanged;
    }

    private void Update()
    {
        // F4 has top priority so it can close the overlay before the overlay handles its own input.
        if (fullMap.IsOpen && !(Keyboard.current?.f4Key.wasPressedThisFrame ?? false))
        {
            fullMap.Update();
            return;
        }
        // Reached only when F4 was pressed while the overlay was open; the menu then updates in
        // the same frame.
        if (fullMap.IsOpen) fullMap.Close();
        menu.Update();
        // Skipped while the menu captures input, so keys pressed inside the menu do not toggle the
        // map.
        if (!MenuInput.Capturing) fullMap.Update();
    }

    private void LateUpdate()
    {
        menu.UpdateSkin();
        fullMap.LateUpdate();
        features.Tick();
    }

    private void OnGUI()
    {
        if (fullMap.IsOpen)
        {
            fullMap.Draw();
            // The overlay may have closed itself through its own button during Draw.
            if (fullMap.IsOpen && Event.current.type == EventType.Repaint) menu.DrawMapLegend(true);
            return;
        }
        // Feature overlays and the legend paint only on Repaint, but the menu gets every event so
        // it can handle clicks and keys.
        if (Event.current.type == EventType.Repaint)
        {
            features.Draw();
            menu.DrawMapLegend(false);
        }
        menu.Draw();
    }

    private void OnSceneChanged(Scene oldScene, Scene newScene)
    {
        fullMap.Close();
        menu.Close();
        menu.ResetSkin();
        features.Reset();
    }

    private void OnDestroy()
    {
        SceneManager.activeSceneChanged -= OnSceneChanged;
        // The null checks cover a destroy that happens before Awake assigned these fields.
        fullMap?.Dispose();
        menu?.Dispose();
        features?.Reset();
        harmony?.UnpatchSelf();
    }
}
