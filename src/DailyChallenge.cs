/*
 * Provides the daily challenge locally: at singleton init it decrypts the "challenges" text
 * resource into challenges grouped by difficulty, and on each request it either reuses the saved
 * pick or draws a new one for the player's rank. The pick is kept as JSON through
 * NetCacheDataManager with its id, completion flag and reset time, and current mirrors it in
 * memory. GetChallengeInfo must run before SetFinishChallenge or SetChallengeCompleted, because
 * only it loads current and both do nothing without it; they then save the completion back.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ALRALOR;

public class DailyChallenge : SingletonMono<DailyChallenge> {
    JchallengeSave current;
    Dictionary<int, List<Jchallenge>> metaInfo = new Dictionary<int, List<Jchallenge>>();
    public override void OnSingletonInit() {
        Init();

        Debug.LogFormat("DailyChallenge  OnSingletonInit");
        Debugger.LogFormatColor("yellow", "DailyChallenge  OnSingletonInit");
    }

    public void Init()
    {
        TextAsset resource = Resources.Load("challenges", typeof(TextAsset)) as TextAsset;
        if (resource == null)
        {
            return;
        }

        // Each decrypted line, split on carriage returns, has seven '|' fields: id, car JSON,
        // start, track, time target, laps and difficulty; a non-numeric number field makes
        // int.Parse throw and ends the load.
        string s = SystemSafety.StringDecryptByDES(resource.ToString(), "YOUR_KEY", "YOUR_IV_");
        string[] allLine = s.Split('\r');
        if (allLine != null)
        {
            for (int i = 0; i < allLine.Length; i++)
            {
                string[] lineContent = allLine[i].Split('|');

                Jchallenge challenge = new Jchallenge();
                challenge.id = int.Parse(Regex.Unescape(lineContent[0]));
                challenge.car = JsonUtility.FromJson<Jcar>(lineContent[1]);
                challenge.start = lineContent[2];
                challenge.track = lineContent[3];
                challenge.timetarget = int.Parse(lineContent[4]);
                challenge.laps = int.Parse(lineContent[5]);
                challenge.difficulty = int.Parse(lineContent[6]);

                // Challenges are bucketed by difficulty, and GetRandomTask later picks a bucket by
                // rank tier.
                if (!metaInfo.ContainsKey(challenge.difficulty))
                {
                    metaInfo[challenge.difficulty] = new List<Jchallenge>();
                }

                metaInfo[challenge.difficulty].Add(challenge);
            }
        }
    }

    int Cups
    {
        get {
          return  Singleton<NetCacheDataManager>.Instance.getRank();
        }
    }
    /// <summary>
    /// Linear search over every bucket; an id with no loaded challenge returns null.
    /// </summary>
    Jchallenge GetTask(int id)
    {
        foreach (var it in metaInfo)
        {
            foreach (Jchallenge challenge in it.Value)
            {
                if (id == challenge.id)
                {
                    return challenge;
                }
            }
        }

        return null;
    }

    //做出id
    public JchallengeSave MakeNewChallenge()
    {
        // GetRandomTask runs before the new save is written, so it still sees the previous pick
        // and can avoid repeating it; the save is stored at once, so NeedResetTask finds it on the
        // next request.
        JchallengeSave challenge = new JchallengeSave();
        challenge.isCompleted = false;
        challenge.id = GetRandomTask();
        challenge.resetTime = TimeUtils.GetDawnTimeLong();

        string result = JsonUtility.ToJson(challenge);
        Singleton<NetCacheDataManager>.Instance.setDailyChallengeInfo(result);
        return challenge;
    }

    //提交每日挑战资料
    void SaveChallenge()
    {
        if (current != null)
        {
            string result = JsonUtility.ToJson(current);
            Singleton<NetCacheDataManager>.Instance.setDailyChallengeInfo(result);
        }
    }

    //判断是否需要刷新
    bool NeedResetTask()
    {
        // A missing save forces a new pick; otherwise a negative TimeUtils.IsToday result for the
        // stored reset time does.
        JchallengeSave challenge = GetCurrentDailyInfo();
        if (challenge == null)
        {
            return true;
        }


        long inToday = TimeUtils.IsToday(challenge.resetTime);
        return inToday < 0;
    }

    void ResetTaskData()
    {
        current = MakeNewChallenge();
    }

    int GetRandomTask()
    {
        int defaultID = 0;
        int level;
        int cup = Cups;
        int oldID = 0;
        // Rank tiers: 4000 and up is difficulty 3, 2500 to 3999 is 2, 1000 to 2499 is 1, anything
        // lower is 0; a rank of 2700 draws from difficulty 2.
        if (cup >= 4000)
        {
            level = 3;
        }
        else if (cup >= 2500)
        {
            level = 2;
        }
        else if(cup >= 1000)
        {
            level = 1;
        }
        else
        {
            level = 0;
        }

        JchallengeSave currentInfo = GetCurrentDailyInfo();
        if (currentInfo != null)
        {
            oldID = currentInfo.id;
        }

        List<Jchallenge> list = null;
        if (metaInfo.TryGetValue(level, out list))
        {
            // Works on a copy, so dropping the previous pick does not remove it from metaInfo.
            list = new List<Jchallenge>(list);
            if (oldID != 0)
            {
                for (int j = 0; j < list.Count; j++)
                {
                    if (list[j].id == oldID)
                    {
                        list.RemoveAt(j);
                        break;
                    }
                }

            }

            // If the tier has no challenges, or only the previous one, the result stays 0, and
            // GetChallengeInfo then answers with status "error" unless some challenge has id 0.
            if (list.Count > 0)
            {
                System.Random r = new System.Random();
                int index = r.Next(0, list.Count);
                defaultID = list[index].id;
            }
        }

        return defaultID;
    }



    JchallengeSave GetCurrentDailyInfo()
    {
        string s = Singleton<NetCacheDataManager>.Instance.getDailyChallengeInfo();

        if (!string.IsNullOrEmpty(s))
        {
            JchallengeSave save = JsonUtility.FromJson<JchallengeSave>(s);
            return save;
        }
        return null;
    }

    [System.Serializable]
    public class JchallengeSave
    {
        public int id;
        public bool isCompleted;
        public long resetTime;
    }

    public string GetChallengeInfo()
    {
       
        // Either branch leaves current set before it is read below.
        if (NeedResetTask())
        {
            ResetTaskData();
        }
        else
        {
            current = GetCurrentDailyInfo();
        }

        JchallengeAll all = new JchallengeAll();
        // The fields written to task change the cached entry in metaInfo itself, not a copy.
        Jchallenge task = GetTask(current.id);
        if (task != null)
        {
            task.isCompleted = current.isCompleted;
            // Time left counts toward TimeUtils.GetNextDay of resetTime, and the division scales
            // TimeUtils.GetTimeLeft's value down by a thousand.
            task.timeleft = TimeUtils.GetTimeLeft( TimeUtils.GetNextDay(current.resetTime)) / 1000;
            task.start = TimeUtils.GetFormatTime(current.resetTime);
        }
        all.challenge = task;
        // Without a challenge (none loaded for this difficulty) the reply is a failure, not an empty challenge.
        all.status = task != null ? "ok" : "error";

        return JsonUtility.ToJson(all);
    }

    [System.Serializable]
    public class Jcar
    {
        public string car;
        public string upgrades;
    }


    [System.Serializable]
    public class Jchallenge
    {
        public int difficulty;
        public int timetarget;
        public Jcar car;
        public string start;
        public int laps;
        public int id;
        public long timeleft;
        public string track;
        public bool isCompleted;
    }

    [System.Serializable]
    public class JchallengeAll
    {
        public Jchallenge challenge;
        public string status = "ok";
    }

    /// <summary>
    /// Marks the current pick done without checking any time.
    /// </summary>
    public void SetChallengeCompleted()
    {
        if (current != null)
        {
            current.isCompleted = true;
            SaveChallenge();
        }
    }

    /// <summary>
    /// Returns true only on the first qualifying finish: with a target of 60, a time of 58.5 saves
    /// completion and returns true, a repeat then returns false, and 61 always returns false.
    /// </summary>
    public bool SetFinishChallenge(float time)
    {
        if (current == null)
        {
            return false;
        }

        Jchallenge challenge = GetTask(current.id);
        if (challenge != null)
        {
            if (time > challenge.timetarget)
            {
                return false;
            }
            else
            {
                if (!current.isCompleted)
                {
                    current.isCompleted = true;
                    SaveChallenge();
                    return true;
                }
                else
                {
                    return false;
                }
            }

        }
        else
        {
            return false;
        }
    }
}
