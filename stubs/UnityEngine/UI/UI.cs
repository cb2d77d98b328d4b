// Stand-in for Unity UI (UnityEngine.UI Graphic, Image, Text, Selectable, Button, InputField; UnityEngine.CanvasGroup): widget state, no layout or drawing.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        Sprite m_OverrideSprite;

        public Sprite sprite { get; set; }
        // Shown instead of sprite while set.
        public Sprite overrideSprite { get { return m_OverrideSprite != null ? m_OverrideSprite : sprite; } set { m_OverrideSprite = value; } }
    }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;
        public int fontSize { get; set; } = 14;

        // No font metrics here: an estimate of half the font size per character.
        public virtual float preferredWidth { get { return (text ?? string.Empty).Length * fontSize * 0.5f; } }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        [System.Serializable]
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = string.Empty;
    }
}
