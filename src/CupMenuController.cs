/*
 * Shows one cup's track list, its title and description, and how many of its tracks are done. Each
 * time the menu is enabled, the static SelectedCup index is clamped into the cups list, and the
 * level items are rebuilt for that cup. Track completion is a per-track integer in
 * CloudPlayerPrefs. CompleteTrack writes it, and IsTrackCompleted, GetCompletedTracks and
 * IsCupCompleted read it. Tracks unlock in order, so a track becomes playable only after every
 * track before it is completed.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

/// <summary>
/// Cup地图选择的UI逻辑,(需展示Cup的UI名称和描述信息,展示Cup当前已完成的track数量,地图列表等信息数据)
/// </summary>
public class CupMenuController : BaseMenuController 
{
	/// <summary>
	/// Static, so the chosen cup index is kept between openings of the menu and can be set by other
	/// code before this menu is enabled.
	/// </summary>
	public static int SelectedCup = 0;

	public TextMeshProUGUI titleText;
	public TextMeshProUGUI contentText;
	public TextMeshProUGUI completionText;
	public GameObject levelItemPrefab;
	public Transform levelItemRoot;
	public List<CupDef> cups = new List<CupDef>();
	private List<CupLevelItem> levelItems = new List<CupLevelItem>();


    public void OnGarageButton()
    {
		MenuStateController.Instance.OpenMenu(MenuState.GARAGE);
    }

    private void OnEnable()
	{
		// Keeps an index written elsewhere inside the range 0 to cups.Count-1 before
		// CreateLevelItems uses it as an index.
		SelectedCup = Mathf.Clamp(SelectedCup, 0, cups.Count-1);
		CreateLevelItems();
	}

	private void CreateLevelItems()
	{
		// Items from the previous opening are destroyed first, so the list never shows a track
		// twice.
		for (int i = 0; i < levelItems.Count; i++)
		{
			Destroy(levelItems[i].gameObject);
		}
		levelItems.Clear();

		// 显示 slectedCup 对应的Track关卡列表
		CupDef cupDef = cups[SelectedCup];
        // The first track is always playable. After the first playable track that is not
        // completed, every later track is locked. For tracks A (done), B (not done) and C, A and B
        // are playable and C is locked.
        bool isInteractable = true;
        for (int i = 0; i < cupDef.tracks.Count; i++)
		{
			TrackDef track = cupDef.tracks[i];
			GameObject go = Instantiate(levelItemPrefab, levelItemRoot, false);
			CupLevelItem item = go.GetComponent<CupLevelItem>();
			// SetLevel receives the inverse of the button's interactable flag.
			item.SetLevel(track, !isInteractable);
			go.GetComponent<UnityEngine.UI.Button>().interactable = isInteractable;
			if (isInteractable && !IsTrackCompleted(track))
			{
				isInteractable = false;
			}
			levelItems.Add(item);
			
		}
		// 显示 cupDef 的基本信息
		titleText.text = cupDef.cupName;
		contentText.text = cupDef.description;
		// Shows completed over total, for example "2/5" for two completed tracks out of five.
		completionText.text = GetCompletedTracks(SelectedCup) + "/" + cups[SelectedCup].tracks.Count;
	}
	
	/// <summary>
	/// 判断 track 是否完成
	/// </summary>
	public static bool IsTrackCompleted(TrackDef track)
	{
		// The key is "cupTrack" plus the track name, so tracks that share a name share one
		// completion flag. Any stored value above 0 counts as completed.
		return CloudPlayerPrefs.Instance.GetInt("cupTrack" + track.name, 0) > 0;
	}

	/// <summary>
	/// 完成当前选中的相关track
	/// </summary>
	public static void CompleteTrack(TrackDef track)
	{
		CloudPlayerPrefs.Instance.SetInt("cupTrack" + track.name, 1);
	}

	/// <summary>
	/// 获取当前Cup对应的已完成的Tracks数量
	/// </summary>
	public int GetCompletedTracks(int cup)
	{
		int completed = 0;
		foreach (var track in cups[cup].tracks)
		{
			if (IsTrackCompleted(track))
				completed++;
		}
		return completed;
	}

	/// <summary>
	/// 是否完成了所有对应的关卡
	/// </summary>
	public bool IsCupCompleted(int cup)
	{
		// Returns false at the first incomplete track. A cup with no tracks counts as completed.
		foreach (var track in cups[cup].tracks)
		{
			if (!IsTrackCompleted(track))
				return false;
		}
		return true;
	}
}
