/*
 * Drives the custom race room lobby. Most of the work is done every frame in Update. Update
 * refreshes the button states and the info text, orders and fills the player rows, and copies the
 * room metadata into the settings button and local settings. It also raises OnRoomStart when the
 * start countdown turns on or off, and raises OnRoomPlayerChange with the current counts. A
 * non-master player gets an auto-ready countdown. It runs through InvokeRepeating on
 * CountDownReady and marks the player ready when it reaches zero. Leaving through OnBackButton
 * raises OnCustomRaceEnd, leaves the chat channel and disconnects. It also sets a flag so the next
 * opening clears the chat.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using I2.Loc;
using ALRALOR;
using U2Social;

public class CustomRaceController : BaseMenuController
{
	public Text infoText;
	public TextMeshProUGUI playerCount;
	public Button settingsButton;
	public Button readyButton;
	public Button garageButton;
	public GameObject readyImgObj;
	public GameObject cancleReadyImgObj;
	public TextMeshProUGUI readyImgText;
	public CustomRaceSettingsButton customSettingsButton;
	public Sprite randomTrackIcon;
	public MenuChatController chatController;
	public FriendInvitationController friendInvitationController;
	public Button chatButton;
	public GameObject chatPanel;

	public List<CustomRacePlayerItem> items = new List<CustomRacePlayerItem>();

	/// <summary>
	/// Raised from OnBackButton, before the menu switch and the disconnect.
	/// </summary>
	public static event System.Action OnCustomRaceEnd;
	public static event System.Action<int, int> OnRoomPlayerChange;
	/// <summary>
	/// Raised only when the game-start timer switches between running and not running. The argument
	/// is true when it starts.
	/// </summary>
	public static event System.Action<bool> OnRoomStart;

	private int curPlayerCount;
	private int curMaxPlayerCount;
	private bool isStarting;
	/// <summary>
	/// Set from outside through OnKicked. Update checks it every frame and leaves the room while it
	/// is true. OnDisable resets it.
	/// </summary>
	private static bool isKicked;

	/// <summary>
	/// Seconds left before the player is marked ready automatically. It is reloaded from
	/// PriviFenSDKUtils each time the countdown restarts.
	/// </summary>
	private int countDownIndex = 10;
	/// <summary>
	/// Becomes true only in OnBackButton. Re-enabling the menu after, for example, a visit to the
	/// garage keeps the chat, while the first opening after leaving a room clears it.
	/// </summary>
	private bool bClearChatMessage = true;
    private void Awake()
	{
		chatButton.onClick.AddListener(OnChatButton);
	}
	private void OnDestroy()
	{
		chatButton.onClick.RemoveListener(OnChatButton);
	}

	public static void OnKicked(bool b)
	{
		isKicked = b;
	}

	private void OnEnable()
	{
		curPlayerCount = 0;
		curMaxPlayerCount = 0;
		isStarting = false;

		if (bClearChatMessage)
		{
			chatController.ClearMessages();
			chatController.SetChannel(string.Empty);
			bClearChatMessage=false; 
		}


		// An opened menu with no room joined or joining leaves at once.
		if (!(MultiplayerHelper.IsJoiningRoom || MultiplayerHelper.IsInRoom))
		{
			OnBackButton();
		}

		Singleton<SocialPlayer>.Instance.ActState = (int)SocialActState.Room;

        if (readyImgText != null)
        {
            readyImgText.text = ScriptLocalization.Get("READY");

            // The countdown is only started for a player who is not yet ready. The first tick
            // comes after one second and then one every second.
            if (!MyPlayer.Me.IsReadyForCustomRace)
            {
                countDownIndex = PriviFenSDKUtils.Instance.getRoomPlayCountDown();
                InvokeRepeating("CountDownReady", 1, 1);
            }
        }
        friendInvitationController.gameObject.SetActive(true);

		SocialFriend.OnOtherInviteToFriend += OnOtherInviteToFriend;
    }

	private void OnDisable()
	{
		// Clears the kick flag and stops the countdown, so neither carries into the next opening.
		isKicked = false;

		CancelInvoke("CountDownReady");

		SocialFriend.OnOtherInviteToFriend -= OnOtherInviteToFriend;

        friendInvitationController.gameObject.SetActive(false);
	}

	public override void Update()
	{
		base.Update();

		if (isKicked)
		{
			Debug.LogError(" isKicked isKicked isKicked");
			OnBackButton();
		}

		// Ready needs a room, more than one player, and not everyone ready yet.
		readyButton.interactable = MultiplayerHelper.IsInRoom && !GameRoom.CurrentRoom.IsAllReadyForCustomRace && 
			GameRoom.CurrentRoom.Players.Count > 1;
		// Only the master can change settings, and only before being ready and before everyone is
		// ready.
		settingsButton.interactable = MultiplayerHelper.IsInRoom && 
			!GameRoom.CurrentRoom.IsAllReadyForCustomRace && MyPlayer.Me.IsMaster && !MyPlayer.Me.IsReadyForCustomRace;

		if (readyImgObj)
		{
			readyImgObj.SetActive(!MyPlayer.Me.IsReadyForCustomRace);	
		}
		if (cancleReadyImgObj)
		{
			cancleReadyImgObj.SetActive(MyPlayer.Me.IsReadyForCustomRace);	
		}

		// 如果房间开始倒计时准备开始了
		bool startTimerActive = isStarting;
		// isStarting is rebuilt every frame. The old value is kept so that a change can be
		// detected: when the start timer goes from 0 to above 0, OnRoomStart(true) fires once, and
		// when it drops back, OnRoomStart(false) fires.
		isStarting = false;
		if (MultiplayerHelper.IsJoiningRoom)
		{
			infoText.text = ScriptLocalization.Get("JOINING_ROOM");
		}
		else if (CustomRaceHelper.Instance.StartGameTimer > 0)
		{
			infoText.text = ScriptLocalization.Get("GAME_STARTS") + " " + CustomRaceHelper.Instance.StartGameTimeLeft.ToString("0.00");
			isStarting = true;
		}
		else
		{
			string s = string.Empty;
			if (!GameRoom.CurrentRoom.IsOpen)
			{
				s = " <size=24><color=red>(" + ScriptLocalization.Get("RACE_IN_PROGRESS").ToUpper() +  ")</color></size>";
			}
			infoText.text = GameRoom.CurrentRoom.FriendlyName + s;
		}
		// 激活开始倒计时发送事件
		if (startTimerActive != isStarting)
		{
			if (OnRoomStart != null)
				OnRoomStart(isStarting);
		}
		

		// Player UI ----
		// 1. 先把房间的玩家排序
		List<MyPlayer> players = GameRoom.CurrentRoom.Players.OrderBy(p => p.ID)
				.ToList();

		// 2. 房主永远是第一个玩家
		if (players.Count > 0)
		{
			// The master is swapped into slot 0 and not inserted there. With IDs 3, 5 and 8 and 8
			// as master, the order becomes 8, 5, 3.
			if (!players[0].IsMaster)
			{
				MyPlayer master = players[0];
				for (int i = 0; i < players.Count; i++)
				{
					if (players[i].IsMaster)
					{
						players[0] = players[i];
						players[i] = master;
						break;
					}
				}
			}
		}

		// 3. 刷新每个Item 的数据
		for (int i = 0; i < items.Count; i++)
		{
			// Rows past the player count are hidden. While joining or out of a room, every row is
			// hidden.
			if (i < players.Count && !MultiplayerHelper.IsJoiningRoom && MultiplayerHelper.IsInRoom)
			{
				items[i].gameObject.SetActive(true);
				items[i].SetInfo(players[i]);
			}
			else
			{
				items[i].gameObject.SetActive(false);
			}

		}

		// Model

		if (GameRoom.CurrentRoom.Metadata.ContainsKey("scene") && 
			!string.IsNullOrEmpty(GameRoom.CurrentRoom.Metadata.GetString("scene", string.Empty)))
		{
			string customRaceScene = GameRoom.CurrentRoom.Metadata.GetString("scene", string.Empty);
			bool random = GameRoom.CurrentRoom.Metadata.GetBool("isRandom", false);
			string key = ScriptLocalization.Get("RANDOM_TRACK");
			string cpassword = GameRoom.CurrentRoom.Metadata.GetString("password", string.Empty);
			Sprite icon = null;
			if (!random)
			{
				Level level = LevelManager.Instance.GetLevel(customRaceScene);
				key = ScriptLocalization.Get(level.levelID);
				icon = level.Sprite;
			}
			else
			{
				icon = randomTrackIcon;
			}

			// A missing "laps" entry gives 0. The value is written to the global settings every
			// frame.
			int lapCount = GameRoom.CurrentRoom.Metadata.GetInt("laps", 0);
			GameManager.GlobalSettings.LapCount = lapCount;

			customSettingsButton.settingsText.text = key;
			customSettingsButton.lapCount.text = "Laps:\n<size=30>" + lapCount + "</size>";
			customSettingsButton.levelImage.sprite = icon;

			// 刷新设置 数据
			SettingsManager.Instance.Find("customRaceMaxPlayers").SetValue(GameRoom.CurrentRoom.MaxPlayers);
			SettingsManager.Instance.Find("customRaceLapCount").SetValue(lapCount);

			// 自动刷新房间密码和Track选择
			CloudPlayerPrefs.Instance.SetString("roomPassword", cpassword);
			CloudPlayerPrefs.Instance.SetInt("useRoomPassword", string.IsNullOrEmpty(cpassword) ? 0 : 1);
			if (random)
			{
				// 随机的地图
				LevelManager.Instance.SetRandomLevel();
			}
			else if (!string.IsNullOrEmpty(customRaceScene))
			{
				LevelManager.Instance.SetSelectedLevel(customRaceScene);
			}
		}

		curPlayerCount = GameRoom.CurrentRoom.Players.Count;
		curMaxPlayerCount = GameRoom.CurrentRoom.MaxPlayers;
		// Raised every frame with the current counts, whether or not they changed.
		if (OnRoomPlayerChange != null)
		{
			OnRoomPlayerChange(curPlayerCount, curMaxPlayerCount);	
		}
		playerCount.text = ScriptLocalization.Get("PLAYERS") + ": " + curPlayerCount + "/" +
			curMaxPlayerCount;

		if (MultiplayerHelper.IsInRoom)
		{
			// The chat channel is the room ID and is set again every frame while in a room.
			chatController.channelID = GameRoom.CurrentRoom.ID;
			ChatController.Instance.ConnectIfNeeded(GameRoom.CurrentRoom.ID);
		}
	}

	public void OnReadyButton()
	{
		// Toggles ready and stops any countdown. Going back to not ready restarts the countdown
		// from the SDK value, and becoming ready leaves it stopped.
		MyPlayer.Me.IsReadyForCustomRace = !MyPlayer.Me.IsReadyForCustomRace;
		CancelInvoke("CountDownReady");
		if (!MyPlayer.Me.IsReadyForCustomRace)
		{
			countDownIndex = PriviFenSDKUtils.Instance.getRoomPlayCountDown();
			if (readyImgText != null)
			{
				readyImgText.text = "  " + ScriptLocalization.Get("READY");
			}
			InvokeRepeating("CountDownReady", 1, 1);
		}
	}

	public void CountDownReady()
	{
		// Only a non-master in a room with at least two players counts down. With a start value of
		// 10, the ticks show 9s down to 1s. The tenth tick reaches 0 and calls OnReadyButton,
		// which marks the player ready and cancels the repeat.
		if (MultiplayerHelper.IsInRoom && GameRoom.CurrentRoom.Players.Count > 1 && !MyPlayer.Me.IsMaster)
		{
			countDownIndex--;
			if (countDownIndex > 0)
			{
				if (readyImgText != null)
				{
					readyImgText.text = "  " + ScriptLocalization.Get("READY") + " <size=24><color=#f8ef00ff>" + countDownIndex + "s</color></size>";
				}
			}
			else
			{
				readyImgText.text = ScriptLocalization.Get("READY");
				OnReadyButton();
			}
		}

		// The master, or a player alone in the room, has the counter held at its full value and
		// the label reset. The countdown then starts over when the situation changes.
		if (MyPlayer.Me.IsMaster || GameRoom.CurrentRoom.Players.Count == 1)
		{
			countDownIndex = PriviFenSDKUtils.Instance.getRoomPlayCountDown();
			readyImgText.text = ScriptLocalization.Get("READY");
		}
	}

	public void OnSettingsButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.CREATE_ROOM);
	}

	public void OnGarageButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.GARAGE);
	}

	public override void OnBackButton()
	{
		bClearChatMessage = true;

		if (OnCustomRaceEnd != null)
			OnCustomRaceEnd();

		Debug.Log("custom race back button");
		MenuStateController.Instance.OpenMenu(MenuState.JOIN_CREATE);
		// The chat channel is left using chatController.channelID before
		// MultiplayerHelper.Disconnect runs.
		VallaNex.ChatClient.Instance.LeaveRoom(chatController.channelID);
		MultiplayerHelper.Disconnect();
	}

	void OnChatButton()
	{
		chatPanel.SetActive(!chatPanel.activeInHierarchy);
	}

	private void OnOtherInviteToFriend(BasePlayer otherPlayer)
	{
		// Reacts only to invites from players who are in the current room.
		bool exist = GameRoom.CurrentRoom.Players.Exists((MyPlayer player) =>
		{
			return player.ID == otherPlayer.playerId;
		});
		if (exist)
		{
			Singleton<RedDotManager>.Instance.RemoveRedDotKeyMark(RedDotKey.FriendInvite);
            // When the social notice cannot be opened now, it is closed first and reopened in the
            // close callback with the new request.
            if (!SubMenuStateController.Instance.CanOpen(SubMenuState.SOCIAL_NOTICE))
            {
				SubMenuStateController.Instance.CloseSubMenu(SubMenuState.SOCIAL_NOTICE, () =>
				 {
					 SubMenuStateController.Instance.OpenSubMenu(SubMenuState.SOCIAL_NOTICE, null, new object[] { SocialNoticeType.FriendRequest, otherPlayer });
				 });
            }
            else
            {
				SubMenuStateController.Instance.OpenSubMenu(SubMenuState.SOCIAL_NOTICE, null, new object[] { SocialNoticeType.FriendRequest, otherPlayer });
			}
		}
	}

    public void OnInviteOhterJoinRoom()
    {
		// Shares the room ID together with the custom race region.
		CMPShareLoginReceive.Instance.OnSendShareMessage(GameRoom.CurrentRoom.ID, RoomMenuController.CustomRaceRegion);
    }
}
