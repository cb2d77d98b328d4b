/*
 * Activates the InfoC object when shared cloud prefs load, unless their DisableInfoc entry equals
 * 1; the subscription ends on destroy.
 */
using UnityEngine;

public class InfocDisabler : MonoBehaviour
{
	public GameObject InfoC;
	
	private void Awake()
	{
		CloudPlayerPrefs.OnLoaded += OnCloudLoad;
	}

	private void OnDestroy()
	{
		CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
	}

	private void OnCloudLoad(CloudPlayerPrefs prefs)
	{
		if (prefs.IsShared && prefs.GetInt("DisableInfoc", 0) != 1)
		{
			InfoC.SetActive(true);
		}
	}
}
