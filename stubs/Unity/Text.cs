// Stand-in for the Unity engine: Localization strings, uGUI graphics and TextMesh Pro text.
namespace UnityEngine.Localization
{
    public class Locale { }

    // Holds its text as a plain value.
    public class LocalizedString
    {
        readonly string value;
        public LocalizedString(string value) { this.value = value; }
        public string GetLocalizedString(Locale locale = null) => value;
        public static implicit operator bool(LocalizedString s) => s is not null && !string.IsNullOrEmpty(s.value);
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
