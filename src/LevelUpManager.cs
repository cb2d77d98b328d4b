/*
 * Fills the level-up screen each time it is enabled: the current experience level, a localized
 * reward title, and a localized description with the level number in place of {0}. The level state
 * is then reset.
 */
using UnityEngine;
using I2.Loc;

public class LevelUpManager : MonoBehaviour {

    public TMPro.TextMeshProUGUI levelText;
    public TMPro.TextMeshProUGUI rewardTitle;
    public TMPro.TextMeshProUGUI rewardDescription;

    void OnEnable()
    {
        int level = ExperienceManager.Instance.GetExperienceLevel().currentLevel;
        levelText.text = level.ToString();
        rewardTitle.text = ScriptLocalization.Get("LEVEL_UP_REWARD");
        string des = string.Format(ScriptLocalization.Get("LEVEL_UP_REWARD_DESCR"), level);
        rewardDescription.text = des;
        // Runs after the texts are filled, so they show the level as read before the reset.
        ExperienceManager.Instance.ResetLevel();
    }
}
