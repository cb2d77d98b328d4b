/*
 * Shows a friend row with an invite button for the current race room. A successful invite starts a
 * cooldown: the button hides, a countdown text takes its place, and CheckInvitationCoolDown ticks
 * once a second through InvokeRepeating until it reaches zero. SetData can rebind the row while a
 * cooldown runs, so it recomputes the remaining time from the stored realtime stamp.
 * OnRoomPlayerChange is subscribed only while the row is enabled, and it greys out the button when
 * the room is full.
 */
using ALRALOR;
using U2.UI;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class FriendScrollItemInvitation : FriendScrollItemBase
{
	public Text statusText = null;
	public Text rankText = null;
	public Button invitationButton = null;
	public GameObject coolDownBg = null;

	private ButtonHelper m_invitationButtonHelper = null;
	private bool m_invitationInCoolDownState = false;
	/// <summary>
	/// Holds Time.realtimeSinceStartup from the last successful invite, which lets SetData rebuild
	/// the countdown after a rebind.
	/// </summary>
	private float m_invitationTimeStamp = -1.0f;
	/// <summary>
	/// Whole seconds left in the cooldown; CheckInvitationCoolDown decrements it and the countdown
	/// text shows it.
	/// </summary>
	private int m_invitationCoolDownTime = -1;

	protected override void Awake()
	{
		invitationButton.onClick.AddListener(OnInvitationButton);
	}
	
	protected override void OnDestroy()
	{
		invitationButton.onClick.RemoveListener(OnInvitationButton);
	}

	private void OnEnable()
	{
		CustomRaceController.OnRoomPlayerChange += OnRoomPlayerChange;
	}

	private void OnDisable()
	{
		CustomRaceController.OnRoomPlayerChange -= OnRoomPlayerChange;
		// Stops the per-second tick when the row is disabled. The cooldown flag stays set, so the
		// next SetData resumes or ends the countdown from the timestamp.
		if (m_invitationInCoolDownState) {
			CancelInvoke("CheckInvitationCoolDown");
		}
	}

	public override void SetData(object data)
	{
		base.SetData(data);

		statusText.text = U2Social.SocialState.GetStateDesc(_player.status);
		rankText.text = _player.rank.ToString();

		m_invitationButtonHelper = invitationButton.GetComponent<ButtonHelper>();
		if (m_invitationInCoolDownState)
		{
			// Cancelling first means the resumed countdown never has two repeating invokes running
			// at once.
			CancelInvoke("CheckInvitationCoolDown");
			float offsetTime = Time.realtimeSinceStartup - m_invitationTimeStamp;
			if (offsetTime >= SocialUtils.InvitationButtonCoolDownTime)
			{
				m_invitationInCoolDownState = false;
				coolDownBg.SetActive(false);
				bool isIdle = U2Social.SocialState.IsIdle(_player.status);
				invitationButton.gameObject.SetActive(isIdle);
				statusText.gameObject.SetActive(!isIdle);
				if (!isIdle)
				{
					statusText.text = U2Social.SocialState.GetStateDesc(_player.status);
				}
			}
			else
			{
				// The remaining time is truncated to whole seconds. For a 30 s cooldown with 12.4
				// s elapsed, (int)17.6 = 17, and the countdown resumes from 17.
				m_invitationCoolDownTime = (int)(SocialUtils.InvitationButtonCoolDownTime - offsetTime);
				coolDownBg.SetActive(true);
				statusText.gameObject.SetActive(true);
				statusText.text = string.Format(I2.Loc.ScriptLocalization.Get("FRIENDS_INVITE_COUNTDOWN"), m_invitationCoolDownTime);
				InvokeRepeating("CheckInvitationCoolDown", 1, 1);
			}
		}
		else
		{
			// With no cooldown, the invite button shows only for idle players; otherwise the
			// status text replaces it.
			bool isIdle = U2Social.SocialState.IsIdle(_player.status);
			invitationButton.gameObject.SetActive(isIdle);
			statusText.gameObject.SetActive(!isIdle);
			if (!isIdle)
			{
				statusText.text = U2Social.SocialState.GetStateDesc(_player.status);
			}
		}
	}

	private void CheckInvitationCoolDown()
	{
		// The count is decremented before formatting, so the first tick, one second after the
		// invite, shows one less than the start. At zero the row returns to the idle or status
		// view.
		m_invitationCoolDownTime--;
		statusText.text = string.Format(I2.Loc.ScriptLocalization.Get("FRIENDS_INVITE_COUNTDOWN"), m_invitationCoolDownTime);
		if (m_invitationCoolDownTime <= 0)
		{
			m_invitationInCoolDownState = false;
			CancelInvoke("CheckInvitationCoolDown");
			coolDownBg.SetActive(false);
			bool isIdle = U2Social.SocialState.IsIdle(_player.status);
			invitationButton.gameObject.SetActive(isIdle);
			statusText.gameObject.SetActive(!isIdle);
			if (!isIdle)
			{
				statusText.text = U2Social.SocialState.GetStateDesc(_player.status);
			}
		}
	}

	private void OnInvitationButton()
	{
		// The friend's minimum level for multiplayer comes from the cloud-saved contentUnlock JSON
		// under multiplayer.level. It is 2 when that string is empty and 0 when the level field is
		// absent.
		string contentUnlock = CloudPlayerPrefs.SharedInstance.GetString("contentUnlock", string.Empty);
		int level = 2;
		if (!string.IsNullOrEmpty(contentUnlock))
		{
			SimpleJson.JsonObject json = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(contentUnlock);
			SimpleJson.JsonObject multiplayerJson = json.GetJson("multiplayer");
			level = multiplayerJson.GetInt("level", 0);
		}

		bool isLocked = _player.level < level;
		// The checks run in order: level lock, already in the current room, then the invite
		// request. Only a successful InviteToRoom starts the cooldown.
		if (isLocked)
		{
			SubMenuStateController.Instance.OpenSubMenu(SubMenuState.TOAST, null, new object[] { ToastColor.Red, ScriptLocalization.Get("FUNCTION_LOCKED") });
		}
		else if (GameRoom.CurrentRoom.Players.Exists((MyPlayer player) => { return player.ID == _player.playerId; }))
		{
			SubMenuStateController.Instance.OpenSubMenu(SubMenuState.TOAST, null, new object[] { ToastColor.Red, string.Format(ScriptLocalization.Get("ROOM_JOIN_TOAST"), _player.userName) });
		}
		else if (Singleton<U2Social.SocialFriend>.Instance.InviteToRoom(_player.playerId))
		{
			// The realtime stamp is stored alongside the count, so SetData can recompute the
			// remaining time if the row is rebound.
			m_invitationInCoolDownState = true;
			m_invitationTimeStamp = Time.realtimeSinceStartup;
			m_invitationCoolDownTime = SocialUtils.InvitationButtonCoolDownTime;
			invitationButton.gameObject.SetActive(false);
			coolDownBg.SetActive(true);
			statusText.gameObject.SetActive(true);
			statusText.text = string.Format(I2.Loc.ScriptLocalization.Get("FRIENDS_INVITE_COUNTDOWN"), m_invitationCoolDownTime);
			InvokeRepeating("CheckInvitationCoolDown", 1, 1);
		}
		else
		{
			SubMenuStateController.Instance.OpenSubMenu(SubMenuState.TOAST, null, new object[] { ToastColor.Write, I2.Loc.ScriptLocalization.Get("FRIENDS_MESSAGE_FAILURE") });
		}
	}

	private void OnRoomPlayerChange(int current, int max)
	{
		// The room-full check is skipped during the cooldown and for non-idle players, since their
		// button is hidden anyway.
		if (m_invitationInCoolDownState) {
			return;
		}

		if (!U2Social.SocialState.IsIdle(_player.status)) {
			return;
		}

		// current >= max means the room is full. The button is disabled and snapped to the
		// inactive look with zero transition time. m_invitationButtonHelper is assigned in
		// SetData, so this relies on SetData having run.
		if (current >= max) {
			invitationButton.interactable = false;
			m_invitationButtonHelper.SetTargetState(m_invitationButtonHelper.inactiveState, 0f);
		} else {
			invitationButton.interactable = true;	
			m_invitationButtonHelper.SetTargetState(m_invitationButtonHelper.normalState, 0f);
		}
	}
}
