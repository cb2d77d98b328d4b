/*
 * Maps the profile's "rank" value to a league. The leagues list is treated as sorted by ascending
 * requiredTrophies, and a league applies once rank reaches its threshold. Thresholds can be
 * replaced from the shared cloud list "leagueLimits". The cached current league is recomputed on
 * Awake, login, cloud load and rank updates, and OnRankUpdate flags only moves to a higher league.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using CodeStage.AntiCheat.ObscuredTypes;

public class LeagueDef : ScriptableObject
{
    public Sprite leagueBG;
    public Sprite leagueGFX;
    public Sprite newSprite;
    public Sprite leagueIcon;
    public string leagueName;
    public int requiredTrophies;
    public string leagueID;
    public string leagueRules;
    public string whatsNew;

    [NonSerialized]
    public int leagueNumber;
}

public class LeagueManager : MonoBehaviour
{
    public static LeagueManager Instance = null;

    private bool leagueChanged = false;
    /// <summary>
    /// Holds -1 until Awake computes the first value.
    /// </summary>
    private int currentLeague = -1;

    /// <summary>
    /// Holds the last delta reported by RankSystem, which is 0 before the first update.
    /// </summary>
    public int lastRankUpdate { get; private set; }

    public List<LeagueDef> leagues = new List<LeagueDef>();

    void Awake()
    {
        // Only the first instance numbers the leagues and subscribes. Awake already needs Profile
        // data to be readable.
        if(Instance == null)
        {
            Instance = this;

            for(int i = 0; i < leagues.Count; i++)
            {
                leagues[i].leagueNumber = i;
            }

            CloudPlayerPrefs.OnLoaded += OnCloudLoad;
            RankSystem.OnRankUpdate += OnRankUpdate;
            Backend.OnLogin += OnLogin;
            currentLeague = GetCurrentLeague().leagueNumber;
        }
    }

    private void OnLogin(bool success)
    {
        currentLeague = GetCurrentLeague().leagueNumber;
    }

    public int GetPreviousRank()
    {
        // Example: a rank of 120 after a delta of +20 gives 100.
        return GetCurrentRank() - lastRankUpdate;
    }

    public int GetCurrentRank()
    {
        return Profile.GetProfile().root.GetInt("rank");
    }

    public void OnRankUpdate(int delta)
    {
        lastRankUpdate = delta;

        int lastLeague = currentLeague;
        currentLeague = GetCurrentLeague().leagueNumber;

        leagueChanged = false;
        // A demotion or an unchanged league clears the flag. Example: moving from league 1 to 2
        // sets it, and moving from 2 to 1 clears it.
        if(currentLeague > lastLeague)
        {
            leagueChanged = true;
        }
    }


    void OnDestroy()
    {
        CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
        RankSystem.OnRankUpdate -= OnRankUpdate;
        Backend.OnLogin -= OnLogin;
    }

    private void OnCloudLoad(CloudPlayerPrefs prefs)
    {
        if(prefs.IsShared)
        {
            // Only the shared prefs instance applies here. The first min(list count, league count)
            // thresholds are overwritten on the ScriptableObject instances, and any extra leagues
            // keep their asset values.
            List<ObscuredInt> rankLimits = CloudPlayerPrefs.SharedInstance.GetIntList("leagueLimits");
            for(int i = 0; i < Mathf.Min(rankLimits.Count, leagues.Count); i++)
            {
                leagues[i].requiredTrophies = (int) rankLimits[i];
            }
            currentLeague = GetCurrentLeague().leagueNumber;
        }
    }

    public bool LeagueChanged()
    {
        return leagueChanged;
    }

    public bool IsBeginnerLeague()
    {
        LeagueDef league = GetCurrentLeague();
        if (league == leagues[0])
            return true;
        return false;
    }

    public bool IsBronzeLeague()
    {
        LeagueDef league = GetCurrentLeague();
        // Requires at least two leagues.
        if (league == leagues[1])
            return true;
        return false;
    }

    public bool IsLastLeague()
    {
        LeagueDef league = GetCurrentLeague();
        if (league == leagues[leagues.Count-1])
            return true;
        return false;
    }

    public LeagueDef GetCurrentLeague()
    {
        Profile profile = Profile.GetProfile();
        int rank = profile.root.GetInt("rank");

        return GetLeague(rank);
    }

    public int GetCurrentLeagueID()
    {
        Profile profile = Profile.GetProfile();
        int rank = profile.root.GetInt("rank");

        return GetLeagueID(rank);
    }

    public LeagueDef GetNextLeague()
    {
        Profile profile = Profile.GetProfile();
        int rank = profile.root.GetInt("rank");

        for (int i = 0; i < leagues.Count; i++)
        {
            // Returns the first league whose threshold is above rank. Example with thresholds 0,
            // 100 and 300: rank 150 gives the 300 league, and rank 400 falls through to the last
            // league.
            if (rank < leagues[i].requiredTrophies)
            {
                return leagues[i];
            }
        }

        return leagues[leagues.Count - 1];
    }

    public LeagueDef GetLeague(int rank)
    {
        // Scans from the top for the highest threshold not above rank. With thresholds 0, 100 and
        // 300, rank 150 gives index 1. A rank below every threshold gives leagues[0].
        for (int i = leagues.Count-1; i >=0; i--)
        {
            if (rank >= leagues[i].requiredTrophies)
            {
                return leagues[i];
            }
        }

        return leagues[0];
    }

    public LeagueDef GetLeagueWithID(int ID)
    {
        // Out-of-range IDs are clamped: -3 gives league 0 and 99 gives the last league.
        ID = Mathf.Clamp(ID, 0, leagues.Count-1);
        return leagues[ID];
    }

    public int GetIDWithLeague(LeagueDef league)
    {
        for(int i = 0; i < leagues.Count; i++)
        {
            if (league == leagues[i])
                return i;
        }

        // A league not in the list yields 0, which cannot be told apart from the first league.
        return 0;
    }

    public int GetLeagueID(int rank)
    {
        for (int i = leagues.Count-1; i >=0; i--)
        {
            if (rank >= leagues[i].requiredTrophies)
            {
                return i;
            }
        }

        return 0;
    }
}
