/*
 * Reads the player's XP from the "xp" object of EconomyHelper's cached economy and tracks the
 * current and previous levels. Two stored markers hide XP gains and level-ups that have already
 * been shown. The first instance to wake becomes Instance, calls ParseSharedJson, and calls it
 * again whenever a shared cloud load arrives.
 */
using SimpleJson;
using UnityEngine;

public class ExperienceManager : MonoBehaviour
{
    //LEVEL STUFF
    private GUIContent background;

    public class ExperienceLevel 
    {
        public int totalExperience;
        public int currentExperience;
        public int currentLevel;
        public int nextLevelExperience;
        public int lastExpGiven;
        public bool gainedLevel;

        public ExperienceLevel(JsonObject json) {
                
            currentExperience   = json.GetInt("currentXP", 0);
            currentLevel        = json.GetInt("level", 0); 
            nextLevelExperience = json.GetInt("requiredXP", 0);
            totalExperience     = json.GetInt("totalXP", 0);
            lastExpGiven        = json.GetInt("lastGivenXP", 0);
            gainedLevel         = json.GetBool("gainedLevel");
        }

        public float progress {
            get {
                // Example: 30 of 120 XP gives 0.25; a requiredXP of 0 makes the float division
                // give Infinity, or NaN when currentXP is also 0.
                return (float)currentExperience / (float)nextLevelExperience;
            }
        }

        public override string ToString ()
        {
            return "Level: " + currentLevel + ", NextLevelXP: " + nextLevelExperience + ", CurrentXP: " + currentExperience;
        }

        public JsonObject ToJson ()
        {
            return new JsonObject() {
                {"currentXP",   currentExperience},
                {"level",       currentLevel},
                {"requiredXP",  nextLevelExperience},
                {"progress",    progress},
                {"totalXP",     totalExperience},
                {"lastGivenXP", lastExpGiven},
                {"gainedLevel", gainedLevel}
            };
        }
    }

    public ExperienceLevel previousExpLevel {get;private set;}

    public ExperienceLevel currentExpLevel {get;private set;}

    public static ExperienceManager Instance = null;


    void Awake()
    {
        // Later instances neither replace Instance nor subscribe; their OnDestroy removes a
        // handler that was never added, which does nothing.
        if(Instance == null) 
        {
            Instance = this;
            this.ParseSharedJson(string.Empty);
            CloudPlayerPrefs.OnLoaded += OnCloudLoad;
        }
    }


    void OnCloudLoad ( CloudPlayerPrefs prefs )
    {
        if( prefs.IsShared )
        {
            this.ParseSharedJson(string.Empty);
        }
    }

    void OnDestroy() {
        CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
    }

    public ExperienceLevel GetExperienceLevel(JsonObject xp) 
    {
        ExperienceLevel level = new ExperienceLevel(xp);

        return level;
    }

    public ExperienceLevel GetExperienceLevel() 
    {
        
        JsonObject xp                   = EconomyHelper.LatestResponse.GetJson("xp");
        ExperienceLevel newExpLevel     = GetExperienceLevel (xp);
        // previousExpLevel changes only when the level rises, or on the first call, when it is set
        // to the new level. After going from level 4 to 5, it holds the level-4 object.
        if(currentExpLevel != null && currentExpLevel.currentLevel < newExpLevel.currentLevel)
        {
            previousExpLevel = currentExpLevel;
        }
        else if(previousExpLevel == null)
        {
           previousExpLevel = newExpLevel;
        }

        currentExpLevel = newExpLevel;

        // lastExpGiven is hidden once ResetGivenExp has recorded this total; any new XP changes
        // the total and shows it again.
        if(CloudPlayerPrefs.Instance.GetInt("lastGiveXPShown", 0) == newExpLevel.totalExperience)
        {
            newExpLevel.lastExpGiven = 0;
            Debug.Log("<color=green>GetExpLevel</color>");
        }

        if(CloudPlayerPrefs.Instance.GetInt("lastLevelXP", 0) == newExpLevel.totalExperience)
        {
            // gainedLevel is cleared the same way, once ResetLevel has recorded the current total.
            newExpLevel.gainedLevel = false;
        }

        return newExpLevel;
    }

    public void ResetGivenExp() {
        Debug.Log("<color=red>last xp given reset</color>");
        // Calls GetExperienceLevel, which also updates currentExpLevel and previousExpLevel as a
        // side effect.
        CloudPlayerPrefs.Instance.SetInt("lastGiveXPShown", GetExperienceLevel().totalExperience);
        CloudPlayerPrefs.Instance.Save();
        
    }

    public void ResetLevel() {
        CloudPlayerPrefs.Instance.SetInt("lastLevelXP", GetExperienceLevel().totalExperience);
        CloudPlayerPrefs.Instance.Save();
    }


}
