/*
 * Shows the amount of one currency type in a text field. The text is refreshed when the object is
 * enabled, when the economy changes, and when non-shared cloud prefs finish loading.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CurrencyHelper : MonoBehaviour
{
	public CurrencyManager.CurrencyType type;
	public Image currencyIcon;
	public TextMeshProUGUI currencyText;


	private void OnEnable()
	{
		UpdateAmount();
	}
	
	private void Awake()
	{
		// Subscribed in Awake and removed in OnDestroy, so the text also updates while the object
		// is disabled.
		EconomyHelper.OnEconomyChanged += OnCurrencyChanged;
		CloudPlayerPrefs.OnLoaded += OnCloudLoad;
	}

	private void OnDestroy()
	{
		EconomyHelper.OnEconomyChanged -= OnCurrencyChanged;
		CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
	}

	private void OnCloudLoad(CloudPlayerPrefs prefs)
	{
		// Shared prefs loads are ignored, and only a load of the player's own prefs refreshes the
		// amount.
		if (!prefs.IsShared)
			UpdateAmount();
	}
	
	public void UpdateAmount()
	{
		currencyText.text = CurrencyManager.Instance.GetCurrencyAmount(type).ToString();
	}

	private void OnCurrencyChanged()
	{
		UpdateAmount();
	}
}
