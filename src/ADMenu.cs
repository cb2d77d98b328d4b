/*
 * Lets a tester pick one of sixteen fixed ad unit strings by button index, stores the choice in
 * PlayerPrefs and shows it in a label. A separate button asks MyAdManager to show an interstitial.
 * The label is refreshed on Awake and after every selection, and it is always read back from
 * PlayerPrefs, so it shows what is stored rather than what was clicked.
 */
using UnityEngine.UI;
using UnityEngine;

public class ADMenu : BaseMenuController
{
    public Text labelID;
    /// <summary>
    /// PlayerPrefs key shared by the write in OnClickSelectADId and the read in ShowSelectedID;
    /// both must use the same key.
    /// </summary>
    private string _saveAdIdKey = "saveAdId";

    void Awake()
    {
        ShowSelectedID();
    }

    /// <summary>
    /// Wired to buttons passing indices 1 to 16. An index outside that range matches no case, so
    /// the error is logged and the empty value is still saved and shown.
    /// </summary>
    public void OnClickSelectADId(int index)
    {
        string adId = string.Empty;
        switch (index)
        {
            case 1:
                adId = "YOUR_AD_UNIT_ID_01";
                break;

            case 2:
                adId = "YOUR_AD_UNIT_ID_02";
                break;

            case 3:
                adId = "YOUR_AD_UNIT_ID_03";
                break;

            case 4:
                adId = "YOUR_AD_UNIT_ID_04";
                break;

            case 5:
                adId = "YOUR_AD_UNIT_ID_05";
                break;

            case 6:
                adId = "YOUR_AD_UNIT_ID_06";
                break;

            case 7:
                adId = "YOUR_AD_UNIT_ID_07";
                break;

            case 8:
                adId = "YOUR_AD_UNIT_ID_08";
                break;

            case 9:
                adId = "YOUR_AD_UNIT_ID_09";
                break;

            case 10:
                adId = "YOUR_AD_UNIT_ID_10";
                break;

            case 11:
                adId = "YOUR_AD_UNIT_ID_11";
                break;

            case 12:
                adId = "YOUR_AD_UNIT_ID_12";
                break;

            case 13:
                adId = "YOUR_AD_UNIT_ID_13";
                break;

            case 14:
                adId = "YOUR_AD_UNIT_ID_14";
                break;

            case 15:
                adId = "YOUR_AD_UNIT_ID_15";
                break;

            case 16:
                adId = "YOUR_AD_UNIT_ID_16";
                break;
        }

        if(adId == string.Empty)
        {
            UnityEngine.Debug.LogError("广告id是空");
        }
        PlayerPrefs.SetString(_saveAdIdKey, adId);
        ShowSelectedID();
    }

    private void ShowSelectedID()
    {
        // GetString returns an empty string when the key was never set, so on a first run the
        // label shows only its prefix.
        string saveId = PlayerPrefs.GetString(_saveAdIdKey);
        labelID.text = "你当前选择的ID是:  " + saveId;
    }

    public void OnShowInterstitial()
    {
        MyAdManager.Instance.ShowInterstitial(null);
    }
}
