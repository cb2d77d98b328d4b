/*
 * Disables its button while the local player is ready in a custom race, and checks this every
 * frame.
 */
using UnityEngine.UI;
using UnityEngine;

public class CustomRaceButton : MonoBehaviour
{
	private Button button;


    private void Start()
	{
		button = GetComponent<Button>();
	}

	private void Update()
	{
		bool isReady = MyPlayer.Me.IsReadyForCustomRace && CustomRaceHelper.Instance.IsCustomRace;
		if (button != null)
		{
			button.interactable = !isReady;
		}
	}
}
