/*
 * Decides which special-offer pack is offered and keeps one SpecialOfferCache for it.
 * SetSpecialOfferCache must run first: it takes the purchase records, finds the stage offer for
 * the player's rank, then creates a new cache or loads the saved one. Each show or tips query
 * first runs CheckSpecialOfferCache, which replaces an expired cache with the next unbought offer
 * or drops it when nothing can be offered. Offers are chosen by walking arena levels downward from
 * the current one and wrapping back to the stage level below level 1.
 */
using DG.Tweening;
using SimpleJson;
using System.Collections.Generic;
using ALRALOR;

/// <summary>
/// 超值礼包
/// </summary>
public class SpecialOfferCacheController
{
    /// <summary>
    /// Computed by LocalDataManager from the whole records list; when true, no cache is created or
    /// renewed.
    /// </summary>
    private bool _isAllPackPurchased;
    private bool _isAllPackPurchasedInCurrentStage;
    /// <summary> 超值礼包购买记录 </summary>
    private List<int> _specialOfferRecords = new List<int>();
    private SpecialOfferInfo _specialOfferInfoInCurrentStage;
    private SpecialOfferCache _specialOfferCache;
    public SpecialOfferCache SpecialOfferCache
    {
        get { return _specialOfferCache; }
    }

    public bool IsCanCreate
    {
        get
        {
            if (_isAllPackPurchased) return false;   //所有礼包都已购买
            if (_specialOfferInfoInCurrentStage == null) return false;
            if (_isAllPackPurchasedInCurrentStage) return false;    //当前阶段所有礼包都已购买
            return true;
        }
    }

    public bool IsAllPackPurchasedInCurrentStage()
    {
        if (_specialOfferInfoInCurrentStage != null)
        {
            // Every offer in the list LocalDataManager returns for the stage's arena level must
            // appear in the records, so an empty list counts as all bought, while a missing stage
            // offer counts as not.
            List<SpecialOfferInfo> specialOfferInfos = LocalDataManager.Instance.GetSpecialOfferInfosByLessThanArenaLevel(_specialOfferInfoInCurrentStage.arenaLevel);
            for (int i = 0; i < specialOfferInfos.Count; i++)
            {
                if (!_specialOfferRecords.Contains(specialOfferInfos[i].id))
                {
                    return false;
                }
            }
            return true;
        }
        return false;
    }

    public void SetSpecialOfferCache(List<int> specialOfferRecords)
    {
        // Keeps the caller's list itself, shared with SpecialOfferActivity, so later changes to it
        // are seen here.
        _specialOfferRecords = specialOfferRecords;
        _isAllPackPurchased = LocalDataManager.Instance.IsAllSpecialOfferFinished(_specialOfferRecords);
        // The stage offer comes from the player's rank and must be set before the stage purchase
        // check just below.
        _specialOfferInfoInCurrentStage = LocalDataManager.Instance.GetSpecialOfferInfoByCup(Singleton<NetCacheDataManager>.Instance.getRank());
        _isAllPackPurchasedInCurrentStage = IsAllPackPurchasedInCurrentStage();

        string jsonString = ActivityManager.Instance.GetSpecialOfferCache();
        // With nothing saved a new cache is created if allowed; otherwise the saved one is
        // restored and its bought flag synced.
        if (string.IsNullOrEmpty(jsonString))
        {
            InitSpecialOfferCache();
        }
        else
        {
            LoadSpecialOfferCache(jsonString);
        }

        // Still null when creation was not allowed or the saved JSON did not parse.
        if (_specialOfferCache != null)
        {
            CheckSpecialOfferCache();
        }
    }

    /// <summary>
    /// Steps one arena level down and wraps to maxArenaLevel below 1. For example, 5 gives 4, and 1
    /// gives maxArenaLevel.
    /// </summary>
    private SpecialOfferInfo GetNextSpecialOfferInfo(int arenaLevel, int maxArenaLevel)
    {
        int index = arenaLevel;//当前竞技等级
        index = index - 1;   //上一等级
        if (index < 1) index = maxArenaLevel;
        return LocalDataManager.Instance.GetSpecialOfferInfoByArenaLevel(index);
    }

    private SpecialOfferInfo GetSpecialOfferInfo(SpecialOfferInfo currentInfo, int maxArenaLevel, bool ignoreCurrent)
    {
        // A bought offer, or any offer when ignoreCurrent is set, moves one level down and
        // recurses with ignoreCurrent cleared, so the first unbought offer is returned; e.g. at
        // stage level 3 with levels 3 and 2 bought it returns level 1, and ignoring level 1 wraps
        // to 3.
        bool isCurrentBuy = _specialOfferRecords.Contains(currentInfo.id);
        if (isCurrentBuy || (!isCurrentBuy && ignoreCurrent))
        {
            SpecialOfferInfo specialOfferInfo = GetNextSpecialOfferInfo(currentInfo.arenaLevel, maxArenaLevel);
            if (specialOfferInfo != null)
            {
                return GetSpecialOfferInfo(specialOfferInfo, maxArenaLevel, false);
            }
            else
            {
                // When a level has no offer the walk stops and returns the offer it was at, even a
                // bought one.
                Debugger.LogFormatColor("red", "错误的超值礼包配置表");
            }
        }
        return currentInfo;
    }

    private void InitSpecialOfferCache()
    {
        // The guard also ensures the stage offer is non-null before it is dereferenced below.
        if (!IsCanCreate) return;
        SpecialOfferInfo specialOfferInfo = GetSpecialOfferInfo(_specialOfferInfoInCurrentStage, _specialOfferInfoInCurrentStage.arenaLevel, false);
        if (specialOfferInfo != null)
        {
            _specialOfferCache = new SpecialOfferCache();
            // maxId is the stage offer's id, which CheckSpecialOfferCache later compares to tell
            // whether the stage has changed.
            _specialOfferCache.OnInit(_specialOfferInfoInCurrentStage.id, specialOfferInfo);
        }
        else
        {
            Debugger.LogFormatColor("red", "specialOfferInfo is null.");
        }
    }

    private void LoadSpecialOfferCache(string jsonString)
    {
        JsonObject jsonObject = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(jsonString);
        if (jsonObject != null)
        {
            _specialOfferCache = new SpecialOfferCache();
            _specialOfferCache.OnLoad(jsonObject);
            _specialOfferCache.OnRefresh(_specialOfferRecords);
        }
        else
        {
            Debugger.LogFormatColor("red", "错误的缓存数据");
        }
    }

    private void CheckSpecialOfferCache()
    {
        // Only an expired cache is touched; a live one is left as it is.
        if (_specialOfferCache.IsUseless())
        {
            if (IsCanCreate)
            {
                SpecialOfferInfo specialOfferInfo = null;
                // Same stage: skip the offer just shown and take the next unbought one. Stage
                // changed: start again from the new stage offer.
                if (_specialOfferCache.IsEqual(_specialOfferInfoInCurrentStage.id))
                {
                    specialOfferInfo = GetSpecialOfferInfo(_specialOfferCache.SpecialOfferInfo, _specialOfferInfoInCurrentStage.arenaLevel, true);
                }
                else
                {
                    specialOfferInfo = GetSpecialOfferInfo(_specialOfferInfoInCurrentStage, _specialOfferInfoInCurrentStage.arenaLevel, false);

                }
                _specialOfferCache.OnReset(_specialOfferInfoInCurrentStage.id, specialOfferInfo);
                // The reset cache is checked again at the next query (with intervals of 0 it is
                // useless at once, so checking it here again would never end).
            }
            else
            {
                // Nothing left to offer: release the cache and clear its saved copy so it is not
                // loaded again.
                _specialOfferCache.Release();
                _specialOfferCache = null;

                ActivityManager.Instance.ClearSpecialOfferCache();
            }
        }
    }

    public bool IsSpecialOfferShow()
    {
        if (_specialOfferCache == null)
            return false;
        else
        {
            // The check may reset or drop the cache, hence the second null test.
            CheckSpecialOfferCache();
            return _specialOfferCache != null && _specialOfferCache.IsShow();
        }
    }

    public bool IsSpecialOfferTips()
    {
        if (_specialOfferCache == null)
            return false;
        else
        {
            CheckSpecialOfferCache();
            return _specialOfferCache != null && _specialOfferCache.IsTips();
        }
    }

    public void Release()
    {
        // The records list is shared with SpecialOfferActivity, so this clears it there too.
        _specialOfferRecords.Clear();

        _isAllPackPurchased = false;
        _isAllPackPurchasedInCurrentStage = false;
        if (_specialOfferCache != null)
        {
            _specialOfferCache.Release();
            _specialOfferCache = null;
        }
        _specialOfferInfoInCurrentStage = null;
    }
}
