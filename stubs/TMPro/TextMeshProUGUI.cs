// Stand-in for TextMesh Pro (TMPro.TextMeshProUGUI): a UI text graphic holding its text, no layout or drawing. src defines TMPro.FastAction itself.
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;
    }
}
