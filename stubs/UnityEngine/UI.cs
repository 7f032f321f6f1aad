// Stand-in for the Unity engine's UI (UnityEngine.UI.Image) and TextMeshPro (TMPro.TMP_Text):
// the colour and the text, which a renderer would draw.
namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Color color = Color.white;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text;
    }
}
