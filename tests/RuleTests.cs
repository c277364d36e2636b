/*
 * Checks the rules the job tests rest on. FeatureRegistry's fault handling is tested with a
 * scripted feature; the map markers for refresh timing, fading and rebuilding; and PurchasedItems
 * for its counts. Other tests cover the skin-copy snapshot, the full map's zoom limits and floor
 * choice, and menu input blocking. A separate class feeds PcmWave hand-built WAV bytes. All finds
 * objects including inactive ones, and Log captures console output during an action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RepoClientTools.Core;
using RepoClientTools.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public sealed class RuleTests : Play
{
    static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);

    /// <summary>
    /// Swaps Console.Out for the length of the action and restores it in finally, so a throwing
    /// action does not leave output redirected.
    /// </summary>
    static string Log(Action action)
    {
        var (was, text) = (Console.Out, new StringWriter());
        Console.SetOut(text);
        try { action(); }
        finally { Console.SetOut(was); }
        return text.ToString();
    }

    /// <summary>
    /// Its flags choose which of Tick, Draw and Reset throw, and its counters record the calls the
    /// registry makes.
    /// </summary>
    sealed class Flaky : Feature
    {
        public bool Throws, ResetThrows, DrawThrows;
        public int Ticks, Resets;
        public override string Category => "Test";
        public override string Key => "Flaky";
        public override string Label => "Flaky";
        public override void Tick() { Ticks++; if (Throws) throw new InvalidOperationException("tick"); }
        public override void Draw() { if (DrawThrows) throw new InvalidOperationException("draw"); }
        public override void Reset() { Resets++; if (ResetThrows) throw new InvalidOperationException("reset"); }
    }

    [Fact]
    public void FaultedFeatureStopsStaysIdleAndRetriesAfterSwitchingOffAndOn()
    {
        // The logger name T shows up in the logged prefix that the test asserts.
        var registry = new FeatureRegistry(new ConfigFile(Path.GetFullPath("registry.cfg")), new ManualLogSource("T"));
        var flaky = new Flaky { Throws = true };
        var enabled = registry.Add(flaky);
        var entry = registry.Entries.Single();
        // Running a Tick between off and on lets the registry see each state.
        void Switch() { enabled.Value = false; registry.Tick(); enabled.Value = true; registry.Tick(); }

        enabled.Value = true;
        // Ticks is incremented before the throw, so the failing call counts as 1. The fault calls
        // Reset once.
        Assert.Contains("[Error:T] Flaky: System.InvalidOperationException: tick", Log(registry.Tick));
        Assert.True(entry.Faulted && !entry.Running);
        Assert.Equal(1, flaky.Resets);
        flaky.Throws = false;
        registry.Tick();
        // A faulted feature is not ticked, even after it stops throwing.
        Assert.Equal(1, flaky.Ticks);
        Switch();
        Assert.Equal(2, flaky.Ticks);
        Assert.True(entry.Running && !entry.Faulted);

        // A throwing cleanup is logged and the feature is stopped all the same.
        flaky.Throws = flaky.ResetThrows = true;
        // Reset runs here as the second cleanup and throws. The failure is logged with "cleanup",
        // and the entry still ends up faulted.
        Assert.Contains("[Error:T] Flaky cleanup: System.InvalidOperationException: reset", Log(registry.Tick));
        Assert.True(entry.Faulted && !entry.Running);

        (flaky.Throws, flaky.ResetThrows, flaky.DrawThrows) = (false, false, true);
        Switch();
        Assert.Contains("[Error:T] Flaky: System.InvalidOperationException: draw", Log(registry.Draw));
        Assert.True(entry.Faulted && !entry.Running);
        // Resets is 3, one for each fault. Neither switch added one, because each started from a
        // faulted entry.
        Assert.Equal(3, flaky.Resets);
    }

    [Fact]
    public void MapMarkersRefreshFollowFadeOnOtherFloorsExpireAndRebuildForANewMap()
    {
        Run("enemy Hunter 100 3 5", "map on", "key F4", "click 685 490", "click 900 700", "key F4");
        var hunter = EnemyDirector.instance.enemiesSpawned.Single();
        // Expects exactly one enemy marker sprite. In these numbers, world x 10 maps to marker x 1
        // and world x 20 to x 2.
        SpriteRenderer Dot() => All<SpriteRenderer>().Single(s => s.name == "EnemyMapMarkers");
        float X() => Dot().transform.position.x;

        // Wait for a refresh, then the next one comes about 0.13 s (8 frames) later.
        hunter.transform.position = new Vector3(10, 0, 5);
        // Waits up to 9 frames for the first refresh that picks up x 10.
        for (int i = 0; i < 9 && Math.Abs(X() - 1f) > 1e-3f; i++) Run("frames 1");
        Assert.Equal(1f, X(), 3);
        hunter.transform.position = new Vector3(20, 0, 5);
        Run("frames 7");
        Assert.Equal(1f, X(), 3);
        Run("frames 1");
        Assert.Equal(2f, X(), 3);

        Assert.Contains("EnemyMapMarkers RGBA(1.000, 0.200, 0.240, 1.000)", Run("drawn"));
        // On floor 1 the marker keeps its colour but at half alpha.
        Run("move 0 0 1", "frames 8");
        Assert.Contains("EnemyMapMarkers RGBA(1.000, 0.200, 0.240, 0.500)", Run("drawn"));

        // A new Map instance: the old dots go, new ones are built under the new map.
        var old = Dot();
        // The cloned map's copied markers are destroyed, so only markers the feature builds can be
        // found afterwards.
        var map = Object.Instantiate(Map.Instance.gameObject).GetComponent<Map>();
        foreach (var copy in map.GetComponentsInChildren<SpriteRenderer>(true).Where(s => s.name == "EnemyMapMarkers"))
            Object.Destroy(copy.gameObject);
        Run("frames 8");
        // A destroyed Unity object compares as false.
        Assert.False(old);
        Assert.Same(map.OverLayerParent, Dot().transform.parent);

        // After the enemy despawns, the next refresh removes its marker.
        hunter.Despawn();
        Run("frames 8");
        Assert.DoesNotContain(All<SpriteRenderer>(), s => s.name == "EnemyMapMarkers");
    }

    [Fact]
    public void PurchasedItemsKeepHistoryAndTopUpCounts()
    {
        Run("item Grenade grenade 3 2", "item Grenade grenade 3 2", "item Medkit healthPack 2 2", "item Medkit healthPack 2 2",
            "item Strength upgrade 5 2", "item Rope melee 4 2", "item Item_Power_Crystal orb 0 5", "item Item_Power_Crystal orb 0 5",
            "use Grenade", "pit Grenade", "use Medkit", "use Strength");
        // Bought earlier in the run (more than the live objects), the object gone without a record,
        // and a purchase known only to itemsPurchased.
        Object.Destroy(All<ItemAttributes>().Single(i => i.name == "Rope").gameObject);
        var stats = StatsManager.instance;
        (stats.itemsPurchasedTotal["Rope"], stats.itemsPurchased["Rope"], stats.itemsPurchased["Tape"]) = (3, 2, 1);
        Run("frames 20");
        // The rows are sorted before comparing, so the order Read returns does not matter. A count
        // is shown only when it is above 1.
        Assert.Equal(new[] { "Grenade Pit", "Grenade Used", "Item Power Crystal Charging station ×2", "Medkit On map",
            "Rope Unknown", "Rope Unknown", "Rope Unknown", "Tape Unknown" },
            PurchasedItems.Read(false).Select(r => $"{r.Name} {r.Status}{(r.Quantity > 1 ? " ×" + r.Quantity : "")}").Order());
    }

    [Fact]
    public void SkinCopyKeepsTheFirstSnapshotAndRestoresOnlyOwnedPieces()
    {
        Run("player Bob 0 3 Glasses,Crown 2,3,4", "player Carl 1 3 Scarf 1,1,1", "key F4", "click 685 582", "click 1243 494");
        Assert.Contains("cosmetics Player: [Glasses] colours [2, 3, 4]", Run("frames 1"));
        // The click at 1243,547 copies the second player's Scarf over the first copy.
        Run("click 1243 547");
        Assert.Contains("cosmetics Player: [Scarf] colours [1, 1, 1]", Run("frames 1"));
        // Restore goes back to the first snapshot (the Hat), not to the state after the first
        // copy.
        Run("click 1246 441");
        Assert.Contains("cosmetics Player: [Hat] colours [0, 0, 0]", Run("frames 1"));

        Run("click 1243 494", "frames 1");
        // Once unlock 0 is removed, the restore puts on no cosmetics but keeps the colours.
        AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticUnlocks")(MetaManager.instance).Remove(0);
        Run("click 1246 441");
        Assert.Contains("cosmetics Player: [] colours [0, 0, 0]", Run("frames 1"));
    }

    [Fact]
    public void FullMapClampsZoomAndPicksTheNearestFloorWithAMap()
    {
        Camera Camera() => All<Camera>().Single(c => c.name == "Client Tools full map camera");
        // Builds a floor piece that counts as map content: a MeshRenderer and a MapObject, scaled
        // size by 0.01 by size.
        GameObject Piece(string name, Transform floor, Vector3 at, float size)
        {
            var piece = new GameObject(name);
            piece.transform.SetParent(floor, false);
            (piece.transform.localPosition, piece.transform.localScale) = (at, new Vector3(size, 0.01f, size));
            piece.AddComponent<MeshRenderer>();
            piece.AddComponent<MapObject>();
            return piece;
        }
        var map = Map.Instance;

        // Zooming in is clamped at 0.75, and zooming out with only small floors stops at 4.
        Run("key M", "wheel 960 500 -30", "frames 1");
        Assert.Equal(0.75f, Camera().orthographicSize, 3);
        Run("wheel 960 500 30", "frames 1");
        Assert.Equal(4f, Camera().orthographicSize, 3);
        // A floor 6 units wide fits at 3.24, so zooming out stops at three times that.
        Piece("Big map", map.Layers[0].transform, Vector3.zero, 6);
        // Fit first, then zoom out: 3 × 3.24 = 9.72.
        Run("click 1770 27", "wheel 960 500 30", "frames 1");
        Assert.Equal(9.72f, Camera().orthographicSize, 2);

        // Floor 2 has no map: the Attic (floor 1, centre z 0.4) is nearer than floor 0.
        Run("move 0 9 2", "frames 2");
        Assert.Equal(0.4f, Camera().transform.position.z, 3);
        // Floor 1 loses its map; floors 0 (centre z 0) and 2 (z 2) are equally near: the lower wins.
        Object.Destroy(map.Layers[1].GetComponentInChildren<MapObject>(true));
        var top = new GameObject("Floor 2").AddComponent<MapLayer>();
        top.layer = 2;
        top.transform.SetParent(map.OverLayerParent, false);
        map.Layers.Add(top);
        Piece("Roof map", top.transform, new Vector3(0, 0, 2), 1);
        // From floor 1, floors 0 and 2 are each one floor away, and the lower one's centre z of 0
        // is chosen.
        Run("move 0 9 1", "frames 2");
        Assert.Equal(0f, Camera().transform.position.z, 3);
    }

    [Fact]
    public void MenuBlocksGameInputThroughTheFrameItClosesButNeverToggleMap()
    {
        var input = InputManager.instance;
        Run("item Box melee 0 2", "grab Box", "key F4");
        // While the menu is open, Jump and the scroll are swallowed, but ToggleMap still gets
        // through.
        input.Press(InputKey.Jump);
        input.Press(InputKey.ToggleMap);
        Assert.Contains("grab distance 2.00", Run("scroll 1"));
        Assert.False(input.KeyDown(InputKey.Jump));
        Assert.True(input.KeyDown(InputKey.ToggleMap));

        // The frame in which F4 closes the menu still blocks Crouch and the scroll.
        EngineHost.PressKey(Key.F4);
        input.Press(InputKey.Crouch);
        Assert.Contains("grab distance 2.00", Run("scroll 1"));
        Assert.False(input.KeyHold(InputKey.Crouch));

        // Once that frame has passed, Jump and the scroll work again.
        input.Press(InputKey.Jump);
        Assert.Contains("grab distance 2.20", Run("scroll 1"));
        Assert.True(input.KeyDown(InputKey.Jump));
    }
}

/// <summary>The WAV reader behind the bundled voice.</summary>
public sealed class PcmWaveTests
{
    /// <summary>
    /// Builds a minimal RIFF: a placeholder size of 0, a 16-byte fmt chunk at 24000 Hz, then the
    /// data chunk. Each parameter breaks one field; claimed overrides only the data length that is
    /// written.
    /// </summary>
    static byte[] Wav(string riff = "RIFF", string wave = "WAVE", short format = 1, short channels = 2, short bits = 16,
        int data = 8, int claimed = -1, string dataId = "data")
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        void Tag(string tag) => w.Write(Encoding.ASCII.GetBytes(tag));
        Tag(riff); w.Write(0); Tag(wave);
        Tag("fmt "); w.Write(16); w.Write(format); w.Write(channels); w.Write(24000); w.Write(24000 * channels * 2);
        w.Write((short)(channels * 2)); w.Write(bits);
        Tag(dataId); w.Write(claimed < 0 ? data : claimed); w.Write(new byte[data]);
        return stream.ToArray();
    }

    [Fact]
    public void ReadsSixteenBitPcm()
    {
        // 8 data bytes across 2 channels of 2 bytes each gives 8 / 4 = 2 samples.
        var clip = PcmWave.ToClip(Wav());
        Assert.Equal((2, 24000, 2), (clip.channels, clip.frequency, clip.samples));
    }

    [Fact]
    public void RejectsWhatIsNotWholeSixteenBitPcm()
    {
        // Each case returns null instead of throwing. The cases are a wrong chunk tag, a non-PCM
        // format, 8-bit samples, a length longer than the data, a length that is not a whole
        // number of frames (3 bytes mono), a missing data chunk and a truncated header.
        Assert.Null(PcmWave.ToClip(Wav(riff: "RIFX")));
        Assert.Null(PcmWave.ToClip(Wav(wave: "AVI ")));
        Assert.Null(PcmWave.ToClip(Wav(format: 3)));
        Assert.Null(PcmWave.ToClip(Wav(bits: 8)));
        Assert.Null(PcmWave.ToClip(Wav(claimed: 100)));
        Assert.Null(PcmWave.ToClip(Wav(channels: 1, data: 3)));
        Assert.Null(PcmWave.ToClip(Wav(dataId: "junk")));
        Assert.Null(PcmWave.ToClip(Wav()[..10]));
    }
}
