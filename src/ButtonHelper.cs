using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Switches the button's Image between inspector-set looks. SetTargetState changes the sprite at
/// once and blends the tint over the given time.
/// </summary>
public class ButtonHelper : MonoBehaviour
{
    public ButtonState normalState;
    public ButtonState inactiveState;

    private Image image;
    private Color fromColor;
    private Color toColor;
    private float blendTime;
    private float blendElapsed;

    public void SetTargetState(ButtonState state, float time)
    {
        if (image == null) image = GetComponent<Image>();
        if (image == null || state == null) return;
        if (state.sprite != null) image.sprite = state.sprite;
        fromColor = image.color;
        toColor = state.color;
        blendTime = time;
        blendElapsed = 0f;
        if (time <= 0f) image.color = toColor;
    }

    void Update()
    {
        if (image == null || blendElapsed >= blendTime) return;
        blendElapsed += Time.deltaTime;
        image.color = Color.Lerp(fromColor, toColor, blendElapsed / blendTime);
    }
}
