/*
 * Fills one track entry of a cup menu: SetLevel stores the track, toggles the open and locked
 * views and shows the level's name, country and claimed prize, and OnClick starts a grand prix on
 * it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CupLevelItem : MonoBehaviour {
	public Image LevelImage;
	public Image PrizeClaimedIcon;
    public TextMeshProUGUI PriceClaimedText;
    public TextMeshProUGUI LevelName;
    public TextMeshProUGUI LevelDifficulty;
	public TextMeshProUGUI prizeText;

	public GameObject openRoot;
	public GameObject lockRoot;
	
	TrackDef track;

	public void OnClick() {
		if (track != null) {
			GameManager.GrandPrix(track);
		}
	}

	public void SetLevel(TrackDef track, bool locked = false) {
		this.track = track;

		openRoot.SetActive(!locked);
		lockRoot.SetActive(locked);

		Level level = LevelManager.Instance.GetLevel(track.trackName);

		this.LevelName.text = level.FriendlyName;
		this.LevelDifficulty.text = level.Country.ToString();
		this.SetPriceClaimed(CupMenuController.IsTrackCompleted(track));
    }

    private void SetPriceClaimed(bool claimed) {
        this.PriceClaimedText.transform.parent.gameObject.SetActive(claimed);
		// A claimed prize greys the icon, shows the claimed label's parent and hides the prize
		// text.
		PrizeClaimedIcon.color = claimed ? Color.gray : Color.white;
		prizeText.gameObject.SetActive(!claimed);
    }
}
