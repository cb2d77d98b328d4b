using System.Collections;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a one-line menu tutorial hint after a short delay.
/// </summary>
public class MenuTutorialController : MonoBehaviour
{
    public static MenuTutorialController Instance;

    /// <summary>
    /// Panel holding the hint; optional.
    /// </summary>
    public GameObject tutorialRoot;

    public Text tutorialText;

    /// <summary>
    /// Localization term of the hint on screen, null when none.
    /// </summary>
    public string CurrentTutorial { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void ShowTutorial(string term, float delay)
    {
        StopAllCoroutines();
        StartCoroutine(Show(term, delay));
    }

    private IEnumerator Show(string term, float delay)
    {
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }
        CurrentTutorial = term;
        if (tutorialText != null)
        {
            tutorialText.text = ScriptLocalization.Get(term);
        }
        if (tutorialRoot != null)
        {
            tutorialRoot.SetActive(true);
        }
    }
}
