/*
 * Shows one friend row in a scroll list, fills status and rank from the player that base SetData
 * stores in _player, and lets the user remove that friend after a confirmation popup.
 */
using ALRALOR;
using U2.UI;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class FriendScrollItemFriend : FriendScrollItemBase
{
	public Image flogImage = null;
	public Text statusText = null;
	public Text rankText = null;
	public Button deleteButton = null;

	protected override void Awake()
	{
		base.Awake();
		
		// This is paired with the RemoveListener in OnDestroy, so the button does not keep a
		// handler for a destroyed row.
		deleteButton.onClick.AddListener(OnDeleteFriend);
	}
	
	protected override void OnDestroy()
	{
		base.OnDestroy();
		deleteButton.onClick.RemoveListener(OnDeleteFriend);
	}

	public override void SetData(object data)
	{
		base.SetData(data);
		
		// 頭像
		flogImage.gameObject.SetActive(false);
		// 状态
		statusText.text = U2Social.SocialState.GetStateDesc(_player.status);
		// 军衔
		rankText.text = _player.rank.ToString();
	}
	
	private void OnDeleteFriend()
	{
		// The deletion runs only if the user confirms. DelFriend's boolean result picks either a
		// green success toast or a red failure toast, and cancelling does nothing.
		PopupController.Instance.ConfirmationPopup(ScriptLocalization.Get("FRIENDS_INFO"),
		                                           string.Format(ScriptLocalization.Get("FRIENDS_DELETE_INFO"), _player.userName),
		                                           (bool ok) =>
		                                           {
													   if (ok)
													   {
														   if (Singleton<U2Social.SocialFriend>.Instance.DelFriend(_player.playerId))
														   {
															   SubMenuStateController.Instance.OpenSubMenu(SubMenuState.TOAST, null, new object[] { ToastColor.Green, ScriptLocalization.Get("FRIENDS_DELETE_TOAST") });
														   }
														   else
														   {
															   SubMenuStateController.Instance.OpenSubMenu(SubMenuState.TOAST, null, new object[] { ToastColor.Red, ScriptLocalization.Get("FRIENDS_MESSAGE_FAILURE") });
														   }
													   }
		                                           });
	}
}
