/*
 * Draws an HP strip above each living enemy that is within 25 m of the gameplay camera, is on
 * screen and is not blocked by the masked layers. The master client or singleplayer reads health
 * directly, and other clients use a local estimate that is shown with "~".
 */
using RepoClientTools.Core;
using RepoClientTools.Game;
using UnityEngine;

namespace RepoClientTools.Features;

// HUD bars for enemies within 25 m. On guests ~ shows that the HP is not authoritative.
internal sealed class EnemyHealthDisplay : Feature
{
    /// <summary>
    /// Layers treated as walls for the line-of-sight test.
    /// </summary>
    private readonly int wallMask = LayerMask.GetMask("Default", "PhysGrabObjectHinge", "StaticGrabObject");
    public override string Category => "Utility";
    public override string Key => "EnemyHealth";
    public override string Label => "Enemy health";
    public override string JapaneseLabel => "敵の体力を表示";

    public override void Draw()
    {
        var camera = GameplayProjection.Camera;
        if (!LocalGame.InLevel || !LocalGame.IsAlive(LocalGame.Player) || camera == null) return;
        var authoritative = SemiFunc.IsMasterClientOrSingleplayer();
        foreach (var enemy in EnemyAccess.ActiveEnemies())
        {
            var health = EnemyAccess.Health(enemy);
            // health.health serves as the maximum and is the denominator of the bar.
            if (health == null || health.health <= 0) continue;
            var remaining = authoritative
                ? EnemyAccess.CurrentHealth(health)
                : ClientEnemyHealth.Get(health);
            if (remaining <= 0) continue;
            var center = enemy.CenterTransform == null ? enemy.transform.position : enemy.CenterTransform.position;
            // Compares squared distances (625) to avoid a square root.
            if ((camera.transform.position - center).sqrMagnitude > 25f * 25f) continue;
            var projected = EnemyHeadAnchor.ScreenPosition(camera, enemy, health, out var worldAnchor);
            // z ≤ 0 means the anchor is behind the camera.
            if (projected.z <= 0 || projected.x < 0 || projected.x > Screen.width || projected.y < 0 || projected.y > Screen.height) continue;
            if (Physics.Linecast(camera.transform.position, worldAnchor, wallMask, QueryTriggerInteraction.Ignore)) continue;
            // Screen y is flipped into GUI coordinates, and the 104×22 strip is centred
            // horizontally with its bottom edge at the anchor.
            var rect = new Rect(projected.x - 52f, Screen.height - projected.y - 22f, 104f, 22f);
            var text = authoritative ? $"HP {remaining} / {health.health}" : $"HP ~{remaining} / {health.health}";
            // The fill is remaining over maximum, e.g. 30/120 gives a quarter bar.
            HudReadout.Draw(rect, text, EnemyMapMarkers.MarkerColor, (float)remaining / health.health);
        }
    }
}
