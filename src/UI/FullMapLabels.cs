/*
 * Builds room captions for the full map once per Repaint by projecting each visible floor sprite
 * through the map camera into group-local coordinates. Collect reserves a small square around
 * every projected point and sorts labels by squared distance from the cursor, or from the area's
 * centre when the cursor is outside it. DrawLabel then places labels greedily in that order,
 * trying four boxes around the point and taking the first that stays within a 2 px margin and
 * misses every reserved rect. A placed box is reserved with padding, so earlier labels claim space
 * and a label with no free slot is not drawn.
 */
using System;
using RepoClientTools.Game;
using UnityEngine;

namespace RepoClientTools.UI;

/// <summary>Screen-space room labels projected through the map camera; overlapping labels are skipped, nearest to the cursor placed first.</summary>
internal sealed class FullMapLabels
{
    private readonly System.Collections.Generic.List<(Vector2 Point, string Name, Color Color)> labels = new();
    /// <summary>
    /// Reserved rectangles for the current frame: an 8×8 square per point plus each placed box
    /// grown by 2 px on every side.
    /// </summary>
    private readonly System.Collections.Generic.List<Rect> used = new();
    /// <summary>
    /// Created lazily inside Draw because GUI.skin can only be read during OnGUI.
    /// </summary>
    private GUIStyle? style;

    public void Draw(Camera camera, Rect area, Font? font)
    {
        if (Event.current.type != EventType.Repaint) return;
        style ??= new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            richText = false,
            clipping = TextClipping.Clip,
            padding = new RectOffset(5, 5, 1, 1)
        };
        if (font) style.font = font;

        // The group makes the canvas start at 0,0 and makes mousePosition local to the map area.
        GUI.BeginGroup(area);
        try
        {
            var canvas = new Rect(0f, 0f, area.width, area.height);
            Collect(camera, canvas, Event.current.mousePosition);
            foreach (var label in labels) DrawLabel(canvas, label.Point, label.Name, label.Color);
        }
        finally
        {
            GUI.EndGroup();
        }
    }

    private void Collect(Camera camera, Rect canvas, Vector2 mouse)
    {
        labels.Clear();
        used.Clear();
        foreach (var floor in MapOverlayFloor.Active)
        {
            if (!floor || !floor.Sprite || !floor.Sprite.enabled || !floor.Caption ||
                !floor.Caption.gameObject.activeInHierarchy || string.IsNullOrWhiteSpace(floor.Caption.text)) continue;
            var projected = camera.WorldToViewportPoint(floor.Sprite.transform.position);
            // Viewport y grows upward while GUI y grows downward, so y is flipped; viewport (0.25,
            // 0.75) in an 800×400 canvas lands at (200, 100).
            var point = new Vector2(projected.x * canvas.width, (1f - projected.y) * canvas.height);
            // A non-positive z means the point is behind the camera.
            if (projected.z <= 0f || !canvas.Contains(point)) continue;
            var source = floor.Sprite.color;
            // An explicit tint wins; otherwise the sprite colour, with alpha dropped, is blended
            // 60% toward white, so (1, 0, 0) becomes (1, 0.6, 0.6).
            labels.Add((point, floor.Caption.text, floor.CaptionTint ??
                Color.Lerp(new Color(source.r, source.g, source.b), Color.white, 0.6f)));
            // A small marker-size clearance preserves details around each room.
            used.Add(new Rect(point.x - 4f, point.y - 4f, 8f, 8f));
        }
        Vector2 focus = canvas.Contains(mouse) ? mouse : canvas.center;
        // Squared distances order the same as distances, so no square root is needed.
        labels.Sort((left, right) => {
            float leftDistance = (left.Point - focus).sqrMagnitude;
            return leftDistance.CompareTo((right.Point - focus).sqrMagnitude);
        });
    }

    private void DrawLabel(Rect canvas, Vector2 point, string name, Color color)
    {
        var content = new GUIContent(name);
        // Width is capped at 174 px; longer text is clipped by the style.
        float width = Mathf.Min(style!.CalcSize(content).x + 4f, 174f);
        for (int attempt = 0; attempt < 4; attempt++)
        {
            // Candidates in order: right of the point, left, above, below, each keeping a 7 px gap
            // from the point.
            Rect box = attempt switch
            {
                0 => new Rect(point.x + 7f, point.y - 10f, width, 20f),
                1 => new Rect(point.x - 7f - width, point.y - 10f, width, 20f),
                2 => new Rect(point.x - width / 2f, point.y - 27f, width, 20f),
                _ => new Rect(point.x - width / 2f, point.y + 7f, width, 20f)
            };
            if (!Fits(canvas, box)) continue;
            // The 2 px padding keeps neighbouring label backgrounds from touching.
            used.Add(new Rect(box.x - 2f, box.y - 2f, box.width + 4f, box.height + 4f));
            style.normal.textColor = color;
            GUI.DrawTexture(box, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                new Color(0.018f, 0.029f, 0.043f, 0.94f), 0f, 4f);
            GUI.Label(box, content, style);
            // Returning here stops further attempts; when all four fail, nothing is drawn for this
            // label.
            return;
        }
    }

    private bool Fits(Rect canvas, Rect box)
    {
        // Rejects boxes within 2 px of any canvas edge before checking overlaps.
        if (box.xMin < 2f || box.yMin < 2f || box.xMax > canvas.width - 2f || box.yMax > canvas.height - 2f) return false;
        foreach (var occupied in used) if (box.Overlaps(occupied)) return false;
        return true;
    }
}
