// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUIStyle, Event). Nothing is painted: in a
// Repaint event, labels and textures are recorded to EngineHost.Screen with their on-screen rectangle.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, ScrollWheel, Repaint, Layout, Used }
    public enum ScaleMode { StretchToFill }
    public enum TextClipping { Clip }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type;
        public int button;
        public Vector2 delta;
        internal Vector2 screen;
        // In the current GUI space: GUI.matrix undone, less the group and scroll-view offsets.
        public Vector2 mousePosition => (Vector2)GUI.matrix.inverse.MultiplyPoint(screen) - GUI.offset;
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new();
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public RectOffset padding = new();
        public bool richText = true;
        public TextClipping clipping;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            (font, fontSize, fontStyle, alignment, richText, clipping) = (other.font, other.fontSize, other.fontStyle, other.alignment, other.richText, other.clipping);
            padding = new(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new() { textColor = other.normal.textColor };
        }
        public static GUIStyle none { get; } = new();
        // Estimated: 0.55 of the font size per character.
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            return new((content?.text?.Length ?? 0) * size * 0.55f + padding.horizontal, size * 1.4f + padding.vertical);
        }
    }

    public class GUISkin
    {
        public Font font = new() { name = "Arial" };
        public GUIStyle label = new() { normal = new() { textColor = new(0.9f, 0.9f, 0.9f) }, padding = new(3, 3, 3, 3) };
    }

    public static class GUIUtility
    {
        // Rotates the GUI about a point of the current group.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = pivotPoint + GUI.offset;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        static readonly Rect Everything = new(-1e7f, -1e7f, 2e7f, 2e7f);
        static readonly List<(Vector2, Rect)> stack = new();
        static GUISkin theSkin;
        internal static Vector2 offset;
        internal static Rect clip = Everything;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// Kept but never read, while Unity draws the GUI of several scripts in order of it.
        /// </summary>
        public static int depth { get; set; }
        public static GUISkin skin => theSkin ??= new();

        internal static void ResetState(bool all = false)
        {
            matrix = Matrix4x4.identity;
            stack.Clear();
            offset = Vector2.zero;
            clip = Everything;
            if (all) { theSkin = null; depth = 0; }
        }

        static Event E => Event.current ??= new Event { type = EventType.Layout };
        // The mouse is inside the rect and not clipped away by an enclosing group or scroll view.
        static bool Inside(Rect r) => r.Contains(E.mousePosition) && clip.Contains(matrix.inverse.MultiplyPoint(E.screen));

        static void Record(Rect r, string text)
        {
            if (E.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            var u = new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);
            if (!u.Overlaps(clip)) return;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var corner in new[] { u.position, new Vector2(u.xMax, u.y), new Vector2(u.x, u.yMax), new Vector2(u.xMax, u.yMax) })
            {
                var s = matrix.MultiplyPoint(corner);
                (x0, y0, x1, y1) = (Math.Min(x0, s.x), Math.Min(y0, s.y), Math.Max(x1, s.x), Math.Max(y1, s.y));
            }
            EngineHost.Screen.Add((text, new Rect(x0, y0, x1 - x0, y1 - y0)));
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
            // Nothing is drawn and the color is ignored, and the plain white texture leaves no
            // record.
            if (image && image != Texture2D.whiteTexture) Record(position, image.name);
        }

        // True on a left-button MouseUp inside the rect; the event is used.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record(position, content?.text);
            // Any left-button release inside counts, even if the press began elsewhere, whereas a
            // Unity button also needs the press to start on it.
            if (E.type != EventType.MouseUp || E.button != 0 || !Inside(position)) return false;
            E.Use();
            return true;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            // Only a press or drag inside moves the value, straight to the pointer, while Unity
            // keeps dragging a grabbed slider outside it.
            if (E.type is not (EventType.MouseDown or EventType.MouseDrag) || !Inside(position)) return value;
            E.Use();
            return Mathf.Lerp(leftValue, rightValue, (E.mousePosition.x - position.x) / position.width);
        }

        public static void BeginGroup(Rect position) => Push(position.position, position);
        public static void EndGroup() => Pop();

        // A ScrollWheel inside the viewport scrolls by 20 units per wheel unit, within the content.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // No scrollbars are drawn or take room from the viewport, as Unity's do when the
            // content overflows.
            if (E.type == EventType.ScrollWheel && Inside(position))
            {
                scrollPosition += E.delta * 20;
                scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - position.width));
                scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - position.height));
                E.Use();
            }
            Push(position.position - scrollPosition, position);
            return scrollPosition;
        }
        public static void EndScrollView() => Pop();

        static void Push(Vector2 shift, Rect area)
        {
            stack.Add((offset, clip));
            float x = Math.Max(clip.x, area.x + offset.x), y = Math.Max(clip.y, area.y + offset.y);
            clip = new Rect(x, y, Math.Max(0, Math.Min(clip.xMax, area.xMax + offset.x) - x), Math.Max(0, Math.Min(clip.yMax, area.yMax + offset.y) - y));
            offset += shift;
        }

        static void Pop()
        {
            // A stray End call is ignored here, while Unity reports an error for ending more
            // groups than were begun.
            if (stack.Count == 0) return;
            (offset, clip) = stack[^1];
            stack.RemoveAt(stack.Count - 1);
        }
    }
}
