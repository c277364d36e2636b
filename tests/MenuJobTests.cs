/*
 * Checks the F4 menu through Screen's flattened output: the startup defaults and patches, opening
 * and closing, switches saved to the config, error display and retry, sliders, language and key
 * rebinding, the credit link, the item list and skin copy. Screen strips each label's position, so
 * assertions compare label sequences joined by "|". The clicks are fixed screen points, so they
 * depend on the menu's layout.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

// Jobs 1-8: start, the F4 menu, its switches, sliders and tabs.
public sealed class MenuJobTests : Play
{
    // Runs the commands; what the last printed, a line an entry, screen texts without places: "cursor visible|Utility|..".
    string Screen(params string[] commands)
        => string.Join("|", Run(commands).Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(line => Regex.Replace(line, "^\"(.*)\" -?\\d+,-?\\d+ \\d+x\\d+$", "$1")));

    [Fact]
    public void Start()
    {
        Assert.Contains("Loading [R.E.P.O. Client Tools 0.0.1]", Host.StartOutput);
        // Each key is preceded by a newline so that it must start a config line, and every listed
        // feature starts off.
        foreach (var key in "AlwaysShowPlayerNames ZundamonTextChat EnemyHealth GrabScroll AlwaysVisibleMap RevealRooms TruckRoute EnemyMapMarkers AllyMapMarkers ValuableMapMarkers ItemsMapMarkers".Split(' '))
            Assert.Contains($"\n{key} = False", Config);
        // Disposing the host removes every patch under this id, as the end of the test checks.
        Assert.True(Harmony.HasAnyPatches("repo.clienttools"));
        // A scene change closes the menu and the full map and resets the features (the HUD lets the map go).
        Assert.Equal("cursor hidden", Screen("key F4", "scene Lobby", "frames 1"));
        Assert.Contains("Client Tools full map", Screen("scene Level", "key M"));
        Assert.Equal("cursor hidden", Screen("scene Level", "frames 1"));
        // Switches on the first row of the Map tab. With it on, the game's map stays active until
        // the scene changes.
        Screen("key F4", "click 685 490", "click 900 490", "key F4", "frames 2");
        Assert.True(Map.Instance.Active);
        Screen("scene Level");
        Assert.False(Map.Instance.Active);
        Host.Dispose();
        Assert.False(Harmony.HasAnyPatches("repo.clienttools"));
    }

    [Fact]
    public void MenuOpensClosesAndHoldsTheInput()
    {
        Screen("item Box melee 0 2", "grab Box");
        // Each closing input is tried on a menu that has just been opened.
        foreach (var close in new[] { "key F4", "key Escape", "key Back", "click 1277 364" })
            Assert.Equal("cursor hidden", Screen("key F4", close));
        Assert.StartsWith("cursor visible|R.E.P.O. Client Tools|F4   ×|Utility|Map|Item List|Skin Copy|Settings|CREDIT|", Screen("key F4"));
        // While the menu is open, a scroll leaves the grab distance at 2.00. After F4 closes the
        // menu, one notch moves it by the game's 0.2 step.
        Assert.StartsWith("grab distance 2.00", Screen("scroll 1"));
        Assert.StartsWith("grab distance 2.20", Screen("key F4", "scroll 1"));
    }

    [Fact]
    public void FeatureSwitches()
    {
        // The row at 900,700 on the Map tab is the enemies switch, and the change is saved at
        // once.
        Screen("key F4", "click 685 490", "click 900 700");
        Assert.Contains("EnemyMapMarkers = True", Config);
        Restart();
        // The wheel moves the list down so that the enemies row and its names row both show.
        Assert.Contains("Always show enemies (red)|Show enemy names", Screen("key F4", "click 685 490", "wheel 900 600 3"));
        Screen("click 900 632");
        Assert.Contains("EnemyMapMarkers = False", Config);
        // The names row is hidden while its parent feature is off.
        Assert.DoesNotContain("Show enemy names", Screen("frames 1"));
        // A feature that throws shows "Error" and is retried after it is switched off and on.
        var layers = Map.Instance.OverLayerParent;
        // Without an overlay parent, the enemy markers feature throws when it runs.
        Map.Instance.OverLayerParent = null;
        var screen = Screen("enemy Hunter 100 3 5", "map on", "click 900 632", "frames 2");
        Assert.Contains("[Error:", screen);
        Assert.Contains("Always show enemies (red)|Error", screen);
        Map.Instance.OverLayerParent = layers;
        // Switching the feature off and on again clears the fault, now that the parent is
        // restored.
        Assert.DoesNotContain("Error", Screen("click 900 632", "click 900 632", "frames 2"));
    }

    [Fact]
    public void FeatureSettings()
    {
        Assert.Contains("Sensitivity|3.00×|Higher sensitivity moves the item farther per notch.", Screen("key F4", "click 1203 710"));
        // Dragging the slider 66 px to the right takes it from 3.00 to 3.65, and the value is
        // saved with two decimals.
        Assert.Contains("3.65×", Screen("drag 1010 494 66 0"));
        Assert.Contains("Sensitivity = 3.65", Config);
        Assert.Contains("Show nearby player names", Screen("click 1277 440"));
        Assert.Contains("Reading speed|1.00×|Reading volume|100", Screen("click 1203 571"));
    }

    [Fact]
    public void SettingsTab()
    {
        // The two clicks open the Settings tab and choose Japanese, after which the labels change
        // to Japanese text.
        Assert.Contains("全画面マップのキー", Screen("key F4", "click 685 629", "click 1255 507"));
        Assert.Contains("Language = Japanese", Config);
        Assert.Contains("全画面マップ|閉じる", Screen("key F4", "key M"));
        // The click at 1133,590 waits for a key. The F4 pressed in between is not taken, and K is.
        Screen("key M", "key F4", "click 1133 590", "key F4", "key K");
        Assert.Contains("FullMapKey = K", Config);
        // Escape during a second capture leaves K in place. The click at 1266,590 resets the key
        // to M.
        Screen("click 1133 590", "key Escape");
        Assert.Contains("FullMapKey = K", Config);
        Screen("click 1266 590", "click 1146 507");
        Assert.Contains("FullMapKey = M", Config);
        Assert.Contains("Language = English", Config);
    }

    [Fact]
    public void CreditTab() =>
        Assert.StartsWith("open url: https://chat.northwind.example/invite", Screen("key F4", "click 685 675", "click 1065 571"));

    [Fact]
    public void ItemListTab()
    {
        Screen("item Pistol gun_pistol 1 2", "item Medkit healthPack 2 2", "item Medkit healthPack 2 2", "item Grenade grenade 3 2", "item Grenade grenade 3 2",
            "item Rope melee 4 2", "item Strength upgrade 5 2", "item Item_Power_Crystal orb 0 5", "item Item_Power_Crystal orb 0 5");
        // Each bought item gets a name with a count and its status; the pistol that was equipped
        // is left out of this view.
        Assert.EndsWith("Upgrades|Grenade ×2|×1  Used|Used|×1  Pit|Item Power Crystal ×2|Charging station|Medkit|On map|Unused|Rope|Carrying · Player",
            Screen("key F4", "click 685 536", "equip Pistol", "use Grenade", "use Medkit", "grab Rope", "pit Grenade", "frames 20"));
        // The two header clicks filter the list to inventory items and to upgrades.
        Assert.EndsWith("Upgrades|Pistol|Inventory · Player", Screen("click 891 483"));
        Assert.EndsWith("Upgrades|Strength|On map", Screen("click 1233 483"));
        Assert.EndsWith("Upgrades|No purchased items", Screen("use Strength", "frames 20"));
        // A new run clears the list, and the click then selects another filter.
        Assert.EndsWith("Upgrades|No purchased items", Screen("newrun", "click 1062 483", "frames 20"));
        // A bought item gone without a trace is Unknown (the last run's used and pit grenades are forgotten).
        Screen("item Grenade grenade 3 2");
        // Destroying the only item's object leaves no record of where it went.
        Object.Destroy(Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Single().gameObject);
        Assert.EndsWith("Upgrades|Grenade|Unknown", Screen("frames 20"));
    }

    [Fact]
    public void SkinCopyTab()
    {
        var meta = MetaManager.instance;
        var saves = meta.saves;
        // The second player shares no owned cosmetics, so only the first offers a copy.
        Assert.Contains("Bob|Copy skin|Carl|No shared cosmetics", Screen("player Bob 0 3 Glasses,Crown 2,3,4", "player Carl 1 3 Crown", "key F4", "click 685 582"));
        var copied = Screen("click 1243 494", "frames 1");
        // Only the owned Glasses are put on, with the copied colours, and the save count goes up
        // by one.
        Assert.Contains("cosmetics Player: [Glasses] colours [2, 3, 4]", copied);
        Assert.Contains("Restore skin", copied);
        Assert.Contains("Owned cosmetics equipped", copied);
        Assert.Equal(saves + 1, meta.saves);
        // Restore brings back the earlier Hat and saves a second time.
        Assert.Contains("cosmetics Player: [Hat] colours [0, 0, 0]", Screen("click 1246 441", "frames 1"));
        Assert.Equal(saves + 2, meta.saves);
    }
}
