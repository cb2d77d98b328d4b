/*
 * Shows the pay activity panel. On each enable it gets the PayActivity from ActivityManager, picks
 * the pay or reward button from its status, and fills a pool of cloned reward items to match the
 * reward list. The close, pay and reward handlers each upload an analytics event with the activity
 * id and close the sub-menu. Pay also starts a purchase through the InappItemHelper on the pay
 * button, and reward sends a reward request for the activity.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using I2.Loc;

public class UIPayActivity : BaseMenuController
{
	public Text discountText;
	public Button buttonClose;
	public Button buttonPay;
	private InappItemHelper _inappItemHelperPay;

	public Button buttonReward;
	public GameObject rewardParent;
	public GameObject cloneItem;

	private PayActivity _payActivityInfo;
	private List<UIRewardItem> _rewardItemList;

	/// <summary>
	/// Escape goes through OnClose, so it logs the same "later" event as the close button.
	/// </summary>
	public override void Update()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			OnClose();
		}
	}

	/// <summary>
	/// Listeners are added once here rather than in OnEnable, so re-enabling the panel does not
	/// stack duplicate handlers; any button left unassigned is skipped.
	/// </summary>
	void Awake()
	{
		_rewardItemList = new List<UIRewardItem>();
		if(null != buttonClose)
		{
			buttonClose.onClick.AddListener(OnClose);
		}
		if(null != buttonPay)
		{
			_inappItemHelperPay = buttonPay.GetComponent<InappItemHelper>();
			buttonPay.onClick.AddListener(OnBuy);
		}
		if(null != buttonReward)
		{
			buttonReward.onClick.AddListener(OnReward);
		}
	}

	void OnEnable()
	{
		_payActivityInfo = ActivityManager.Instance.GetActivityInfoByType<PayActivity>(ActivityType.Pay);
		// With no activity the panel closes itself, shows an error popup and skips the rest of the
		// setup.
		if(null == _payActivityInfo)
		{
			SubMenuStateController.Instance.CloseSubMenu(SubMenuState.PAY_ACTIVITY);
			PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR"));
			return;
		}

		discountText.text = ScriptLocalization.Get("PURCHASE_BONUS_DESC2_NATIVE").Replace("\\n", "\n");

		// Statuses other than these two leave both buttons as they were.
		if (_payActivityInfo.status == ActivityStatus.CanPurchase)
		{
			buttonPay.gameObject.SetActive(true);
			buttonReward.gameObject.SetActive(false);
		}
		else if (_payActivityInfo.status == ActivityStatus.CanReceive)
		{
			buttonPay.gameObject.SetActive(false);
			buttonReward.gameObject.SetActive(true);
		}

		// The item pool only grows. With 3 pooled items and 5 rewards, the first branch reuses 3
		// and clones 2; with 5 pooled and 3 rewards, the second branch refreshes 3 and hides 2.
		if (_payActivityInfo.rewardList.Count >= _rewardItemList.Count)
		{
			for (int i = 0; i < _payActivityInfo.rewardList.Count; i++)
			{
				if (_rewardItemList.Count <= i)
				{
					UIRewardItem item = OnCloneItem();
					if (null != item)
					{
						_rewardItemList.Add(item);
					}
				}
				else 
				{
					if (!_rewardItemList[i].gameObject.activeInHierarchy)
					{
						_rewardItemList[i].gameObject.SetActive(true);
					}
				}
				_rewardItemList[i].OnInitialized(_payActivityInfo.rewardList[i].ItemData);
			}
		}
		else
		{
			for (int i = 0; i < _rewardItemList.Count; i++)
			{
				if (i < _payActivityInfo.rewardList.Count)
				{
					if (!_rewardItemList[i].gameObject.activeInHierarchy)
					{
						_rewardItemList[i].gameObject.SetActive(true);
					}
					_rewardItemList[i].OnInitialized(_payActivityInfo.rewardList[i].ItemData);
				}
				else
				{
					if (_rewardItemList[i].gameObject.activeInHierarchy)
					{
						_rewardItemList[i].gameObject.SetActive(false);
					}
				}
			}
		}

		Singleton<InfocManager>.Instance.InfocUpLoad(
			InfocType.PayActivity,
			InfocActivity.GetPageActionInfocDatas(_payActivityInfo.id, InfocPayActivity.ActivityPageAction_PageDisplay));
	}

	private UIRewardItem OnCloneItem()
	{
		GameObject obj = GameObject.Instantiate(cloneItem) as GameObject;
		obj.SetActive(true);
		// Setting transform.parent keeps the world transform, which can change local depth and
		// scale, so z and scale are reset afterwards to place the clone flat at unit size.
		obj.transform.parent = rewardParent.transform;
		RectTransform rect = obj.GetComponent<RectTransform>();
		if (null != rect)
		{
			Vector3 pos = rect.localPosition;
			rect.localPosition = new Vector3(pos.x, pos.y, 0);
			rect.localScale = Vector3.one;
		}
		UIRewardItem item = obj.GetComponent<UIRewardItem>();
		return item;
	}

	private void OnClose()
	{
		Singleton<InfocManager>.Instance.InfocUpLoad(
			InfocType.PayActivity,
			InfocActivity.GetPageActionInfocDatas(_payActivityInfo.id, InfocPayActivity.ActivityPageAction_ButtonLater));

		SubMenuStateController.Instance.CloseSubMenu(SubMenuState.PAY_ACTIVITY);
	}

	private void OnBuy()
	{
		if (null != _inappItemHelperPay)
		{
			// The panel closes and the event is logged before the purchase starts; with no helper
			// on the pay button, the click does nothing.
			SubMenuStateController.Instance.CloseSubMenu(SubMenuState.PAY_ACTIVITY);

			Singleton<InfocManager>.Instance.InfocUpLoad(
				InfocType.PayActivity,
				InfocActivity.GetPageActionInfocDatas(_payActivityInfo.id, InfocPayActivity.ActivityPageAction_ButtonPay));

			_inappItemHelperPay.TryPurchase();
		}
	}

	private void OnReward()
	{
		Singleton<InfocManager>.Instance.InfocUpLoad(
			InfocType.PayActivity,
			InfocActivity.GetPageActionInfocDatas(_payActivityInfo.id, InfocPayActivity.ActivityPageAction_ButtonReward));

		// The reward request is sent before the sub-menu closes.
		ActivityManager.Instance.OnSendActivityRewardRequest(_payActivityInfo.id);

		SubMenuStateController.Instance.CloseSubMenu(SubMenuState.PAY_ACTIVITY);
	}
}
