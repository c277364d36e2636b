/*
 * Supplies MapMarkers with one red, non-diamond target per active enemy, and captions it with the
 * enemy name when the "ShowEnemyNames" option, off by default, asks for captions.
 */
using BepInEx.Configuration;
using RepoClientTools.Core;
using RepoClientTools.Game;
using UnityEngine;

namespace RepoClientTools.Features;

// Active enemies. Marker centers use CenterTransform when present.
internal sealed class EnemyMapMarkers : MapMarkers
{
    private readonly MenuPreferences preferences;
    /// <summary>
    /// Shared with EnemyHealthDisplay so the health bars match the map markers.
    /// </summary>
    public static readonly Color MarkerColor = new(1f, .2f, .24f);
    public override string Key => "EnemyMapMarkers";
    public override string Label => "Always show enemies (red)";
    public override string JapaneseLabel => "敵を常時表示（赤）";
    protected override Color Tint => MarkerColor;
    protected override bool Diamond => false;
    public EnemyMapMarkers(ConfigFile config, MenuPreferences preferences) : base(config, "ShowEnemyNames", "Show enemy names", "敵の名前を表示", false)
    {
        this.preferences = preferences;
    }

    protected override System.Collections.Generic.IEnumerable<(Component target, string? caption)> Targets(bool captions)
    {
        // The name language is read from preferences on each enumeration, so switching language
        // applies at once.
        foreach (var enemy in EnemyAccess.ActiveEnemies())
            yield return (enemy.CenterTransform == null ? enemy.transform : enemy.CenterTransform,
                captions ? EnemyAccess.Name(enemy, preferences.Japanese) : null);
    }
}
