/*
 * Each time the object is enabled, compares the player's experience level with the content's level
 * requirement from the "contentUnlock" cloud setting, shows or hides the lock to match, and fills
 * in a localized lock message.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using SimpleJson;
using UnityEngine.Playables;
using I2.Loc;

public class ContentLocker : MonoBehaviour {
	public string localizationKey;
	public string contentKey;
	public GameObject lockRoot;

	public TextMeshProUGUI text;

	int levelRequirement = 1;

	void Start() {
        
	}

	void Update () {
	}

    void OnEnable()
    {
        string contentUnlock = CloudPlayerPrefs.SharedInstance.GetString("contentUnlock", string.Empty);

        // With no stored setting the last requirement stays, 1 by default; a requirement of 5
        // locks the content for a level 4 player.
        if (!string.IsNullOrEmpty(contentUnlock))
        {
            JsonObject json = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(contentUnlock);
            JsonObject contentObject = json.GetJson(contentKey);

            levelRequirement = contentObject.GetInt("level");
        }

        bool isLocked = ExperienceManager.Instance.GetExperienceLevel().currentLevel < levelRequirement;
        lockRoot.SetActive(isLocked);

        // Set text
        string levelStr = "<color=green>" + ScriptLocalization.Get("LEVEL") + " " + levelRequirement.ToString() + "</color>";
        string contentLocked = string.Format(ScriptLocalization.Get(localizationKey), levelStr);
        text.text = contentLocked;
    }
}
