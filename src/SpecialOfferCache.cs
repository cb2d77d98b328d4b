/*
 * Tracks one offered pack: its id, the id of the stage offer it was chosen for, bought and awarded
 * flags, and three UTC timestamps fixed when the offer opens. OnInit and OnReset start a fresh
 * window and save; OnLoad restores a saved one, and OnRefresh, SetBuy and SetAward update flags
 * and save. Every save serializes the fields into a JSON string handed to ActivityManager, with
 * the keys OnLoad reads back. The SpecialOfferInfo is not saved but looked up again from the id.
 */
using SimpleJson;
using System;
using System.Collections.Generic;
using ALRALOR;

public class SpecialOfferCache
{
    /// <summary>
    /// Static, so it is shared by every instance, and Release on any instance clears all its
    /// handlers.
    /// </summary>
    public static Action<bool> OnShow;
    /// <summary> 土豪礼包id </summary>
    private int _maxId;
    /// <summary> 土豪礼包id </summary>
    private int _id;
    /// <summary> 是否已购买 </summary>
    private bool _isBuy;
    /// <summary> 是否已领奖 </summary>
    private bool _isAward;
    /// <summary> 开启时间戳 </summary>
    private long _openTimeStamp;
    /// <summary> 关闭时间戳 </summary>
    private long _closeTimeStamp;
    /// <summary> 关闭后重新开启的时间戳 </summary>
    private long _missAndReopenTimeStamp;

    /// <summary>
    /// Not saved; each load or reset starts it false, so the tip can appear at most once per load
    /// or reset.
    /// </summary>
    private bool _isTips;
    /// <summary>土豪礼包信息</summary>
    private SpecialOfferInfo _specialOfferInfo;

    public SpecialOfferInfo SpecialOfferInfo
    {
        get { return _specialOfferInfo; }
    }

    public bool IsBuy
    {
        get { return _isBuy; }
    }

    public bool IsAward
    {
        get { return _isAward; }
    }

    public bool IsMissSpecialOffer
    {
        get
        {
            // Differs when the controller chose an offer from another arena level than the stage
            // offer whose id is _maxId.
            return _maxId != _id;
        }
    }

    public void OnInit(int maxId, SpecialOfferInfo superDiscountPackInfo)
    {
        DateTime currentTime = DateTime.UtcNow;
        // The window closes purchaseInterval seconds after opening, and the reopen time is a
        // random further interval later; e.g. 3600 and a random 600 give close at open+3600 and
        // reopen at open+4200.
        DateTime closeTime = currentTime.AddSeconds(superDiscountPackInfo.purchaseInterval);
        DateTime missAndReopenTime = closeTime.AddSeconds(superDiscountPackInfo.GetMissIntervalByRandom());

        _maxId = maxId;
        _id = superDiscountPackInfo.id;
        _isBuy = false;
        _isAward = false;
        _openTimeStamp = TimeUtils.GetUtcTimeStamp(currentTime);
        _closeTimeStamp = TimeUtils.GetUtcTimeStamp(closeTime);
        _missAndReopenTimeStamp = TimeUtils.GetUtcTimeStamp(missAndReopenTime);
        _isTips = false;
        _specialOfferInfo = LocalDataManager.Instance.GetSpecialOfferInfoById(_id);
        SaveCache();
    }

    public void OnLoad(JsonObject jsonObject)
    {
        // Restores without saving and keeps the stored times, so an open window carries on after a
        // reload.
        _maxId = jsonObject.GetInt("maxId");
        _id = jsonObject.GetInt("id");
        _isBuy = jsonObject.GetBool("isBuy");
        _isAward = jsonObject.GetBool("isAward");
        _openTimeStamp = jsonObject.GetLong("openTimeStamp");
        _closeTimeStamp = jsonObject.GetLong("closeTimeStamp");
        _missAndReopenTimeStamp = jsonObject.GetLong("missAndReopenTimeStamp");
        _isTips = false;
        _specialOfferInfo = LocalDataManager.Instance.GetSpecialOfferInfoById(_id);
    }

    public void OnReset(int maxId, SpecialOfferInfo superDiscountPackInfo)
    {
        // Same steps as OnInit; the controller calls it to replace an expired offer with a new
        // window.
        DateTime currentTime = DateTime.UtcNow;
        DateTime closeTime = currentTime.AddSeconds(superDiscountPackInfo.purchaseInterval);
        DateTime missAndReopenTime = closeTime.AddSeconds(superDiscountPackInfo.GetMissIntervalByRandom());

        _maxId = maxId;
        _id = superDiscountPackInfo.id;
        _isBuy = false;
        _isAward = false;
        _openTimeStamp = TimeUtils.GetUtcTimeStamp(currentTime);
        _closeTimeStamp = TimeUtils.GetUtcTimeStamp(closeTime);
        _missAndReopenTimeStamp = TimeUtils.GetUtcTimeStamp(missAndReopenTime);
        _isTips = false;
        _specialOfferInfo = LocalDataManager.Instance.GetSpecialOfferInfoById(_id);
        SaveCache();
    }

    public void OnRefresh(List<int> specialOfferRecords)
    {
        // The bought flag follows the records list, and a save happens only when it changed.
        bool isBuy = specialOfferRecords.Contains(_id);
        if (isBuy != _isBuy)
        {
            _isBuy = isBuy;
            SaveCache();
        }
    }

    public void SetBuy(bool b)
    {
        _isBuy = b;
        SaveCache();
    }

    public void SetAward(bool b)
    {
        _isAward = b;
        SaveCache();
    }

    private void SaveCache()
    {
        JsonObject jsonObject = new JsonObject();
        jsonObject.Add("maxId", _maxId);
        jsonObject.Add("id", _id);
        jsonObject.Add("isBuy", _isBuy);
        jsonObject.Add("isAward", _isAward);
        jsonObject.Add("openTimeStamp", _openTimeStamp);
        jsonObject.Add("closeTimeStamp", _closeTimeStamp);
        jsonObject.Add("missAndReopenTimeStamp", _missAndReopenTimeStamp);
        ActivityManager.Instance.SetSpecialOfferCache(jsonObject.ToString());
    }

    public TimeSpan GetTimeSpan()
    {
        return TimeUtils.GetTimeSpan(_closeTimeStamp);
    }

    public void OnRefreshStatus()
    {
        OnShow?.Invoke(IsShow());
    }

    public bool IsEqual(int id)
    {
        return _maxId == id;
    }

    public bool IsTips()
    {
        // Bought offers never tip, and _isTips is tested before IsShow because IsShow sets it; any
        // earlier IsShow call that returned true has therefore already used up the tip.
        if (!_isBuy && !_isTips && IsShow())
        {
            _isTips = true;
            return true;
        }
        return false;
    }

    public bool IsShow()
    {
        // Shows strictly before the close timestamp; at or after it nothing shows, bought or not.
        if (TimeUtils.GetUtcTimeStamp() < _closeTimeStamp)
        {
            if (!_isTips) _isTips = true;
            return true;
        }
        else
        {
            return false;
        }
    }

    public bool IsUseless()
    {
        long currTime = TimeUtils.GetUtcTimeStamp();
        // A bought offer is done once its window closes; an unbought one lasts until the reopen
        // time, so with the numbers above it ends at open+4200 instead of open+3600.
        if (_isBuy)
        {
            if (currTime >= _closeTimeStamp)
            {
                return true;
            }
        }
        else
        {
            if (currTime >= _missAndReopenTimeStamp)
            {
                return true;
            }
        }
        return false;
    }

    public void Release()
    {
        _specialOfferInfo = null;

        OnShow = null;
    }
}
