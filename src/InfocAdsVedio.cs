/*
 * Records rewarded-video entrance and offer events in one reused dictionary and uploads them
 * through InfocNativeUtil as key=value pairs joined with "&". Each upload first resets all eight
 * fields to 0, stamps time and network, and then overwrites the fields for its kind of event, so
 * no value carries over from one event to the next. A success status can also be parked with
 * setUpLoadStatus and sent later by upLoadStatus. clearUpLoadStatus restores the values that make
 * upLoadStatus do nothing.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfocAdsVedio : Singleton<InfocAdsVedio>
{
    public adsVedioOffPlace _saveForUpLoad_OffPlace;
    public adsVedioOffSource _saveForUpLoad_OffSource;

    private Dictionary<string, object> _AdsData = new Dictionary<string, object>();
    private string tableName = "skidstorm_ads_video";

    public InfocAdsVedio()
    {
        setDefaultData();
    }

    public void setUpLoadStatus(adsVedioOffPlace place, adsVedioOffSource source) {
        _saveForUpLoad_OffPlace = place;
        _saveForUpLoad_OffSource = source;
    }

    public void upLoadStatus() {
        // Offer_None and Offer_Source_Business are the cleared state, so nothing is sent until
        // setUpLoadStatus stores a real place and source.
        if(_saveForUpLoad_OffPlace == adsVedioOffPlace.Offer_None || _saveForUpLoad_OffSource == adsVedioOffSource.Offer_Source_Business) {
            return;
        }
        this.vedioAdsUpLoad(_saveForUpLoad_OffPlace, _saveForUpLoad_OffSource, adsVedioOffStatus.Offer_Source_VedioSucc);
    }

    public void clearUpLoadStatus() {
        _saveForUpLoad_OffPlace = adsVedioOffPlace.Offer_None;
        _saveForUpLoad_OffSource = adsVedioOffSource.Offer_Source_Business;
    }

    private void setDefaultData()
    {
        _AdsData["uptime"] = 0;
        _AdsData["network"] = 0;
        _AdsData["entrance"] = 0;
        _AdsData["entrance_action"] = 0;
        _AdsData["waiting_status"] = 0;
        _AdsData["offer_place"] = 0;
        _AdsData["offer_source"] = 0;
        _AdsData["offer_status"] = 0;
    }

    /// <summary>
    /// Without the native helper, uptime and network stay at the 0 written by setDefaultData.
    /// </summary>
    private void setBasicData() {
        if(InfocNativeUtil.Instance == null) {
            return;
        }
        _AdsData["uptime"] = Utils.Timestamp();
        _AdsData["network"] = InfocNativeUtil.Instance.GetNetworkType();
    }

    public void entranceUpLoad(adsVedioEntrance nEntrance, adsVedioEntranceAction nAction) {
        Debug.Log("devtrace : entrance nEntrance = " + nEntrance + " nAction = " + nAction);
        setDefaultData();
        setBasicData();
        _AdsData["entrance"] = (int)nEntrance;
        _AdsData["entrance_action"] = (int)nAction;
        List<string> keyValuePairList = new List<string>();
        foreach (var datum in _AdsData)
        {
            keyValuePairList.Add(datum.Key + "=" + datum.Value);
        }

        // The string is built even when the native helper is missing, and the event is then
        // dropped.
        if(InfocNativeUtil.Instance == null) {
            return;
        }
        InfocNativeUtil.Instance.uploadInfoCData(tableName, string.Join("&", keyValuePairList.ToArray()));
    }

    public void vedioAdsUpLoad(adsVedioOffPlace offplace, adsVedioOffSource offsource, adsVedioOffStatus offstatus) {
        Debug.Log("devtrace : vedio offplace = " + offplace + " offsource = " + offsource + " offstatus = " + offstatus);
        setDefaultData();
        setBasicData();
        // Enum fields are stored as their int values, so the upload carries numbers, not enum
        // names.
        _AdsData["offer_place"] = (int)offplace;
        _AdsData["offer_source"] = (int)offsource;
        _AdsData["offer_status"] = (int)offstatus;
        List<string> keyValuePairList = new List<string>();
        foreach (var datum in _AdsData)
        {
            keyValuePairList.Add(datum.Key + "=" + datum.Value);
        }

        if(InfocNativeUtil.Instance == null) {
            return;
        }
        InfocNativeUtil.Instance.uploadInfoCData(tableName, string.Join("&", keyValuePairList.ToArray()));
    }
}
