// Stand-in for the Unity engine, host side (not Unity API): the frame loop the host example and the
// tests drive, their input, and what the last frame's GUI showed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        const float FrameTime = 1f / 60;
        internal static bool inFrame;
        internal static readonly List<Object> pending = new();
        internal static readonly List<Coroutine> coroutines = new();
        static readonly HashSet<Key> keys = new();
        static readonly List<Event> mouse = new();
        static Vector2 pointer;

        // Labels and textures of the last Repaint: text (or texture name) and on-screen rect.
        public static List<(string Text, Rect Rect)> Screen { get; } = new();

        public static void PressKey(Key key) => keys.Add(key);
        public static void QueueMouse(EventType type, Vector2 screenPosition, Vector2 delta) =>
            mouse.Add(new Event { type = type, delta = delta, screen = screenPosition });
        public static void LoadScene(string name) => SceneManager.Load();

        // One frame: time, Start/Update, coroutines, LateUpdate, cameras, GUI passes, then pending destroys.
        public static void Frame()
        {
            Time.frameCount++;
            // Fixed at one sixtieth of a second, where Unity measures how long the last frame
            // really took.
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            Keyboard.pressed.Clear();
            Keyboard.pressed.UnionWith(keys);
            keys.Clear();
            inFrame = true;
            try
            {
                foreach (var b in Behaviours(null)) if (!b.started && b.isActiveAndEnabled) { b.started = true; Object.Send(b, "Start"); }
                foreach (var b in Behaviours("Update")) if (b.started && b.isActiveAndEnabled) Object.Send(b, "Update");
                foreach (var c in coroutines.ToArray()) if (c.frame != Time.frameCount) Step(c);
                coroutines.RemoveAll(c => c.done);
                foreach (var b in Behaviours("LateUpdate")) if (b.started && b.isActiveAndEnabled) Object.Send(b, "LateUpdate");
                Render();
                var events = new List<Event> { new() { type = EventType.Layout, screen = pointer } };
                events.AddRange(mouse);
                mouse.Clear();
                pointer = events[^1].screen;
                events.Add(new Event { type = EventType.Repaint, screen = pointer });
                foreach (var e in events)
                {
                    if (e.type == EventType.Repaint) Screen.Clear();
                    Event.current = e;
                    foreach (var b in Behaviours("OnGUI"))
                        if (b.isActiveAndEnabled) { GUI.ResetState(); Object.Send(b, "OnGUI"); }
                }
                GUI.ResetState();
            }
            finally
            {
                inFrame = false;
                Keyboard.pressed.Clear();
                // Objects queued for destruction during the frame are destroyed only here, after
                // rendering and the GUI passes, while Unity destroys them before rendering.
                foreach (var o in pending.ToArray()) Object.Kill(o);
                pending.Clear();
            }
        }

        static void Render()
        {
            foreach (var c in Object.AllOf<Camera>()) c.Drawn.Clear();
            foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).OrderBy(c => c.depth))
            {
                if (!camera.isActiveAndEnabled) continue;
                foreach (var b in camera.gameObject.GetComponents<MonoBehaviour>()) if (b.isActiveAndEnabled) Object.Send(b, "OnPreCull");
                // Each camera gets both the built-in pipeline messages and these scriptable
                // pipeline events, where Unity sends one kind or the other depending on the active
                // pipeline.
                RenderPipelineManager.Raise(true, camera);
                // Only the enabled flags and the culling mask decide; unlike Unity, nothing is
                // left out for lying outside the camera's view.
                camera.Drawn.AddRange(Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Where(r =>
                    r.enabled && !r.forceRenderingOff && (camera.cullingMask & 1 << r.gameObject.layer) != 0));
                foreach (var b in camera.gameObject.GetComponents<MonoBehaviour>()) if (b.isActiveAndEnabled) Object.Send(b, "OnPostRender");
                RenderPipelineManager.Raise(false, camera);
            }
        }

        // Live behaviours on active objects that define the message, by [DefaultExecutionOrder], then creation.
        static IEnumerable<MonoBehaviour> Behaviours(string message) =>
            Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .Where(b => message == null || Object.Message(b.GetType(), message) != null)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray();

        // Advances a coroutine to its next yield; any yielded value waits one frame.
        internal static void Step(Coroutine c)
        {
            if (c.done || !c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            c.frame = Time.frameCount;
            try { c.done = !c.routine.MoveNext(); }
            catch (Exception e) { c.done = true; Console.Error.WriteLine($"exception in coroutine of {c.owner.GetType().Name}: {e}"); }
        }

        // Destroys every object at once and resets the engine's static state (time keeps running).
        public static void Clear()
        {
            foreach (var o in Object.all.ToArray()) Object.Kill(o);
            pending.Clear();
            coroutines.Clear();
            keys.Clear();
            Keyboard.pressed.Clear();
            mouse.Clear();
            pointer = Vector2.zero;
            Screen.Clear();
            GUI.ResetState(true);
            Event.current = null;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            RenderPipelineManager.Prune();
            SceneManager.Prune();
        }

        internal static Action<A, B> Prune<A, B>(Action<A, B> handlers) =>
            (Action<A, B>)Delegate.Combine(handlers?.GetInvocationList().Where(d => d.Target is not Object o || Object.Alive(o)).ToArray() ?? new Delegate[0]);
    }
}
