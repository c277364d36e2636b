// Stand-in for the Unity engine: application, screen, cursor, time and scenes.
using System;

namespace UnityEngine
{
    public enum SystemLanguage { English = 10, Japanese = 22, Unknown = 42 }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static void OpenURL(string url) => Console.WriteLine("open url: " + url);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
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
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static Scene active = new() { name = "Main" };
        public static event Action<Scene, Scene> activeSceneChanged;
        internal static void Load(string name)
        {
            var old = active;
            active = new Scene { name = name };
            activeSceneChanged?.Invoke(old, active);
        }
        internal static void Prune() => activeSceneChanged = EngineHost.Prune(activeSceneChanged);
    }
}
