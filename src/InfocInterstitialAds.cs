/*
 * Builds one interstitial ad report at a time in _AdsData and sends it through
 * InfocNativeUtil.uploadInfoCData as key=value pairs joined by '&'. interstitialAdsUpLoad first
 * resets the four fields and fills uptime and network when the native bridge exists. It then
 * stores the source and status enums as integers.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfocInterstitialAds : Singleton<InfocInterstitialAds>
{
    private Dictionary<string, object> _AdsData = new Dictionary<string, object>();
    private string tableName = "skidstorm_ads_interstitial";

    public InfocInterstitialAds()
    {
        setDefaultData();
    }

    private void setDefaultData()
    {
        _AdsData["uptime"] = 0;
        _AdsData["network"] = 0;
        _AdsData["offer_source"] = 0;
        _AdsData["offer_status"] = 0;
    }

    private void setBasicData()
    {
        if (InfocNativeUtil.Instance == null)
            return;

        _AdsData["uptime"] = Utils.Timestamp();
        _AdsData["network"] = InfocNativeUtil.Instance.GetNetworkType();
    }

    public void interstitialAdsUpLoad(AdsInterstSource nOffSource, AdsInterstStatus nOffStatus)
    {
        setDefaultData();
        setBasicData();

        _AdsData["offer_source"] = (int)nOffSource;
        _AdsData["offer_status"] = (int)nOffStatus;

        List<string> list = new List<string>();
        foreach (KeyValuePair<string, object> pair in _AdsData)
        {
            list.Add(pair.Key + "=" + pair.Value);
        }

        // Without the native bridge the string is still built, but it is never sent.
        if (InfocNativeUtil.Instance == null)
            return;

        InfocNativeUtil.Instance.uploadInfoCData(tableName, string.Join("&", list.ToArray()));
    }
}
