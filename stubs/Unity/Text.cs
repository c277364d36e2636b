// Stand-in for the Unity engine: Localization strings, uGUI graphics and TextMesh Pro text.
namespace UnityEngine.Localization
{
    // Nothing creates one: the game's fields of this type stay null, and the plugin falls back to plain names.
    public class LocalizedString
    {
        public string GetLocalizedString() => "";
        public static implicit operator bool(LocalizedString s) => s is not null;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
