/*
 * Drives one shop entry button. It shows the price and reward, updates the button's interactable
 * state every frame, and runs the purchase flow on click. Real-money items go through the store
 * after a network check and an account sync. Currency items show a confirmation popup, check the
 * local hard currency balance, then ask the backend for a conversion and raise OnCoinConversion on
 * success. Purchased state comes from the "purchases" list in the latest economy response.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using System.Collections.Generic;
using System;
using I2.Loc;
using UnityEngine.UI;
using UnityEngine.Networking;

using TMPro;

public class InappItemHelper : MonoBehaviour
{
    /// <summary>
    /// True means a store purchase with real money; false means paying with hard currency through a
    /// backend conversion.
    /// </summary>
    public bool isRealMoney = true;
    public CurrencyManager.CurrencyType receiveCurrency;
    /// <summary>
    /// Together with an existing store product, this makes the item count as non-consumable, so it
    /// shows as sold out once bought.
    /// </summary>
    public bool fakeNonConsumable = false;
    public string itemId;
    public string localizationInfoKey;

    public TextMeshProUGUI titleText;
    public TextMeshProUGUI priceText;
    public TextMeshProUGUI rewardText;

    public UnityEngine.UI.Text priceLable;

    public Color normalColor;
    public Color errorColor;

    public UnityEngine.UI.Image itemImage;

    /// <summary>
    /// Item ids; if any of them is purchased, a currency item's button is disabled.
    /// </summary>
    public List<string> disableIfPurchased = new List<string>();

    /// <summary>
    /// Raised with (price, reward) after a successful currency conversion.
    /// </summary>
    public static Action<int, int> OnCoinConversion;

    public ButtonState alreadyPurchasedState;
    public GameObject disableAfterPurchase;

    private UnityEngine.UI.Button button;

    private int reward;

    /// <summary>
    /// Latch that keeps the purchased-state button swap from repeating; nothing here clears it.
    /// </summary>
    public bool inactiveSet = false;

    void Awake()
    {
        button = GetComponent<Button>();

        // The reward is read once, so rewardText does not change later even if the backend value
        // does.
        reward = InappHelper.Instance.GetReward(itemId, 100);

        if (rewardText != null)
        {
            rewardText.text = reward.ToString();
        }
    }

    public void TryPurchase()
    {
        AnalyticsManager.Instance.SendEvent("Shop:Item:" + itemId + ":Click");
        if (isRealMoney)
        {
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                Debug.Log("kestrel : 没有网络");

                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ASYNC_DATA"), ScriptLocalization.Get("INTENET_REQUIRED"), null, true, true);


                return;
            }

            Debug.Log("try purchase: " + itemId);

            // The store purchase starts only after the account sync reports success; a failed sync
            // shows the same internet-required popup as having no network.
            Backend.Instance.SyncAccountData((bool result) =>
            {
                Debug.Log("kestrel : 同步数据结果 " + result);
                if (result)
                {
                    InappHelper.Instance.TryPurchase(itemId);
                }
                else
                {
                    PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ASYNC_DATA"), ScriptLocalization.Get("INTENET_REQUIRED"), null, true, true);
                    return;
                }

            });
        }
        else
        {
            int price = InappHelper.Instance.GetPrice(itemId);

            var currencyIcon = CurrencyManager.Instance.GetCurrencyIcon(receiveCurrency);
            var rewardLabel = this.reward.ToString();
            // This item shows a TextMeshPro inline sprite tag instead of a number as its reward.
            if (string.Compare(itemId, "keyConversionTimed") == 0)
            {
                rewardLabel = "<sprite=0>";
            }

            PopupController.Instance.ShowShopPurchase(price, rewardLabel, ScriptLocalization.Get("CONFIRM_PURCHASE"), titleText.text, itemImage.sprite, currencyIcon, (bool ok) =>
             {
                if (ok)
                {
                    // The balance is checked locally before calling the backend, so a short
                    // balance never reaches the conversion request.
                    if (CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.HARD) >= price)
                    {
                        EconomyHelper.CurrencyConversion(itemId, (Backend.JsonResponse result) =>
                        {
                            if (!result.success)
                            {
                                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR_GENERIC"), null, true, true);

                                Debug.LogError(result.json.ToString());
                            }
                            else
                            {
                                if (OnCoinConversion != null)
                                {
                                    OnCoinConversion(price, reward);
                                }

                                SoundManager.Instance.PlaySound("PURCHASE");
                            }
                        });
                    }
                    else
                    {
                        // Accepting this popup only writes a log line; no shop is opened here.
                        PopupController.Instance.ConfirmationPopup(ScriptLocalization.Get("OUT_OF_DIAMONDS"), ScriptLocalization.Get("GO_SHOP_DIAMONDS"),(bool shopOk) =>
                            {
                                if(shopOk){
                                    Debug.Log("can open diamonds now");
                                }
                            });
                    }
                }
            });
        }
    }

    void Update()
    {
        UpdateInteractable();

        if (isRealMoney)
        {
            // A missing store product shows "-" as the price instead of a localized price string.
            Product p = InappHelper.Instance.GetProduct(itemId);

            if ((p != null))
            {
                // priceText takes precedence; priceLable is written only when priceText is not
                // assigned.
                if (null != priceText)

                {
                    if (AlreadyPurchased() && IsNonConsumable())
                    {
                        priceText.text = ScriptLocalization.Get("SOLD_OUT");
                    }
                    else
                    {
                        priceText.text = p.metadata.localizedPriceString;
                    }
                }
                else if (null != priceLable)
                {
                    if (AlreadyPurchased() && IsNonConsumable())
                    {
                        priceLable.text = ScriptLocalization.Get("SOLD_OUT");
                    }
                    else
                    {
                        priceLable.text = p.metadata.localizedPriceString;
                    }
                }
            }
            else
            {
                if (null != priceText)
                {
                    priceText.text = "-";
                }
                else if (null != priceLable)
                {
                    priceLable.text = "-";
                }
            }
        }
        else
        {
            int price = InappHelper.Instance.GetPrice(itemId);

            if (null != priceText)
            {
                priceText.text = price.ToString();
            }
            else if (null != priceLable)
            {
                priceLable.text = price.ToString();
            }
        }
    }

    public bool IsNonConsumable()
    {
        // Returns true only when the store knows the product and fakeNonConsumable is set.
        Product p = InappHelper.Instance.GetProduct(itemId);

        if ((p != null) && (fakeNonConsumable))
        {
            return true;
        }

        return false;
    }

    public bool AlreadyPurchased()
    {
        return CheckIfPurchased(itemId);
    }

    public bool ShouldEnable()
    {
        foreach (var id in disableIfPurchased)
        {
            if (CheckIfPurchased(id))
            {
                return false;
            }
        }

        // The key conversion offer is disabled while the chest boost reports an infinite value.
        if (itemId == "keyConversion" && EconomyHelper.GetChestBoost().infiniteValue)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Linear search of the purchase ids in the latest economy response; an id counts as purchased
    /// on an exact string match.
    /// </summary>
    public static bool CheckIfPurchased(string itemId)
    {
        var items = MyExtensions.GetStringArray(EconomyHelper.LatestResponse, "purchases");

        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] == itemId)
            {
                return true;
            }
        }

        return false;
    }

    public void UpdateInteractable()
    {
        if (button != null)
        {
            if (isRealMoney)
            {
                var isInitialized = InappHelper.Instance.IsInitialized;
                // A real-money button is usable only after the store has initialized, and not once
                // a non-consumable item is owned.
                var ok = !(AlreadyPurchased() && IsNonConsumable());

                // The first time the item reads as owned, the button's inactive look switches to
                // alreadyPurchasedState and the optional object is hidden.
                if (!ok && !inactiveSet)
                {
                    inactiveSet = true;
                    button.GetComponent<ButtonHelper>().inactiveState = alreadyPurchasedState;

                    if (disableAfterPurchase != null)
                    {
                        disableAfterPurchase.SetActive(false);
                    }
                }

                button.interactable = (isInitialized && ok);
            }
            else
            {
                // Currency items ignore store initialization and depend only on the purchase and
                // chest boost rules in ShouldEnable.
                button.interactable = ShouldEnable();
            }
        }
    }

    public void ShowInfoPopup()
    {
        // The popup body text comes from the localized string under localizationInfoKey.
        PopupController.Instance.ShowPlainText(titleText.text, ScriptLocalization.Get(localizationInfoKey), null, true, true);
    }
}
