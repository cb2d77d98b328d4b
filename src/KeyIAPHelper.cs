/*
 * Shows the cloud-stored keyConversionTimed_reward minutes, default 60, on enable.
 */
using UnityEngine;

public class KeyIAPHelper : MonoBehaviour {

	public TMPro.TextMeshProUGUI text;

	void OnEnable()
	{
		text.text = CloudPlayerPrefs.SharedInstance.GetInt("keyConversionTimed_reward", 60).ToString() + " "+"min";
	}
}
