using UnityEngine;

/// <summary>The tutorial race; remembers whether the player finished it.</summary>
public class TutorialSceneController : MonoBehaviour
{
    private const string CompletedKey = "TutorialCompleted";

    public static bool IsTutorialCompleted
    {
        get { return PlayerPrefs.GetInt(CompletedKey, 0) == 1; }
        set
        {
            PlayerPrefs.SetInt(CompletedKey, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
}
