/*
 * Holds the track label, lap label and image that CustomRaceController fills.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class CustomRaceSettingsButton : MonoBehaviour
{
	public TMPro.TextMeshProUGUI settingsText;
	public TMPro.TextMeshProUGUI lapCount;
	public Image levelImage;
}
