/*
 * Supplies the shared map-marker base with the living teammates to mark, in a fixed green tint and
 * the non-diamond shape, plus an optional name caption per teammate.
 */
using BepInEx.Configuration;
using RepoClientTools.Game;
using UnityEngine;

namespace RepoClientTools.Features;

// Allied player markers placed on the map to help find teammates.
internal sealed class AllyMapMarkers : MapMarkers
{
    public static readonly Color MarkerColor = new Color(0.35f, 1f, 0.56f);
    public override string Key => "AllyMapMarkers";
    public override string Label => "Show teammates (green)";
    public override string JapaneseLabel => "味方を表示（緑）";
    protected override Color Tint => MarkerColor;
    protected override bool Diamond => false;

    /// <summary>
    /// Captions are governed by the "ShowAllyNames" setting, which defaults to off.
    /// </summary>
    public AllyMapMarkers(ConfigFile config) : base(config, "ShowAllyNames", "Show teammate names", "味方の名前を表示", false) { }

    /// <summary>
    /// Yields nothing until both the local player and the game director exist. The local player,
    /// dead players and inactive objects are skipped, and the caption is null when captions are
    /// off.
    /// </summary>
    protected override System.Collections.Generic.IEnumerable<(Component, string)> Targets(bool captions)
    {
        var local = LocalGame.Player;
        if (!local) yield break;
        if (!GameDirector.instance) yield break;
        foreach (var other in SemiFunc.PlayerGetList())
            if (other != local && LocalGame.IsAlive(other) && other.gameObject.activeInHierarchy)
                yield return (other, captions ? LocalGame.Name(other) : null);
    }
}
