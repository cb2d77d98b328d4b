/*
 * Shows one search or suggestion result with rank and either an add button or an already-friend
 * mark. Suggested players also get the reason text. The add button opens the social notice submenu
 * with the player's id.
 */
using ALRALOR;
using U2.UI;
using UnityEngine;
using UnityEngine.UI;

public class FriendScrollItemSearch : FriendScrollItemBase
{
	public Image flogImage = null;
	public Text rankText = null;
	public Text messageText = null;
	public Button addButton = null;
	public Image friendImage = null;

	protected override void Awake()
	{
		base.Awake();

		addButton.onClick.AddListener(OnAddFriend);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		addButton.onClick.RemoveListener(OnAddFriend);
	}

	public override void SetData(object data)
	{
		base.SetData(data);

		//头像
		flogImage.gameObject.SetActive(false);
		//军衔
		rankText.text = _player.rank.ToString();
		// IsMyFriend decides which of addButton and friendImage is active, so exactly one of them
		// shows.
		if (Singleton<U2Social.SocialFriend>.Instance.IsMyFriend(_player.playerId))
		{
			addButton.gameObject.SetActive(false);
			friendImage.gameObject.SetActive(true);
		}
		else
		{
			addButton.gameObject.SetActive(true);
			friendImage.gameObject.SetActive(false);
		}
		// Search hits hide the message, while other entries show the social reason for the
		// introduction.
		if (_player.IsSearchPlayer)
		{
			messageText.gameObject.SetActive(false);
		}
		else
		{
			messageText.gameObject.SetActive(true);
			messageText.text = U2Social.SocialFriend.GetSocialReason(_player.introReason);
		}
	}

	private void OnAddFriend()
	{
		SubMenuStateController.Instance.OpenSubMenu(SubMenuState.SOCIAL_NOTICE, null, new object[] { SocialNoticeType.AddFriend, _player.playerId });
	}
}
