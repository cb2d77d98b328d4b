/*
 * Garage menu controller. On enable it fades in and counts the finished career tracks in display
 * order. That count unlocks parts of the reward car configured for track 5, or the whole car once
 * the position-5 track is also done. It then refreshes the car menu, may show the upgrade
 * tutorial, and shows the rate prompt once when LevelManager flags it. On disable it saves cloud
 * prefs unless moving to paint or upgrade, then raises OnGarageClosed.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class GarageController : BaseMenuController
{

	/// <summary>
	/// Raised from OnDisable each time the garage closes, after any save.
	/// </summary>
	public static event System.Action OnGarageClosed;

	public CarSelectorSwap carSelector;

	public GameObject normalRoot;
	public GameObject unlockRoot;
	public GameObject lockIcon;
	public GameObject statsRoot;
	public TMPro.TextMeshProUGUI statsText;
	public GameObject garageRender;
	public GameObject header;
	public UnityEngine.UI.Image carClass;

	public List<Sprite> classImgs = new List<Sprite>();

	public override void Update()
	{
		base.Update();
	}

	public void ForceUpdateCar()
	{
		carSelector.SelectCar(CarManager.Instance.GetPreviousCarID());
		carSelector.UpdateCarMenu(CarManager.Instance.GetPreviousCarID());
	}
	//unlock Reward by cup level
	private void unlockCareerPart(string carName, int finishedTracks)
	{
		// Every unlock in this call happens between a read and a write of the same
		// unlockCareerPart data, and a Backend refresh follows.
		Singleton<NetCacheDataManager>.Instance.readJson("unlockCareerPart");

		// Each finished-track count unlocks a growing set of part indices: 2 gives 0, 3 adds 2, 4
		// adds 1, 5 adds 4 and 6 adds 3. Counts below 2 or above 6 unlock nothing.
		switch (finishedTracks)
		{
			case 2:
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 0);
				break;
			case 3:
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 0);
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 2);
				break;
			case 4:
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 0);
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 2);
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 1);
				break;
			case 5:
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 0);
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 2);
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 1);
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 4);
				break;
			case 6:
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 0);
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 2);
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 1);
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 4);
				Singleton<NetCacheDataManager>.Instance.unlockPart(carName, 3);
				break;
		}

		Singleton<NetCacheDataManager>.Instance.writeJson(false, "unlockCareerPart");

		Backend.Instance.Refresh(null);
	}
	private void OnEnable()
	{
		MenuStateController.Instance.FadeIn();

		// Set Car Upgrade;
		List<TrackDef> tracks = LevelManager.Instance.careerCup.tracks;
		string TargetCar = CareerPartRewardConfig.Instance.getUnlockPartByTrack(5).carName;

		economy econ = Singleton<NetCacheDataManager>.Instance.getEconomy();
		int nFinishLevel = 0;
		List<int> nTracksPosition = new List<int>();
		// Builds track indices ordered by showPosition 0 to 5. For example, showPosition {2,0,1}
		// gives nTracksPosition {1,2,0}.
		for (int i = 0; i < 6; i++)
		{
			for (int j = 0; j < LevelManager.Instance.careerCup.tracks.Count; j++)
			{
				if (LevelManager.Instance.careerCup.showPosition[j] == i)
				{
					nTracksPosition.Add(j);
				}
			}
		}
		// Counts finished tracks in that order and stops at the first one with no careerLevelInfo
		// entry or a value of 0 or less. The first track counts even with 0, so values {0,3,0}
		// give 2.
		for (int i = 0; i < nTracksPosition.Count; i++)
		{
			if (econ.careerLevelInfo.Count <= nTracksPosition[i])
				break;

			if ((econ.careerLevelInfo[nTracksPosition[i]] <= 0) && (i != 0))
				break;
			nFinishLevel += 1;
		}

		if (!CarManager.Instance.IsCarUnlocked(TargetCar))
		{
			// Finds the track shown at position 5. If several tracks match, the last one wins, and
			// -1 means none matched.
			int privilegePosition = -1;
			for (int i = 0; i < LevelManager.Instance.careerCup.tracks.Count; i++)
			{
				if (LevelManager.Instance.careerCup.showPosition[i] == 5)
				{
					privilegePosition = i;
				}
			}
			// The whole car unlocks only when more than five tracks count as finished and the
			// position-5 track has a positive careerLevelInfo entry.
			if ((nFinishLevel > 5) &&
				(privilegePosition >= 0) && 
			    (econ.careerLevelInfo.Count > privilegePosition) && 
			    (econ.careerLevelInfo[privilegePosition] > 0))
			{
				//unlock All
				Singleton<NetCacheDataManager>.Instance.unlockCarByName(TargetCar);
			}
			else
			{
				//unlock by the level
				bool bAllUnlock = true;
				// bAllUnlock stays true only if every part expected for nFinishLevel is already
				// unlocked. Any missing part reruns unlockCareerPart, which reapplies the whole
				// set for that count. For counts outside 2 to 6 it stays true and nothing runs.
				switch (nFinishLevel)
				{
					case 2:
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 0));
						break;
					case 3:
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 0));
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 2));
						break;
					case 4:
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 0));
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 2));
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 1));
						break;
					case 5:
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 0));
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 2));
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 1));
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 4));
						break;
					case 6:
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 0));
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 2));
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 1));
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 4));
						bAllUnlock &= (Singleton<NetCacheDataManager>.Instance.isPartUnlock(TargetCar, 3));
						break;
				}
				if (!bAllUnlock)
				{
					unlockCareerPart(TargetCar, nFinishLevel);
				}
			}
		}
		carSelector.UpdateCarMenu(CarManager.Instance.GetPreviousCarID());
		Debug.Log("garage start");
		
		int upgrades = CarManager.Instance.GetTotalUpgradeCount(CarManager.Instance.GetSelectedCar().prefabName);

		bool skipTutorial = PlayerPrefs.GetInt("skip_tutorial", 0) > 0;
		// The tutorial shows only when it is not skipped, the selected car is the starting car
		// with no upgrades, and TUTORIAL_CONFIRM is unset. The track at showPosition 0 must also
		// have stars.
		if (!skipTutorial && CarManager.Instance.GetSelectedCar().prefabName == CarManager.startingCar &&  upgrades == 0)
		{
			if (CloudPlayerPrefs.Instance.GetInt("TUTORIAL_CONFIRM", 0) == 0)
			{
				int track = 0;
				// Get The StartingCar Track
				for (int i = 0; i < LevelManager.Instance.careerCup.tracks.Count; i++)
				{
					// The last track with showPosition 0 wins; the index stays 0 when none match.
					if (LevelManager.Instance.careerCup.showPosition[i] == 0)
					{
						track = i;
					}
				}
				// Only Show If track is complete and no upgrades.
				if (LevelManager.Instance.GetTrackStars(track) > 0)
				{
					carSelector.SelectCar(0);
					carSelector.UpdateCarMenu(0);
					MenuTutorialController.Instance.ShowTutorial("TUTORIAL_UPGRADE", 0.35f);
				}
			}
		}
		if (LevelManager.Instance.m_bShowRateFlag)
		{
			Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.PayActivity, InfocActivity.GetPageActionInfocDatas(2, 202));
			// On confirm, an event is logged and the store page for this app's bundle identifier
			// opens.
			PopupController.Instance.ShowRate((bool ok) =>
			                                  {
				if(ok)
				{
					Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.PayActivity, InfocActivity.GetPageActionInfocDatas(2, 203));
					Application.OpenURL("market://details?id=" + Application.bundleIdentifier);
				}
			}, true);
			// The flag is cleared and show_rate is stored right after the prompt opens, not after
			// the user answers.
			PlayerPrefs.SetInt("show_rate", 1);
			LevelManager.Instance.m_bShowRateFlag = false;
		}
	}

	void UpdateStats()
	{
		StoredCar storedCar = carSelector.GetSelectedCar();
		if (storedCar != null)
		{
			statsText.text = GetStats(storedCar.prefabName);
		}
	}

	string GetStats(string car)
	{
		string s = string.Empty;
		// Builds two localized lines, time played and win count, keyed by the car's prefab name.
		s += I2.Loc.ScriptLocalization.Get("TIME_PLAYED") + ": " + Utils.HumanTime(StatsHelper.GetCarTime(car), false, false) + "\n";
		s += I2.Loc.ScriptLocalization.Get("WINS") + ": " + StatsHelper.GetCarWins(car) + "\n";
		return s;
	}

	void OnDisable()
	{
		// Moving into paint or upgrade skips the save; any other next state saves cloud prefs.
		if (MenuStateController.Instance.GetMenuState() != MenuState.PAINT && MenuStateController.Instance.GetMenuState() != MenuState.UPGRADE)
		{
			CloudPlayerPrefs.Instance.Save();
		}

		if (OnGarageClosed != null)
		{
			OnGarageClosed();
		}
	}

	#region Menu State

	public void SetNormalMenu()
	{
		// Unlocked-car view: the normal controls show, the unlock panel and lock icon hide, and
		// the stats are refreshed.
		carSelector.TrySelectCar();
		normalRoot.SetActive(true);
		unlockRoot.SetActive(false);
		lockIcon.SetActive(false);

		header.SetActive(true);
		statsRoot.SetActive(true);
		UpdateStats();
	}

	public void SetLockMenu()
	{

		normalRoot.SetActive(false);
		unlockRoot.SetActive(true);
		lockIcon.SetActive(true);

		header.SetActive(true);
		statsRoot.SetActive(true);

		// The locked view hands the selected car to the unlock panel's CarUnlockMenuController.
		unlockRoot.GetComponent<CarUnlockMenuController>().SetAvailable(carSelector.GetSelectedCar());
	}

	#endregion

	#region Buttons

	public void OpenUpgrade()
	{
		MenuStateController.Instance.OpenMenu(MenuState.UPGRADE);
	}

	public void OpenPaint()
	{
		MenuStateController.Instance.OpenMenu(MenuState.PAINT);
	}

	public void NextCar()
	{
		carSelector.OnNextButton();
	}

	public void PreviousCar()
	{
		carSelector.OnPreviousButton();
	}
	#endregion
}
