/*
 * Keeps the career cup and the playable level list, stores the player's level choice, and derives
 * star and crown totals from the economy cache. Awake must run first: it numbers the cup's tracks,
 * filters out disabled levels along with their tracks and display positions, and builds the
 * lower-case scene-name lookup that GetLevel(string) and SetSelectedLevel(string) use. The
 * selection is stored in CloudPlayerPrefs as an index into the filtered list plus a random flag,
 * and OnLevelSelected reports each change. CompleteTrack writes a track's score to both
 * CloudPlayerPrefs and the economy's careerLevelInfo, where one number per track ID carries stars
 * in 0–3 and crowns above 3.
 */
using System.Collections.Generic;
using UnityEngine;
using ALRALOR;
using NetWork;
using UnityEngine.SceneManagement;
using System;
public class LevelManager : MonoBehaviour
{
    /// <summary>
    /// Raised by both SetSelectedLevel overloads with the chosen level, and by SetRandomLevel with
    /// null.
    /// </summary>
    public static event System.Action<Level> OnLevelSelected;

    public static LevelManager Instance;
    public List<Level> levels = new List<Level>();
    public List<Level> OriLevels;
    public CupDef careerCup;

    /// <summary>
    /// Keyed by lower-cased SceneName and filled after FilterDisable runs, so disabled levels have
    /// no entry.
    /// </summary>
    Dictionary<string, Level> levelsDict = new Dictionary<string, Level>();

    /// <summary>
    /// 是否选择的关卡是待定的
    /// </summary>
    public bool IsSelectedLevelRandom { get; private set; }

    /// <summary>
    /// 是否首通早期插屏证书
    /// 配置插屏index 路线下标从零开始
    /// </summary>
    public bool bIsFirstPassEarlyCareer;

    /// <summary>
    /// 是否首通早期通用礼包
    /// </summary>
    /// <value><c>true</c> if b is first pass early bouns; otherwise, <c>false</c>.</value>
    public bool bIsFirstPassEarlyBouns;

    public Level LastPlayedLevel { get; private set; }

    void Awake()
    {
        Instance = this;

        // Track IDs are the tracks' indices in the unfiltered list, set before the copy and before
        // FilterDisable removes tracks.
        for(int i = 0; i < careerCup.tracks.Count; i++)
        {
            careerCup.tracks[i].SetTrackID(i);
        }

        // This snapshot is taken before filtering, so GetLevelNames and isDisableTrack still see
        // disabled levels.
        OriLevels = new List<Level>(levels);

        // The removals done by FilterDisable act on the object returned here.
        careerCup = careerCup.Copy();

        FilterDisable();

        // Runs after filtering, so each track receives its compacted display position.
        for(int i = 0; i < careerCup.tracks.Count; i++)
        {
            careerCup.tracks[i].ShowPos = careerCup.showPosition[i];
        }

        // Only the random flag is restored here; GetSelectedLevel reads the stored index on
        // demand.
        IsSelectedLevelRandom = CloudPlayerPrefs.Instance.GetInt("selected_level_is_random", 0) == 1;

        foreach (Level l in levels)
        {
            levelsDict[l.SceneName.ToLower()] = l;
        }
    }

    /// <summary>
    /// Checks the unfiltered list, so it also answers for levels already removed from levels. A
    /// name with no level returns false. Matching is exact and case-sensitive, unlike the
    /// dictionary lookup.
    /// </summary>
    public bool isDisableTrack(string trackName)
    {
        for(int i = 0; i < OriLevels.Count; i++)
        {
            if(OriLevels[i].SceneName == trackName && OriLevels[i].Disable)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Removes the first track named mapName together with its showPosition entry, then shifts
    /// every higher position down by one so the positions stay gapless. For example, positions [0,
    /// 1, 2, 3] with index 1 removed become [0, 1, 2]. It recurses to remove further tracks of the
    /// same name, and it relies on tracks and showPosition staying index-aligned.
    /// </summary>
    void RefreshMapPos(string mapName)
    {
        for(int i = 0; i < careerCup.tracks.Count; i++)
        {
            if(careerCup.tracks[i].trackName == mapName)
            {
               
                careerCup.tracks.RemoveAt(i);

                // Read after removing the track but before removing from showPosition, so index i
                // still points at the removed track's position.
                int pos = careerCup.showPosition[i];
                careerCup.showPosition.RemoveAt(i);
                for (int j = 0; j < careerCup.showPosition.Count; j++)
                {
                    if (careerCup.showPosition[j] > pos)
                    {
                        careerCup.showPosition[j]--;
                    }
                }

                // Restarting the scan after a removal avoids walking indices that have just
                // shifted.
                RefreshMapPos(mapName);
                break;
            }
        }
    }
    /// <summary>
    /// Removes the first disabled level and its cup tracks, matching the level's SceneName against
    /// track names. It then recurses to rescan from the start until no disabled level is left.
    /// </summary>
    void FilterDisable()
    {
        for(int i = 0; i < levels.Count; i++)
        {
            if(levels[i].Disable)
            {
                RefreshMapPos(levels[i].SceneName);
                levels.RemoveAt(i);
                FilterDisable();
                break;
            }
        }
    }

    void OnEnable()
    {
    }


    /// <summary>
    /// Unity calls this after a scene loads. LastPlayedLevel changes only when the loaded scene is
    /// a game scene.
    /// </summary>
    void OnLevelWasLoaded(int level)
    {
        if (Utils.IsGameScene(null))
        {
            LastPlayedLevel = GetLevel(SceneManager.GetActiveScene().name);
        }
    }

    /// <summary>
    /// An out-of-range index returns null instead of throwing.
    /// </summary>
    public Level GetLevel(int idx)
    {
        if (0 <= idx && idx < levels.Count)
            return levels[idx];
        else
            return null;
    }

    /// <summary>
    /// Case-insensitive through lower-casing. Because it uses the dictionary indexer, an unknown or
    /// disabled scene name throws KeyNotFoundException.
    /// </summary>
    public Level GetLevel(string sceneName)
    {
        return levelsDict[sceneName.ToLower()];
    }

    /// <summary>
    /// In random mode, every call draws a new level, so two calls can return different levels.
    /// </summary>
    public Level GetSelectedLevel()
    {
        if (IsSelectedLevelRandom)
            return GetRandomLevel();
        int index = CloudPlayerPrefs.Instance.GetInt("selected_level", 0);

        if (MenuStateController.Instance.PreviousMenuState == MenuState.JOIN_CREATE || MenuStateController.Instance.CurrentMenuState == MenuState.CUSTOMRACE_LOBBY)
        {
            // custom race lobby, process levels from players personal list

            Level l = GetLevel(index);

            // Custom races don't offer disabled or personal levels (nor a stored index past the
            // list). They fall back to the last index SetSelectedLevel stored for a level that is neither.
            if (l == null || l.Disable || l.PersonalLevel)
                index = LocalDataManager.Instance.PreValidLevel;
        }

        // clamp level index value
        index = Mathf.Clamp(index, 0, levels.Count - 1);

        // With ten levels, a stored index of 12 is clamped to 9 above, so an index saved before
        // the list shrank still yields a level.
        return levels[index];
    }

    /// <summary>
    /// Names match case-insensitively. An unknown or disabled name is ignored and raises no event.
    /// </summary>
    public void SetSelectedLevel(string levelName)
    {
        Level l = null;
        if (levelsDict.TryGetValue(levelName.ToLower(), out l))
            SetSelectedLevel(l);
    }

    public void SetSelectedLevel(Level level)
    {
        IsSelectedLevelRandom = false;

        // A level missing from the filtered list gives -1, which the clamp turns into 0, so index
        // 0 is stored.
        int index = levels.IndexOf(level);

        // clamp level index value
        index = Mathf.Clamp(index, 0, levels.Count - 1);

        // Both keys are written so that a later Awake restores non-random mode, and
        // GetSelectedLevel then reads this index.
        CloudPlayerPrefs.Instance.SetInt("selected_level", index);
        CloudPlayerPrefs.Instance.SetInt("selected_level_is_random", 0);

        // PreValidLevel is the fallback GetSelectedLevel uses in custom races, so it records only
        // levels those races allow.
        if (!level.Disable && !level.PersonalLevel)
        {
            LocalDataManager.Instance.PreValidLevel = index;
        }

        if (OnLevelSelected != null)
            OnLevelSelected.Invoke(level);
    }

    /// <summary>
    /// Stores only the flag; GetRandomLevel draws the actual level later, and listeners receive
    /// null.
    /// </summary>
    public void SetRandomLevel()
    {
        IsSelectedLevelRandom = true;
        CloudPlayerPrefs.Instance.SetInt("selected_level_is_random", 1);
        if (OnLevelSelected != null)
            OnLevelSelected.Invoke(null);
    }

    /// <summary>
    /// The pool excludes disabled, hidden, locked and personal levels. It needs at least one
    /// eligible level, because with none, candidates[0] throws.
    /// </summary>
    public Level GetRandomLevel()
    {
        List<Level> candidates = new List<Level>();
        foreach (Level level in levels)
        {
            if ( level.Disable || level.HiddenLevel || level.LockedLevel || level.PersonalLevel)  continue;
            candidates.Add(level);
        }

        // Random.Range with ints excludes its upper bound, so the index always falls within
        // candidates.
        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    /// <summary>
    /// Unlike SetRandomLevel and SetSelectedLevel, this raises no OnLevelSelected event.
    /// </summary>
    public void ClearRandom()
    {
        CloudPlayerPrefs.Instance.SetInt("selected_level_is_random", 0);
        IsSelectedLevelRandom = false;
    }

    /// <summary>
    /// Reads OriLevels, so the names of disabled levels are included.
    /// </summary>
    public List<string> GetLevelNames()
    {
        List<string> result = new List<string>();

        foreach (Level level in OriLevels)
        {

            result.Add(level.SceneName);
        }

        return result;
    }


    /// <summary>
    /// Sums crowns over the tracks left after filtering, looking each one up by track ID rather
    /// than by list position.
    /// </summary>
    public int GetCollectedCrowns()
    {
        int result = 0;
        for (int i = 0; i < careerCup.tracks.Count; i++)
        {
            result += GetTrackCrowns(careerCup.tracks[i].GetTrackID());
        }
        return result;
    }

    /// <summary>
    /// Three crowns per remaining track, so 12 tracks give 36.
    /// </summary>
    public int GetTotalCrowns()
    {
        return careerCup.tracks.Count * 3;
    }

    /// <summary>
    /// index is a page of six display positions, so page 1 covers positions 6 to 11. Each position
    /// maps to the track whose showPosition equals it, and the last match wins. A position with no
    /// track adds nothing.
    /// </summary>
    public int GetCollectedCrowns(int index)
    {
        int result = 0;

        for (int i = index * 6; i < (index + 1) * 6; i++)
        {
            //0 1 2
            //3 4 5

            int trackID = -1;
            for (int j = 0; j < LevelManager.Instance.careerCup.tracks.Count; j++)
            {
                if (LevelManager.Instance.careerCup.showPosition[j] == i)
                {
                    trackID = LevelManager.Instance.careerCup.tracks[j].GetTrackID();
                }
            }

            if (trackID >= 0) result += GetTrackCrowns(trackID);
        }
        return result;
    }

    /// <summary>
    /// Always returns 18 (six positions × 3), regardless of index or how many tracks are on that
    /// page.
    /// </summary>
    public int GetTotalCrowns(int index)
    {
        int result = 0;
        for (int i = index * 6; i < (index + 1) * 6; i++)
        {
            result += 3;
        }
        return result;
    }

    public int GetCollectedStars()
    {
        int result = 0;
        for (int i = 0; i < careerCup.tracks.Count; i++)
        {
            result += GetTrackStars(careerCup.tracks[i].GetTrackID());
        }
        return result;
    }

    /// <summary>
    /// Same page walk as GetCollectedCrowns(int), but sums stars instead. For example, page 0 with
    /// tracks at positions 0 and 1 holding 3 and 2 stars gives 5.
    /// </summary>
    public int GetCollectedStars(int index)
    {
        int result = 0;

        for (int i = index * 6; i < (index + 1) * 6; i++)
        {
            //0 1 2
            //3 4 5

            int trackID = -1;
            for(int j = 0; j < LevelManager.Instance.careerCup.tracks.Count; j++)
            {
                if(LevelManager.Instance.careerCup.showPosition[j] == i)
                {
                    trackID = LevelManager.Instance.careerCup.tracks[j].GetTrackID();
                }
            }

            if (trackID >= 0) result += GetTrackStars(trackID);
        }
        return result;
    }

    /// <summary>
    /// Always returns 18, like GetTotalCrowns(int), independent of index.
    /// </summary>
    public int GetTotalStars(int index)
    {
        int result = 0;
        for(int i = index*6; i < (index + 1)*6; i++)
        {
            result += 3;
        }
        return result;
    }

    /// <summary>
    /// Three stars per remaining track.
    /// </summary>
    public int GetTotalStars()
    {
        return careerCup.tracks.Count * 3;
    }

    /// <summary>
    /// The stored value is clamped to 0..3, so values above 3, which carry crowns, count as 3
    /// stars; a stored 5 gives 3 stars. A track ID beyond the end of the economy list has 0 stars.
    /// </summary>
    public int GetTrackStars(int trackID)
    {
        economy econ = Singleton<NetCacheDataManager>.Instance.getEconomy();
        if (econ.careerLevelInfo.Count > trackID)
        {
            return Mathf.Clamp(econ.careerLevelInfo[trackID], 0, 3);
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Crowns are the part of the stored value above 3, clamped to 0..3, so 5 gives 2 crowns and 2
    /// gives 0.
    /// </summary>
    public int GetTrackCrowns(int trackID)
    {
        economy econ = Singleton<NetCacheDataManager>.Instance.getEconomy();
        if (econ.careerLevelInfo.Count > trackID)
        {
            return Mathf.Clamp(econ.careerLevelInfo[trackID]-3, 0, 3);
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns true when any track shown at a position greater than nShowID has at least one star.
    /// For example, with nShowID 5, a track at position 7 with 2 stars gives true.
    /// </summary>
    public bool isHasShowedFormThisID(int nShowID)
    {
        CupDef cup = LevelManager.Instance.careerCup;
        for (int i = 0; i < cup.tracks.Count; i++)
        {
            if (cup.showPosition[i] > nShowID && GetTrackStars(cup.tracks[i].GetTrackID()) > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Scores a finish and saves it unless it is worse than the recorded score. For position 1 or
    /// higher, stars are clamp(4 - position, 0, 3) plus crownsWon; otherwise they are 0. So
    /// position 1 with 2 crowns gives 5, position 3 gives 1, and position 5 gives 0.
    /// </summary>
    public void CompleteTrack(TrackDef track, int position, int crownsWon)
    {
        // Called before careerLevelInfo is read below, and paired with the writeJson call that
        // follows a saved change.
        Singleton<NetCacheDataManager>.Instance.readJson("CompleteTrack");        
        int stars = 0;
        if (position >= 1)
        {
            stars = Mathf.Clamp(4 - position, 0, 3) + crownsWon;
        }

        // The CloudPlayerPrefs value serves as the old score only when the economy has no entry
        // for this track; otherwise the economy's value replaces it.
        int oldscore = CloudPlayerPrefs.Instance.GetInt("career_track" + track.GetTrackID() + "_stars", 0);
        economy econ = Singleton<NetCacheDataManager>.Instance.getEconomy();

        if (econ.careerLevelInfo.Count > track.GetTrackID())
        {
            oldscore = econ.careerLevelInfo[track.GetTrackID()];
        }
        else if(stars < oldscore)
        {
            // Without an economy entry, a worse finish is raised to the saved prefs score, so the
            // write below keeps that score and latest_track_stars reports it.
            stars = oldscore;
        }
        // When the economy holds a higher score, nothing is saved and stars keeps its computed
        // value.
        if (stars >= oldscore)
        {
            CloudPlayerPrefs.Instance.SetInt("career_track" + track.GetTrackID() + "_stars", stars);
            if (econ.careerLevelInfo.Count > track.GetTrackID())
            {
                econ.careerLevelInfo[track.GetTrackID()] = stars;
            }
            else if (econ.careerLevelInfo.Count == track.GetTrackID())
            {
                econ.careerLevelInfo.Add(stars);
            }
            else
            {
                // Pads missing track IDs with zeros. With 2 entries and track ID 4, zeros are
                // added at 2, 3 and 4 before index 4 is set.
                for (int i = econ.careerLevelInfo.Count; i <= track.GetTrackID(); i++)
                {
                    econ.careerLevelInfo.Add(0);
                }
                econ.careerLevelInfo[track.GetTrackID()] = stars;
            }
            Singleton<NetCacheDataManager>.Instance.writeJson(true, "CompleteTrack");

            // The two first-pass flags are recomputed only when the track had no recorded score;
            // otherwise they keep their earlier values.
            if (oldscore == 0)
            {
                // The SDK value is a display position and is mapped to the ID of the track shown
                // there. With no match, the raw value is compared.
                int nShowIndex = PriviFenSDKUtils.Instance.getShowInterstialInCareerIndex();

                for(int i = 0; i < LevelManager.Instance.careerCup.tracks.Count; i++)
                {
                    if(LevelManager.Instance.careerCup.showPosition[i] == PriviFenSDKUtils.Instance.getShowInterstialInCareerIndex())
                    {
                        nShowIndex = LevelManager.Instance.careerCup.tracks[i].GetTrackID();
                    }
                }

                // If the SDK returns 2 and the track at display position 2 has ID 5, this flag is
                // set only when completing track 5.
                bIsFirstPassEarlyCareer = track.GetTrackID() == nShowIndex;

                nShowIndex = PriviFenSDKUtils.Instance.getShowBonusInCareerIndex();

                for (int i = 0; i < LevelManager.Instance.careerCup.tracks.Count; i++)
                {
                    if (LevelManager.Instance.careerCup.showPosition[i] == PriviFenSDKUtils.Instance.getShowBonusInCareerIndex())
                    {
                        nShowIndex = LevelManager.Instance.careerCup.tracks[i].GetTrackID();
                    }
                }
                bIsFirstPassEarlyBouns = track.GetTrackID() == nShowIndex;

            }
        }

        Debug.Log("stars: " + stars);

        // Stored whether or not the score was saved above.
        CloudPlayerPrefs.Instance.SetInt("latest_track_stars", stars);

        // Every completion, scoring or not, marks the tutorial as completed.
        TutorialSceneController.IsTutorialCompleted = true;

        // calling back end
        if (stars > 0)
        {
            // A scoring finish completes the track in the cup menu, which unlocks the next one.
            CupMenuController.CompleteTrack(track);
            // Reports the result to the backend and refreshes the economy on success. A failure of
            // either call is only logged.
            Backend.Instance.FinishCareerRace(track.GetTrackID(), stars, (response) =>
            {
                if (!response.success)
                {
                    Debug.LogError("Career rewards error");
                }
                else
                {
                    Debug.Log("Single player rewards ok, refreshing economy");
                    Backend.Instance.Refresh((resp) =>
                    {
                        if (!resp.success)
                            Debug.LogError("economy refresh error");
                    });
                }
            });
        }

        Debug.Log("devtest : CompleteTrack GameManager.currentCupTrack != null is " + (GameManager.currentCupTrack != null));
        if (GameManager.currentCupTrack != null)
        {
            Debug.Log("devtest : track id is " + GameManager.currentCupTrack.GetTrackID() +" name is "+ GameManager.currentCupTrack.trackName);
        }
    }


    /// <summary>
    /// Set by checkShowRate and never cleared in this class.
    /// </summary>
    public bool m_bShowRateFlag = false;
    /// <summary>
    /// Raises m_bShowRateFlag only for car id 2, and only when Unity PlayerPrefs (not
    /// CloudPlayerPrefs) holds no non-zero show_rate value.
    /// </summary>
    public void checkShowRate( int iCarId) {
        if (iCarId == 2) {
            int iHasFirstShowRate = PlayerPrefs.GetInt("show_rate", 0);
            if (iHasFirstShowRate == 0) {
                m_bShowRateFlag = true;
            }
        }
    }
}
