using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The garage panel of a locked car: one icon per part the player owns, and "owned/5".
/// </summary>
public class CarUnlockMenuController : MonoBehaviour
{
    public Text progressText;
    public List<GameObject> partOwnedIcons = new List<GameObject>();

    public void SetAvailable(StoredCar car)
    {
        if (car == null) return;
        carinfo info = Singleton<NetCacheDataManager>.Instance.getCarInfoByName(car.prefabName);
        for (int i = 0; i < partOwnedIcons.Count; i++)
        {
            partOwnedIcons[i].SetActive(info.hasPart(i));
        }
        if (progressText != null)
        {
            progressText.text = info.getUnlockPartCount() + "/5";
        }
    }
}
