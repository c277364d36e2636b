/*
 * Shared strip drawing: a rounded dark background, a thin accent bar along the bottom and a bold
 * centred label.
 */
using UnityEngine;

namespace RepoClientTools.Features;

// A compact strip with a fill bar, tinted with the target's marker colour.
internal static class HudReadout
{
    private static GUIStyle? style;

    public static void Draw(Rect rect, string text, Color accent, float fraction)
    {
        // Built lazily on first draw, because GUI.skin is only usable inside GUI drawing.
        style ??= new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontStyle = FontStyle.Bold,
            fontSize = 12
        };
        Fill(rect, new Color(.04f, .06f, .09f, .9f), 4);
        // The bar is inset 4 px on each side and is 2 px tall, so a 104 px strip has a full bar of
        // 96 px; clamping keeps an overfull fraction inside the strip.
        Fill(new Rect(rect.x + 4, rect.yMax - 3, (rect.width - 8) * Mathf.Clamp01(fraction), 2), accent, 0);
        GUI.Label(rect, text, style);
    }

    private static void Fill(Rect rect, Color color, float radius)
        => GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, radius);
}
