/*
 * Singleton front for two caches: recently played players, and players whose invites are refused
 * for a time. OnSingletonInit creates both caches and reads their stored data, so every other
 * method relies on it having run. Each public method forwards to the matching cache.
 */
using System.Collections.Generic;

public class SocialCacheManager : Singleton<SocialCacheManager>
{
    private SocialLatelyPlayedCache _socialLatelyPlayedCache;
    private SocialRefuseInviteCache _socialRefuseInviteCache;

    public override void OnSingletonInit()
    {
        base.OnSingletonInit();

        _socialLatelyPlayedCache = new SocialLatelyPlayedCache();
        _socialLatelyPlayedCache.ReadCache();

        _socialRefuseInviteCache = new SocialRefuseInviteCache();
        _socialRefuseInviteCache.ReadCache();
    }

    public void GetLatelyPlayedPlayerDatas()
    {
        _socialLatelyPlayedCache.GetLatelyPlayedPlayerDatas();
    }

    public void SetLatelyPlayedRecord(List<int> playedIds)
    {
        _socialLatelyPlayedCache.SetLatelyPlayedRecord(playedIds);
    }

    public bool IsPlayerInRefuseTime(int playerId)
    {
        return _socialRefuseInviteCache.IsPlayerInRefuseTime(playerId);
    }

    /// <summary>
    /// refuseMinutes defaults to 5 and is passed through unchanged.
    /// </summary>
    public void AddPlayerInRefuseInvite(int playerId, float refuseMinutes = 5)
    {
        _socialRefuseInviteCache.AddPlayerInRefuseInvite(playerId, refuseMinutes);
    }

    public void RemovePlayerFromRefuseInvite(int playerId)
    {
        _socialRefuseInviteCache.RemovePlayerFromRefuseInvite(playerId);
    }
}
