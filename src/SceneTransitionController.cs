using UnityEngine;

/// <summary>
/// The black overlay between scenes. SceneTransitionOut fades it away over fadeTime seconds,
/// then hides it.
/// </summary>
public class SceneTransitionController : SingletonMono<SceneTransitionController>
{
    public CanvasGroup overlay;
    public float fadeTime = 0.5f;

    private bool fadingOut;

    public void SceneTransitionOut()
    {
        if (overlay == null)
        {
            return;
        }
        overlay.gameObject.SetActive(true);
        overlay.alpha = 1f;
        fadingOut = true;
    }

    void Update()
    {
        if (!fadingOut)
        {
            return;
        }
        overlay.alpha = Mathf.Max(0f, overlay.alpha - Time.deltaTime / fadeTime);
        if (overlay.alpha <= 0f)
        {
            fadingOut = false;
            overlay.gameObject.SetActive(false);
        }
    }
}
