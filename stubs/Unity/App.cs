// Stand-in for the Unity engine: application, screen, cursor, time and scenes.
using System;

namespace UnityEngine
{
    public enum SystemLanguage { English, Japanese }
    public enum CursorLockMode { None, Locked }

    public static class Application
    {
        public static bool isFocused => true;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        /// <summary>
        /// Only prints the address, where Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("open url: " + url);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here, while Unity reports the current window's size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    // Nothing reads a scene's name, so a scene holds nothing.
    public struct Scene { }

    public static class SceneManager
    {
        public static event Action<Scene, Scene> activeSceneChanged;
        internal static void Load() => activeSceneChanged?.Invoke(default, default);
        internal static void Prune() => activeSceneChanged = EngineHost.Prune(activeSceneChanged);
    }
}
