/*
 * Fills one player row in the custom race lobby. The row shows the ready icon, the master and
 * own-row markers, the car icon, the friend state, the profile picture and a name split from its
 * colour tag. CustomRaceController calls SetInfo every frame. Update re-splits the username every
 * frame. While the row is enabled, OnRoomStart locks or unlocks the kick and add-friend buttons.
 * Kick asks for confirmation and only works for the master before the start timer runs.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using U2.Database;
using U2Social;

public class CustomRacePlayerItem : MonoBehaviour
{
	public Text playerName;
	public Text tag;
	public GameObject readyIcon;

	public Image playerIcon;
	public Image carIcon;
	public Sprite defaultPlayerIcon;

	public GameObject kickObject;
	public Button kickButton;
	/// <summary>
	/// Fetched in SetInfo and used by OnRoomStart to set the visual state of the button.
	/// </summary>
	private ButtonHelper _kickButtonHelper;

	public GameObject friendObject;
	public Button addFriendButton;
	private ButtonHelper _addFriendButtonHelper;
	public Image friendIcon;

	public GameObject ownImage;
	public Image homeOwnerImage;

	public Color normalColor;
	public Color masterColor;

	/// <summary>
	/// The player last passed to SetInfo. It decides whether a new picture is needed, and it is the
	/// target of kick and add friend.
	/// </summary>
	private MyPlayer currentPlayer;

	private void Awake()
	{
		kickButton.onClick.AddListener(OnKickButton);
		addFriendButton.onClick.AddListener(OnAddFriendButton);
	}

	private void OnDestroy()
	{
		kickButton.onClick.RemoveListener(OnKickButton);
		addFriendButton.onClick.RemoveListener(OnAddFriendButton);
	}

	private void OnEnable()
	{
		CustomRaceController.OnRoomStart += OnRoomStart;
	}

	private void OnDisable()
	{
		CustomRaceController.OnRoomStart -= OnRoomStart;
	}

	public void SetInfo(MyPlayer player)
	{
		// The ready state comes from the player metadata key "isReadyCustomRace", with false if
		// the key is missing.
		readyIcon.SetActive(player.Metadata.GetBool("isReadyCustomRace", false));

		// home owner tag
		homeOwnerImage.gameObject.SetActive(player.IsMaster);
		ownImage.SetActive(player.IsMe);

		// The kick control appears only when the local player is master, and never on the master's
		// own row.
		if (MyPlayer.Me.IsMaster)
		{
			if (player.IsMe)
			{
				kickObject.SetActive(false);
			}
			else
			{
				kickObject.SetActive(true);
			}
		}
		else
		{
			kickObject.SetActive(false);
		}
		_kickButtonHelper = kickButton.GetComponent<ButtonHelper>();

		friendObject.SetActive(!player.IsMe);
		_addFriendButtonHelper = addFriendButton.GetComponent<ButtonHelper>();
		// The car icon changes only when the metadata has "car". Otherwise the previous sprite
		// stays.
		if (player.Metadata.ContainsKey("car"))
		{
			string carName = player.Metadata.GetString("car", string.Empty);
			StoredCar car = CarManager.Instance.FindCar(carName);
			carIcon.sprite = car.icon;
		}

		// Friend state is set only for other players. The whole friend area is hidden on the own
		// row.
		if (!player.IsMe)
		{
			bool isMyFriend = Singleton<SocialFriend>.Instance.IsMyFriend(player.ID);
			addFriendButton.gameObject.SetActive(!isMyFriend);
			friendIcon.gameObject.SetActive(isMyFriend);
			
		}

		// The picture is requested only when a different player object is assigned. Calling this
		// every frame with the same player therefore does not request it again.
		if (player != currentPlayer)
		{
			currentPlayer = player;
			Profile.GetProfilePic(player.Facebook, player.Social, (Sprite sprite) =>
			{
				// The callback may arrive after this item is destroyed or given another player, hence the checks.
				if (playerIcon != null && player == currentPlayer)
				{
					if (sprite != null)
					{
						playerIcon.sprite = sprite;
					}
					else
					{
						playerIcon.sprite = defaultPlayerIcon;
					}
				}

			}, ProfilePictureSize.LARGE);
		}
	}

	private void OnRoomStart(bool b)
	{
		// Rows whose add-friend button is hidden, such as the own row and rows of friends, are
		// left as they are, including their kick button.
		if (!addFriendButton.gameObject.activeInHierarchy)
			return;

		addFriendButton.interactable = !b;
		if (b)
		{
			kickButton.interactable = false;
			_kickButtonHelper.SetTargetState(_kickButtonHelper.inactiveState, 0);
			addFriendButton.interactable = false;
			_addFriendButtonHelper.SetTargetState(_addFriendButtonHelper.inactiveState, 0);
		}
		else
		{
			kickButton.interactable = true;
			_kickButtonHelper.SetTargetState(_kickButtonHelper.normalState, 0);
			addFriendButton.interactable = true;
			_addFriendButtonHelper.SetTargetState(_addFriendButtonHelper.normalState, 0);
		}
	}

	//market 로 user name이 바뀔 수 있으니 Update에서 체크 해줌.
	//만약 update로 뺄 경우 평소에 custom race UI를 열지 않은 상태에서 투어너먼트 결과창에서
	//player name에 market 이 나오는 경우 생김.
	//예. 1. A유저가 적그림 story를클리어, 2.B유저가 A유저 투어너먼트 점수 확인, 3. A유저 nickname 표시 오류
	private void UpdateUserName()
	{
		if (currentPlayer == null)
		{
			return;
		}
		string originName = currentPlayer.Username;
		int index = originName.IndexOf("</color>");
		if (index >= 0)
		{
			index = index + 8;
			playerName.text = originName.Substring(index);
			tag.text = originName.Substring(0, index);
		}
		else
		{
			playerName.text = originName;
			tag.text = string.Empty;
		}
	}

	private void Update()
	{
		UpdateUserName();
	}
	

	private void OnKickButton()
	{
		// Kicking needs master rights and a row that is not the master's own, and the game-start
		// timer must not be running. The confirmation uses the name without its tag.
		if (MyPlayer.Me.IsMaster && currentPlayer != MyPlayer.Me && CustomRaceHelper.Instance.StartGameTimer <= 0)
		{
			ALRALOR.Debugger.LogFormatColor("green", "踢人成功.");
			PopupController.Instance.ConfirmationPopup(ScriptLocalization.Get("KICKING_PLAYER"), string.Format(ScriptLocalization.Get("ROOM_KICK_CONTENT"), playerName.text), (bool ok) =>
			{
				if (ok)
				{
					MultiplayerHelper.KickPlayer(currentPlayer);
				}
			});
		}
		else
		{
			ALRALOR.Debugger.LogFormatColor("red", "踢人失败. MyPlayer.Me.IsMaster = {0}, currentPlayer =! Me = {1}, StartGameTimer = {2}", MyPlayer.Me.IsMaster, currentPlayer != MyPlayer.Me, CustomRaceHelper.Instance.StartGameTimer);
			SubMenuStateController.Instance.OpenSubMenu(SubMenuState.TOAST, null, new object[] { ToastColor.Red, ScriptLocalization.Get("FRIENDS_MESSAGE_FAILURE") });

		}
	}

	private void OnAddFriendButton()
	{
		// Sends the player ID with an AddFriend notice type.
		SubMenuStateController.Instance.OpenSubMenu(SubMenuState.SOCIAL_NOTICE, null, new object[] { SocialNoticeType.AddFriend, currentPlayer.ID });
	}

}
