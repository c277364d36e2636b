/*
 * Drives the map features through typed host commands and checks two outputs: the screen's label
 * lines and the "drawn" listing of what each camera rendered. Switch is the shared way in. It
 * opens the menu, scrolls until a row's quoted label is on screen, finds it with Where and clicks
 * it. Markers calls Switch twice around two renders, so a test can compare a feature's markers
 * before and after its caption option. Each test gets the fresh host that Play builds, so rows
 * switched on in one test are off again in the next.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class MapJobTests : Play
{
    /// <summary>
    /// These must equal the menu labels exactly, because Switch and Where look for them wrapped in
    /// double quotes.
    /// </summary>
    private const string Hud = "High-resolution map HUD", Route = "Truck route (yellow dots)", Enemies = "Always show enemies (red)";
    /// <summary>
    /// The full map's screen line: its name, its position and its size. Tests check it with
    /// Contains, so a change to any of the three fails them.
    /// </summary>
    private const string FullMap = "\"Client Tools full map\" 24,66 1872x938";

    // Opens the menu's Map tab, clicks each row near the top of its label (the list may cut off its lower part),
    // as a player does, and closes the menu.
    private void Switch(params string[] rows)
    {
        // The clicks in the loop below rely on this tab staying open until the closing F4.
        Run("key F4", "click 685 490");
        foreach (var row in rows)
        {
            // A wheel of -30 takes the list back to its start. If the row's label is not there,
            // +30 takes it to the end, so a row is only found when one of the list's two ends
            // shows it.
            var screen = Run("wheel 900 600 -30");
            if (!screen.Contains($"\"{row}\"")) screen = Run("wheel 900 600 30");
            // Where reports the top of the label, so adding 20 lands inside the row; for example a
            // label at y 612 is clicked at y 632. A label that is not found gives y 0, and the
            // click then lands at y 20.
            Run($"click 925 {Where(screen, row).Y + 20}");
        }
        // Closing the menu lets the commands that follow reach the game and the map.
        Run("key F4");
    }

    // Where the screen shows a text; (0, 0) when it does not.
    private static (int X, int Y) Where(string screen, string text)
    {
        // The label is escaped so that parentheses, as in the route row, match literally. Only
        // unsigned digits are taken, so a label at a negative position yields (0, 0).
        var at = Regex.Match(screen, $"\"{Regex.Escape(text)}\" (\\d+),(\\d+)");
        // Tests compare positions against this (0, 0) default as well as against real places.
        return at.Success ? (int.Parse(at.Groups[1].Value), int.Parse(at.Groups[2].Value)) : default;
    }

    // The map camera's markers of a feature and its captions: before and after the names option is switched on.
    private (string Plain, string Named) Markers(string feature, string names)
    {
        // The 20 frames give the markers time to refresh before the listing is taken; a refresh
        // comes about every 8 frames.
        Switch(feature);
        var plain = Run("map on", "frames 20", "drawn");
        // The map stays open while the names option is switched on, so both listings come from the
        // same open map.
        Switch(names);
        return (plain, Run("frames 20", "drawn"));
    }

    [Fact]
    public void LegendNamesEachEnabledOverlayWhileTheMapIsOpen()
    {
        // The single items row is expected to add three legend entries: Items, Carts and Orbs.
        Switch(Route, Enemies, "Show items");
        // While the map is closed, no legend is shown.
        Assert.DoesNotContain("\"Enemies\"", Run("frames 1"));
        var screen = Run("map on", "frames 1");
        // The entries sit in one row at y 18, about 104 px apart, in the order the overlays were
        // switched on.
        foreach (var (name, x) in new[] { ("Truck route", 726), ("Enemies", 830), ("Items", 932), ("Carts", 1038), ("Orbs", 1142) })
            Assert.Equal((x, 18), Where(screen, name));
        // The teammates overlay was not switched on, so it gets no entry.
        Assert.DoesNotContain("Teammates", screen);
        // On the full map the legend moves to the bottom (y 1021) but keeps the same x.
        Assert.Equal((830, 1021), Where(Run("map off", "key M"), "Enemies"));
    }

    [Fact]
    public void FullMapShowsCaptionsThroughItsOwnCameraAndZoomsPansFits()
    {
        // Spawns one enemy with health 100, so that its caption can be tracked on screen.
        Run("enemy Hunter 100 3 5");
        Switch(Enemies, "Show enemy names");
        var screen = Run("key M", "frames 1");
        Assert.Contains(FullMap, screen);
        var fitted = Where(screen, "Hunter");
        var drawn = Run("drawn");
        // The caption comes from the game's map camera, while the full map's own camera renders
        // only the marker sprites, with no captions and no scanlines.
        Assert.Contains("Map Camera: Map marker label \"Hunter\"", drawn);
        Assert.Contains("full map camera: EnemyMapMarkers", drawn);
        Assert.DoesNotContain("full map camera: Map marker label", drawn);
        Assert.DoesNotContain("full map camera: Scanlines", drawn);
        // A negative wheel zooms in. Because the cursor is at the centre, away from the marker,
        // the marker moves.
        var zoomed = Where(Run("wheel 960 500 -2", "frames 1"), "Hunter");
        Assert.NotEqual(fitted, zoomed);
        // Zooming with the cursor on the marker keeps it there; a drag carries it along.
        Assert.Equal(zoomed, Where(Run($"wheel {zoomed.X - 7} {zoomed.Y + 10} -1", "frames 1"), "Hunter"));
        // A 100 px drag shifts the marker by exactly 100 px in x and not at all in y.
        var dragged = Where(Run("drag 960 500 100 0", "frames 1"), "Hunter");
        Assert.Equal((zoomed.X + 100, zoomed.Y), dragged);
        // The button at 1675,27 gives a view that differs from both the dragged view and the
        // fitted one.
        var centred = Where(Run("click 1675 27", "frames 1"), "Hunter");
        Assert.NotEqual(dragged, centred);
        Assert.NotEqual(fitted, centred);
        // The button at 1770,27 brings back exactly the first fitted view.
        Assert.Equal(fitted, Where(Run("click 1770 27", "frames 1"), "Hunter"));
        // Going up to floor 1 refits the view to that floor.
        Run("move 0 4 1");
        Assert.NotEqual(fitted, Where(Run("frames 2"), "Hunter"));
    }

    [Fact]
    public void FullMapClosesOnItsKeysAndDeathAndStaysShutWhileTypingOrInTheMenu()
    {
        // With typing on, M does not open the full map; with the menu open, it does not either.
        Assert.DoesNotContain("full map", Run("typing on", "key M"));
        Assert.DoesNotContain("full map", Run("typing off", "key F4", "key M"));
        Run("key F4");
        // Each closing input gets a freshly opened map, so M is tested both as the opener and as a
        // closer.
        foreach (var close in new[] { "key M", "key Escape", "key OptionsMenu", "die" })
        {
            Assert.Contains(FullMap, Run("key M"));
            Assert.DoesNotContain("full map", Run(close, "frames 1"));
        }
    }

    [Fact]
    public void MapHudRendersAt768AndHidesForTheHandheldMap()
    {
        Switch(Hud);
        // The HUD is placed at 1368,229 and is 339x170 on screen.
        Assert.Contains("\"Client Tools map HUD\" 1368,229 339x170", Run("frames 2"));
        var drawn = Run("drawn");
        // The HUD camera renders into its own target, without scanlines.
        Assert.Contains("Client Tools map HUD camera -> Client Tools map HUD", drawn);
        Assert.DoesNotContain("map HUD camera: Scanlines", drawn);
        // Re-rendered 768 px wide (the game's texture is 512).
        Assert.Equal(768, Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Single(c => c.name.EndsWith("HUD camera")).targetTexture.width);
        // Opening the handheld map hides the HUD, and closing it brings the HUD back.
        Assert.DoesNotContain("1368,229", Run("map on", "frames 2"));
        Assert.Contains("\"Client Tools map HUD\"", Run("map off", "frames 2"));
        // Switched off, the map goes back off.
        Switch(Hud);
        // With the HUD off, the game's map camera no longer renders at all.
        Assert.DoesNotContain("Map Camera", Run("frames 2", "drawn"));
    }

    // The player's arrow is painted in white fills, which the screen leaves out: each is kept with where its
    // top centre lands on screen.
    private static readonly List<(Rect Area, Vector3 Top)> whiteFills = new();

    /// <summary>
    /// A Harmony prefix that returns void, so the real draw still runs. Harmony fills its arguments
    /// by parameter name, so position, image and color must keep these names.
    /// </summary>
    private static void KeepWhiteFill(Rect position, Texture image, Color color)
    {
        // Keeps only repaint draws of the white texture whose colour channels add up to at least
        // 3; for channels up to 1, that means pure white.
        if (Event.current.type != EventType.Repaint || image != Texture2D.whiteTexture || color.r + color.g + color.b < 3) return;
        // Adds GUI's internal offset and then applies GUI.matrix to get a screen point. For
        // example, a rect at (100, 50) with width 10 gives the top centre (105, 50) before the
        // offset is added.
        Vector2 offset = Traverse.Create(typeof(GUI)).Field<Vector2>("offset").Value;
        whiteFills.Add((position, GUI.matrix.MultiplyPoint(new Vector2(position.center.x, position.y) + offset)));
    }

    [Fact]
    public void ArrowFinsMeetItsTipFacingUpRightAndDownInTheFullMapAndTheHud()
    {
        // UnpatchSelf in the finally block removes the patch even if an assertion fails, so later
        // tests in the same process are not affected.
        var harmony = new Harmony("tests.white-fills");
        harmony.Patch(AccessTools.Method(typeof(GUI), nameof(GUI.DrawTexture)), new HarmonyMethod(typeof(MapJobTests), nameof(KeepWhiteFill)));
        try
        {
            // The first pass checks the full map. The second presses M to close it and switches
            // the HUD on.
            foreach (var show in new System.Action[] { () => Run("key M"), () => { Run("key M"); Switch(Hud); } })
            {
                show();
                // The three look directions make the arrow face up, right and down, in that order.
                foreach (var look in new[] { "look 0 5", "look 5 0", "look 0 -5" })
                {
                    // Clearing the list before each render leaves only that frame's fills to
                    // check.
                    whiteFills.Clear();
                    Run(look, "frames 1");
                    // The shaft, then the two fins of its head, whose tops sit on the shaft's top.
                    var shaft = whiteFills[^3];
                    // Each fin's top must lie within one shaft width of the shaft's top. With
                    // fewer than three fills, the index throws.
                    Assert.All(whiteFills.TakeLast(2), fin => Assert.True((fin.Top - shaft.Top).magnitude < shaft.Area.width, $"{look}: fin {fin.Top.x},{fin.Top.y}, tip {shaft.Top.x},{shaft.Top.y}"));
                }
            }
        }
        finally { harmony.UnpatchSelf(); }
    }

    [Fact]
    public void RevealRoomsShowsEveryRoom()
    {
        // Before the option is switched on, only the truck's room is drawn.
        var drawn = Run("map on", "frames 1", "drawn");
        Assert.Contains("Truck map", drawn);
        Assert.DoesNotContain("Hall map", drawn);
        Switch("Reveal all rooms");
        drawn = Run("frames 1", "drawn");
        Assert.Contains("Map Camera: Hall map", drawn);
        Assert.Contains("Map Camera: Attic map", drawn);
    }

    [Fact]
    public void TruckRouteDotsPulseInTurn()
    {
        Run("map on");
        Switch(Route);
        // Returns the route-dot lines in the order the listing gives them.
        string[] Dots() => Run("drawn").Split('\n').Where(l => l.Contains("Backtrack Point(Clone)")).ToArray();
        Run("frames 8");
        var dots = Dots();
        // After 8 frames there are six dots: the first is full yellow and visible, and the last
        // still has scale 0.
        Assert.Equal(6, dots.Length);
        Assert.Contains("RGBA(1.000, 0.850, 0.120, 1.000)", dots[0]);
        Assert.DoesNotContain("scale 0.00", dots[0]);
        Assert.Contains("scale 0.00", dots[5]);
        // The pulse moves on to the last dot.
        Run("frames 30");
        dots = Dots();
        Assert.Contains("RGBA(1.000, 0.850, 0.120, 1.000)", dots[5]);
        Assert.DoesNotContain("scale 0.00", dots[5]);
    }

    [Fact]
    public void EnemyMarkersAreRedWithNamesAndFadeOnAnotherFloor()
    {
        Run("enemy Hunter 100 3 5");
        var (plain, named) = Markers(Enemies, "Show enemy names");
        // Only the marker colour is shown before names are switched on.
        Assert.Contains("EnemyMapMarkers RGBA(1.000, 0.200, 0.240, 1.000)", plain);
        Assert.DoesNotContain("Hunter", plain);
        Assert.Contains("Map marker label \"Hunter\"", named);
        // On another floor the same red is drawn at half alpha.
        Assert.Contains("EnemyMapMarkers RGBA(1.000, 0.200, 0.240, 0.500)", Run("move 0 4 1", "frames 20", "drawn"));
    }

    [Fact]
    public void TeammateMarkersAreGreenWithNames()
    {
        Run("player Bob 2 3");
        var (plain, named) = Markers("Show teammates (green)", "Show teammate names");
        Assert.Contains("AllyMapMarkers RGBA(0.350, 1.000, 0.560, 1.000)", plain);
        Assert.DoesNotContain("marker label", plain);
        Assert.Contains("Map marker label \"Bob\"", named);
    }

    [Fact]
    public void ValuableMarkersAreOrangeWithPrices()
    {
        Run("valuable Vase 1234 -3 4");
        var (plain, named) = Markers("Show valuables (orange)", "Show prices");
        Assert.Contains("ValuableMapMarkers RGBA(1.000, 0.620, 0.160, 1.000)", plain);
        // The price is formatted with a thousands separator, and its backdrop appears only once
        // prices are switched on.
        Assert.DoesNotContain("$1,234", plain);
        Assert.Contains("Map marker label \"$1,234\"", named);
        Assert.Contains("Map price backdrop", named);
    }

    [Fact]
    public void ItemMarkersAreWhiteBlueAndPurpleWithNames()
    {
        Run("item Rope melee 4 -2", "item Orb orb -4 -3", "cart 5 5");
        var (plain, named) = Markers("Show items", "Show item names");
        // Three colours appear, one for each kind spawned (the melee item, the orb and the cart).
        // The test checks the set, not which colour goes with which kind.
        Assert.Contains("ItemsMapMarkers RGBA(1.000, 1.000, 1.000, 1.000)", plain);
        Assert.Contains("ItemsMapMarkers RGBA(0.250, 0.600, 1.000, 1.000)", plain);
        Assert.Contains("ItemsMapMarkers RGBA(0.750, 0.220, 1.000, 1.000)", plain);
        Assert.DoesNotContain("marker label", plain);
        foreach (var name in new[] { "Rope", "Orb", "Cart" }) Assert.Contains($"Map marker label \"{name}\"", named);
    }

    [Fact]
    public void OlderWeaponAndUtilitySettingsCarryOverToItems()
    {
        // Writes settings under the older weapon and utility keys, then restarts so the config is
        // read again. Both must come back under the items keys.
        File.WriteAllText(Host.ConfigPath, "[Map]\nWeaponMapMarkers = true\nShowUtilityItemNames = true\n");
        Restart();
        Assert.Contains("ItemsMapMarkers = True", Config);
        Assert.Contains("ShowItemNames = True", Config);
    }
}
