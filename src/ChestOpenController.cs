/*
 * Runs the chest-opening screen from the moment a chest is loaded until its contents have been
 * revealed and the screen closes. OpenChest resets the shared flags, loads the chest through a new
 * ChestHelper, and sets the title, stars and buttons from the chest's source and star count. After
 * a one-second delay it plays the appear animation, and ShowChestShowAnimation chooses which claim
 * button to offer. Every button handler sets upgrade or video flags and then calls ClaimChest;
 * once the claim finishes, the ShowChestItem coroutine reveals the items page by page. AnimateOut
 * hands control back through the stored callback, and Update enables the trophy button only when
 * animationDone and claimDone are both set and forceButton is clear.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using VallaNex;
using System.Collections;
using I2.Loc;
using System.Collections.Generic;
using Assets.Scripts.Data.UserData;

public class ChestOpenController : ActionBehaviour
{
    public Transform itemRoot;
    public Transform titleRoot;
    public GameObject lockIcon;
    public GameObject countRoot;
    public TextMeshProUGUI countText;
    public ChestController chestController;
    public TextMeshProUGUI duplicateAmount;
    public TextMeshProUGUI titleText;
    public GameObject trophyRender;
    public GameObject loadingIndicator;
    /// <summary>
    /// Created anew by every OpenChest call, and the other methods all read Chest from it, so none
    /// of them may run before a chest has been loaded successfully.
    /// </summary>
    public ChestHelper chestHelper { get; private set; }

    /// <summary>
    /// items, itemTargets, displayRoots, duplicateRoots, duplicateAmounts, duplicateNames and
    /// x2Picture are all read with the same displayIndex, which runs up to itemDisplays.Count - 1,
    /// so each list needs at least that many entries.
    /// </summary>
    public List<Transform> items = new List<Transform>();
    public List<Transform> itemTargets = new List<Transform>();
    public List<Transform> displayRoots = new List<Transform>();
    public List<GameObject> duplicateRoots = new List<GameObject>();
    public List<GameObject> x2Picture = new List<GameObject>();

    public List<ChestItemDisplayController> itemDisplays = new List<ChestItemDisplayController>();
    public List<GameObject> chestItems = new List<GameObject>();

    public List<TextMeshProUGUI> duplicateAmounts = new List<TextMeshProUGUI>();
    public List<TextMeshProUGUI> duplicateNames = new List<TextMeshProUGUI>();

    /// <summary>
    /// Index into Chest.chestItems of the next item to reveal; it is set back to 0 by OpenChest, by
    /// AnimateOut and by the out-of-keys shop path.
    /// </summary>
    private int currentItem = 0;
    /// <summary>
    /// The onComplete passed to OpenChest; it is called with true after AnimateOut and with false
    /// when the player leaves for the key shop.
    /// </summary>
    private System.Action<bool> callback;

    /// <summary>
    /// Update enables the trophy button only while animationDone and claimDone are both true and
    /// forceButton is false.
    /// </summary>
    private bool animationDone = false;
    private bool claimDone = false;

    /// <summary>
    /// Set when a duplicate item is shown and cleared only by OnConvertButton, so it keeps the
    /// trophy button disabled until the duplicate has been converted.
    /// </summary>
    private bool forceButton = false;

    /// <summary>
    /// Raised synchronously at the end of a successful OpenChest, one second before the appear
    /// animation actually starts.
    /// </summary>
    public static event System.Action OnAnimateIn;

    // *********************************** new ui reformation ************************
    public bool WasLeagueGame
    {
        // Reset in Awake; after the delayed start it is set only for matchmaking chests, and
        // becomes true when LeagueProgressController.DeltaRank is nonzero.
        set; get;
    }

    public GameObject CareerBarRoot = null;
    public GameObject Star_1 = null;
    public GameObject Star_2 = null;
    public GameObject Star_3 = null;
    public GameObject Crown_1 = null;
    public GameObject Crown_2 = null;
    public GameObject Crown_3 = null;

    public GameObject TitleBarRoot = null;

    public GameObject NormalButtonRoot = null;
    /// <summary>
    /// Its Term is set to NORMAL_CLAIM on every open and to CLAIM for special-offer chests.
    /// </summary>
    public Localize normalButtonOkContent = null;

    public GameObject UpgradeButtonRoot = null;

    public GameObject BounsButtonRoot = null;

    public GameObject ExitButtonObject = null;

    /// <summary>
    /// Holds KeyNumText, which shows the remaining chest boosts as "current/max", or a sprite tag
    /// when boosts are infinite.
    /// </summary>
    public GameObject KeyLastNumRoot = null;

    public TextMeshProUGUI KeyNumText;

    public VideoButton _ButtonNormal;
    public VideoButton _ButtonBounse;
    public VideoButton _ButtonPaiWei;
    public GameObject _ButtonCareer;

    /// <summary>
    /// Takes the rest position of every display root from the first one, so displayRoots must not
    /// be empty; ShowItemAnimation moves roots off-screen and later restores this position.
    /// </summary>
    private void Awake()
    {
        WasLeagueGame = false;
        displayRootPosition = displayRoots[0].GetComponent<RectTransform>().anchoredPosition3D;
    }

    /// <summary>
    /// Set only by OnNormalVedioCompleted and cleared by OpenChest; while it is set, revealed gold
    /// and diamond amounts are shown doubled.
    /// </summary>
    private bool _bIsPlayVideoX2 = false;

    /// <summary>
    /// Hides every star, crown, claim button and the exit button first, so each chest starts from a
    /// clean state whatever the previous chest showed.
    /// </summary>
    private void OperateStarInfo()
    {
        Star_1.SetActive(false);
        Star_2.SetActive(false);
        Star_3.SetActive(false);
        Crown_1.SetActive(false);
        Crown_2.SetActive(false);
        Crown_3.SetActive(false);

        KeyLastNumRoot.SetActive(false);

        // A positive startCount replaces the plain title with the career bar; zero or a negative
        // value hides the bar and shows titleText instead.
        if (chestHelper.Chest.startCount > 0)
        {
            TitleBarRoot.SetActive(true);
            CareerBarRoot.SetActive(true);

            titleText.gameObject.SetActive(false);

            // Values 1–3 light that many stars and 4–6 light startCount − 3 crowns (5 shows
            // Crown_1 and Crown_2); any other positive value shows the bar with no marks.
            switch (chestHelper.Chest.startCount)
            {
                case 1:
                    Star_1.SetActive(true);
                    break;
                case 2:
                    Star_1.SetActive(true);
                    Star_2.SetActive(true);
                    break;
                case 3:
                    Star_1.SetActive(true);
                    Star_2.SetActive(true);
                    Star_3.SetActive(true);
                    break;
                case 4:
                    Crown_1.SetActive(true);
                    break;
                case 5:
                    Crown_1.SetActive(true);
                    Crown_2.SetActive(true);
                    break;
                case 6:
                    Crown_1.SetActive(true);
                    Crown_2.SetActive(true);
                    Crown_3.SetActive(true);
                    break;
                default:
                    break;
            }
        }
        else
        {
            TitleBarRoot.SetActive(false);
            CareerBarRoot.SetActive(false);

            titleText.gameObject.SetActive(true);
        }

        BounsButtonRoot.gameObject.SetActive(false);
        NormalButtonRoot.gameObject.SetActive(false);
        UpgradeButtonRoot.gameObject.SetActive(false);
        ExitButtonObject.SetActive(false);

        EconomyHelper.IntervalHelper chestBoostHelper = EconomyHelper.GetChestBoost();
        int boosts = chestBoostHelper.getValue();

        // paiweiSellButton is shown only when the player has no boosts left and boosts are not
        // infinite.
        if (chestBoostHelper.infiniteValue == true || boosts > 0)
        {

            paiweiSellButton.SetActive(false);
        }
        else
        {
            paiweiSellButton.SetActive(true);
        }
    }

    public GameObject flowEffect;
    /// <summary>
    /// Returns true when ChestHelper.LoadChest finds a chest for the given types; otherwise it
    /// calls onComplete(true) at once and returns false, so the caller is notified on both paths.
    /// </summary>
    public bool OpenChest(System.Action<bool> onComplete, System.Action<string, string> onError, params string[] types)
    {
        _bIsPlayVideoX2 = false;

        flowEffect.SetActive(true);

        claimDone = false;
        animationDone = false;
        // Update overrides this every frame, but claimDone and animationDone are now false, so the
        // button stays off until a claim completes.
        trophyRender.GetComponent<Button>().interactable = false;

        Debug.Log("OpenChest: " + string.Join(",", types));
        loadingIndicator.SetActive(false);
        foreach (Transform item in items)
        {
            item.gameObject.SetActive(false);
        }
        // Resetting currentItem here means a reopened screen reveals from the first item again.
        currentItem = 0;
        callback = onComplete;

        // A fresh helper per open keeps the previous chest's state from carrying over; onError
        // goes straight to it.
        chestHelper = new ChestHelper(onError);
        if (chestHelper.LoadChest(types))
        {
            OperateStarInfo();
            string chestSource = chestHelper.Chest.chestSource;

            // Clears the actions queued on this component's actionHandler before new ones are
            // queued for this chest.
            actionHandler.ClearActions();
            gameObject.SetActive(true);
            trophyRender.gameObject.SetActive(false);
            Debug.Log("Chest found");

            chestPurkka = true;

            lockIcon.SetActive(true);

            _ButtonCareer.SetActive(false);
            _ButtonNormal.gameObject.SetActive(true);

            var ti = LevelManager.Instance.careerCup.tracks;

            // Chooses which career track decides isFirstPass: the MCC test value 1 forces v to 1,
            // a negative v becomes 2 and an oversized v is clamped, so with 5 tracks v = 9 becomes
            // 4.
            int v = PriviFenSDKUtils.Instance.getShowDoubleGiftIndex();
            int mccAB = PriviFenSDKUtils.Instance.getShowDoubleGiftMCCABTest();
            bool isMCCABTT = mccAB == 1;
            if (isMCCABTT)
            {
                v = 1;
            }
            v = v < 0 ? 2 : (v >= ti.Count ? ti.Count - 1 : v);

            int trackIndex = 0;
            // Picks the last track whose showPosition equals v; if no track matches, trackIndex
            // stays 0.
            for (int i = 0; i < LevelManager.Instance.careerCup.tracks.Count; ++i)
            {
                if (LevelManager.Instance.careerCup.showPosition[i] == v)
                {
                    trackIndex = i;
                }
            }
            normalButtonOkContent.Term = "NORMAL_CLAIM";
            // A track with zero stars counts as not yet passed; for career sources this shows
            // _ButtonCareer in place of the normal button.
            bool isFirstPass = LevelManager.Instance.GetTrackStars(ti[trackIndex].GetTrackID()) <= 0;
            if (chestSource == "career_sack")
            {
                if (isFirstPass)
                {
                    _ButtonCareer.SetActive(true);
                    _ButtonNormal.gameObject.SetActive(false);
                }
                else
                {
                    _ButtonCareer.SetActive(false);
                    _ButtonNormal.gameObject.SetActive(true);
                }

                _ButtonNormal.SetVedioFrom(vedioFromWhere.VEDIO_FROM_CAREER);
                titleText.text = ScriptLocalization.Get("REWARD_CAREER_CROWN");
            }
            else if (chestSource == "career_chest")
            {
                if (isFirstPass)
                {
                    _ButtonCareer.SetActive(true);
                    _ButtonNormal.gameObject.SetActive(false);
                }
                else
                {
                    _ButtonCareer.SetActive(false);
                    _ButtonNormal.gameObject.SetActive(true);
                }

                _ButtonNormal.SetVedioFrom(vedioFromWhere.VEDIO_FROM_CAREER);

                titleText.text = ScriptLocalization.Get("REWARD_CAREER");
            }
            else if (chestSource == "matchmaking")
            {
                _ButtonPaiWei.SetVedioFrom(vedioFromWhere.VEDIO_FROM_PAIWEI);
                titleText.text = ScriptLocalization.Get("REWARD_RANKED");
            }
            else if (chestSource == "leagueUp")
            {
                _ButtonNormal.SetVedioFrom(vedioFromWhere.VEDIO_FROM_LEAGUEUP);
                titleText.text = ScriptLocalization.Get("REWARD_LEAGUE_UP");
            }
            else if (chestSource == "levelUp")
            {
                _ButtonNormal.SetVedioFrom(vedioFromWhere.VEDIO_FROM_LEVELUP);
                titleText.text = ScriptLocalization.Get("REWARD_LEVEL_UP");
            }
            else if (chestSource == "dailychallenge")
            {
                _ButtonNormal.SetVedioFrom(vedioFromWhere.VEDIO_RROM_DAYFIGHT);
                titleText.text = ScriptLocalization.Get("REWARD_DAILY_CHALLENGE");
            }
            else if (chestSource == "bonus")
            {
                _ButtonBounse.SetVedioFrom(vedioFromWhere.VEDIO_FROM_SHENMI);

                titleText.text = ScriptLocalization.Get("REWARD_BONUS");
            }
            else if (chestSource == "specialoffer")
            {
                titleText.text = ScriptLocalization.Get("REWARD_BONUS");
                normalButtonOkContent.Term = "CLAIM";
                _ButtonCareer.SetActive(false);
                _ButtonNormal.gameObject.SetActive(false);
            }
            else
            {
                titleText.text = ScriptLocalization.Get("YOU_WON_CHEST");
            }


            // Queued on Singleton.Instance.actionHandler, not on the component handler cleared
            // above, and runs one second after OpenChest returns.
            Singleton.Instance.actionHandler.Delay(1f).Func(gameObject, (obj) =>
            {
                Debug.Log("Start chest animations");

                if (chestHelper.Chest.chestSource == ChestHelper.MatchmakingChest)
                {
                    WasLeagueGame = LeagueProgressController.DeltaRank == 0 ? false : true;
                }

                AnimateIn();
                ShowChestShowAnimation();

                // lockIcon was already enabled in OpenChest, so this only re-enables it for
                // upgraded chests.
                if (chestHelper.Chest.isUpgraded)
                {
                    lockIcon.SetActive(true);
                }
            });

            OnAnimateIn?.Invoke();
            return true;
        }


        // Reached when LoadChest fails; the screen is never activated in that case.
        Debug.Log("Chest NOT found");
        onComplete(true);
        return false;
    }

    /// <summary>
    /// Snaps the trophy back to full opacity and scale 1, undoing the fade to 0 and the scale to
    /// 1.25 left by a previous AnimateOut.
    /// </summary>
    private void AnimateIn()
    {
        Debug.Log("chest animate in");
        SoundManager.Instance.PlaySound("CHEST_APPEAR");

        trophyRender.gameObject.SetActive(true);

        trophyRender.GetComponent<CanvasGroup>().alpha = 1f;
        trophyRender.transform.localScale = Vector3.one * 1f;
    }

    /// <summary>
    /// Fades and scales the trophy up over 0.4 s; when the scale ends it hides the displays, resets
    /// currentItem, calls callback(true) and then disables this object.
    /// </summary>
    private void AnimateOut()
    {
        Debug.Log("chest AnimateOut");
        actionHandler.FadeTo(trophyRender, 0.0f, 0.4f, Easing.EasingType.SINE_OUT);
        actionHandler.ScaleTo(trophyRender, Vector3.one, Vector3.one * 1.25f, 0.4f, Easing.EasingType.SINE_OUT).Func(gameObject, (obj) =>
        {
            foreach (Transform display in displayRoots)
            {
                display.gameObject.SetActive(false);
            }
            currentItem = 0;
            callback(true);
        }).Disable(gameObject);
    }
   
    public GameObject paiweiSellButton;  
    /// <summary>
    /// Runs 2.09 s after a duplicate item is shown, using that item's toSellItem, and redraws the
    /// same display slot with the converted reward.
    /// </summary>
    public void operateDumpliceCard(ChestItem ci,int displayIndex) 
    {
        ChestItemDisplayController itemDisplay = itemDisplays[displayIndex];
        Transform displayRoot = displayRoots[displayIndex];
        Transform item = items[displayIndex];
        Transform target = itemTargets[displayIndex];
        GameObject go = duplicateRoots[displayIndex];
        TextMeshProUGUI goAmount = duplicateAmounts[displayIndex];
        TextMeshProUGUI goName = duplicateNames[displayIndex];
        if (ci.type == ChestItemType.GOLD)
        {
            itemDisplay.ShowCurrency(ScriptLocalization.Get("COINS"), ci.value, CurrencyManager.CurrencyType.SOFT);
        }
        else if (ci.type == ChestItemType.PREMIUM)
        {
            itemDisplay.ShowCurrency(ScriptLocalization.Get("DIAMONDS"), ci.value, CurrencyManager.CurrencyType.HARD);
        }
        else if (ci.type == ChestItemType.SKIN)
        {
            itemDisplay.ShowSkin(ci.carName, ci.value, ci.isNew);
            // If the converted item is itself a skin that is not new, the duplicate marker is
            // shown again and forceButton is set once more.
            if (!ci.isNew)
            {
                trophyRender.GetComponent<Button>().interactable = false;
                forceButton = true;
                go.SetActive(true);
                goAmount.text = ci.duplicateValue.ToString();
            }
        }

        // Placing the item at itemRoot's origin and then reparenting it to target with world
        // position kept makes it start at itemRoot while moving in target's space.
        item.transform.SetParent(itemRoot, true);
        item.transform.localPosition = Vector3.zero;
        item.transform.SetParent(target, true);


        displayRoot.gameObject.SetActive(true);

        displayRoot.GetComponent<RectTransform>().anchoredPosition3D = displayRootPosition;
        displayRoot.transform.localScale = Vector3.one;

        if (ci.type == ChestItemType.GOLD)
        {
            SoundManager.Instance.PlaySound("COINS_GAINED");
        }
        else if (ci.type == ChestItemType.PREMIUM)
        {
            SoundManager.Instance.PlaySound("DIAMONDS_GAINED");
        }
        else if (ci.type == ChestItemType.PART)
        {
            SoundManager.Instance.PlaySound("CAR_PART");
        }
    }

    /// <summary>
    /// Reveals one chest item in slot displayIndex: it fills the display, flies the item icon from
    /// the chest to its slot, and brings the display card in once the flight ends.
    /// </summary>
    public void ShowItemAnimation(ChestItem ci, int displayIndex)
    {
        ChestItemDisplayController itemDisplay = itemDisplays[displayIndex];
        Transform displayRoot = displayRoots[displayIndex];
        Transform item = items[displayIndex];
        Transform target = itemTargets[displayIndex];
        GameObject go = duplicateRoots[displayIndex];
        TextMeshProUGUI goAmount = duplicateAmounts[displayIndex];
        TextMeshProUGUI goName = duplicateNames[displayIndex];

        if (currentItem >= chestHelper.Chest.chestItems.Count)
        {
            AnimateOut();
            return;
        }

        SoundManager.Instance.PlaySound("CHEST_OPEN");
        // Currency amounts are multiplied only for display here; for example, 150 gold after the
        // x2 video shows as 300 with the doubled flag set.
        int doubleValue = 1;

        if (_bIsPlayVideoX2 == true)
        {
            doubleValue = 2;
        }

        if (ci.type == ChestItemType.GOLD)
        {
            itemDisplay.ShowCurrency(ScriptLocalization.Get("COINS"), ci.value * doubleValue, CurrencyManager.CurrencyType.SOFT, doubleValue == 2);
        }
        else if (ci.type == ChestItemType.PREMIUM)
        {
            itemDisplay.ShowCurrency(ScriptLocalization.Get("DIAMONDS"), ci.value * doubleValue, CurrencyManager.CurrencyType.HARD, doubleValue == 2);
        }
        else if (ci.type == ChestItemType.SKIN)
        {
            itemDisplay.ShowSkin(ci.carName, ci.value, ci.isNew);
        }
        else if (ci.type == ChestItemType.PART)
        {
            // For PART items, ci.value holds the CarPart enum value, and the label joins the
            // localized car name and part name.
            string partName = ScriptLocalization.Get(CarManager.Instance.GetPartName((CarManager.CarPart)ci.value).ToUpper());
            string carName = ScriptLocalization.Get(CarManager.Instance.FindCar(ci.carName).carDisplayName);
            itemDisplay.ShowPart(ci.carName, (CarManager.CarPart)ci.value, carName + " " + partName, ci.isNew);
        }

        // Duplicates lock the trophy button through forceButton; after 2 s the card animator is
        // set to state 2, and 0.09 s later operateDumpliceCard shows the converted item.
        if (!ci.isNew)
        {
            trophyRender.GetComponent<Button>().interactable = false;
            forceButton = true;
            go.SetActive(true);
            goAmount.text = ci.duplicateValue.ToString();
           
            actionHandler.Delay(2.0f).Func(displayRoot.gameObject,
                (obj) =>
                {
                    itemDisplay.animator.SetInteger("state", 2);
                    actionHandler.Delay(0.09f).Func(displayRoot.gameObject,
                        (obj1) =>
                        {
                            operateDumpliceCard(ci.toSellItem, displayIndex);
                        });
                });
        }

        // Shows how many items remain after this one; with 5 items and currentItem 0 it shows "4",
        // since currentItem is advanced only after this call.
        countText.text = (chestHelper.Chest.chestItems.Count - currentItem - 1).ToString();
        chestController.OpenChest();

        item.transform.SetParent(itemRoot, true);
        item.transform.localPosition = Vector3.zero;
        item.transform.SetParent(target, true);
        // After 0.15 s the item is enabled and jumps to target's origin in an arc 30% of the
        // screen height tall over 0.4 s, then it is disabled again.
        actionHandler.Delay(0.15f).Enable(item.gameObject).JumpTo(item.gameObject, Vector3.zero, Screen.height * 0.3f, 0.4f, Easing.EasingType.SINE_IN_OUT).Disable(item.gameObject);


        displayRoot.gameObject.SetActive(false);
        // The card is kept off-screen at x = −1000 and restored after 0.55 s, which is the 0.15 s
        // delay plus the 0.4 s jump, so it appears just as the flight lands.
        displayRoot.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(-1000f, 0f, 0f);
        actionHandler.Delay(0.55f).Func(gameObject, (obj2) =>
        {
            displayRoot.gameObject.SetActive(true);
            displayRoot.GetComponent<RectTransform>().anchoredPosition3D = displayRootPosition;
            displayRoot.transform.localScale = Vector3.one;

            if (ci.type == ChestItemType.GOLD)
            {
                SoundManager.Instance.PlaySound("COINS_GAINED");
            }
            else if (ci.type == ChestItemType.PREMIUM)
            {
                SoundManager.Instance.PlaySound("DIAMONDS_GAINED");
            }
            else if (ci.type == ChestItemType.PART)
            {
                SoundManager.Instance.PlaySound("CAR_PART");
            }
        });
    }

    /// <summary>
    /// The rest position captured in Awake and shared by every display root.
    /// </summary>
    private Vector3 displayRootPosition = Vector3.zero;

    /// <summary>
    /// Chooses the chest model with the same mapping ClaimChest uses: career chests show a SACK,
    /// bonus chests show BONUS, and all others show the chest's own type.
    /// </summary>
    public void ShowChestShowAnimation()
    {
        animationDone = false;
        Debug.Log("ShowChestShowAnimation");
        if (chestHelper.Chest.chestSource == ChestHelper.CareerChest)
        {
            chestController.ShowChest(ChestType.SACK);
        }
        else if (chestHelper.Chest.chestSource == "bonus")
        {
            chestController.ShowChest(ChestType.BONUS);
        }
        else
        {
            chestController.ShowChest(chestHelper.Chest.type);
        }
        // Centres the trophy at (0, 60) for the reveal; one second later it is re-anchored to the
        // right edge while keeping its local position, so it does not visibly jump.
        RectTransform rectTransform = trophyRender.GetComponent<RectTransform>();
        rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        rectTransform.anchoredPosition = new Vector2(0, 60);
        countRoot.SetActive(false);
        
        actionHandler.Delay(1f).Func(gameObject, (obj2) =>
        {
            Vector3 position = rectTransform.localPosition;
            rectTransform.anchorMin = new Vector2(1f, 0.5f);
            rectTransform.anchorMax = new Vector2(1f, 0.5f);
            rectTransform.localPosition = position;
            animationDone = true;

            // Bonus chests get the bonus button, chests not yet upgraded get the upgrade button
            // with the key count, and upgraded chests get the normal claim button.
            switch (chestHelper.Chest.chestSource)
            {
                case "bonus":
                    BounsButtonRoot.gameObject.SetActive(true);
                    NormalButtonRoot.gameObject.SetActive(false);
                    UpgradeButtonRoot.gameObject.SetActive(false);
                    break;
                default:
                    if (chestHelper.Chest.isUpgraded == false)
                    {
                        BounsButtonRoot.gameObject.SetActive(false);
                        NormalButtonRoot.gameObject.SetActive(false);
                        UpgradeButtonRoot.gameObject.SetActive(true);

                        KeyLastNumRoot.SetActive(true);
                        EconomyHelper.IntervalHelper chestBoostHelper = EconomyHelper.GetChestBoost();
                        int boosts = chestBoostHelper.getValue();

                        if (chestBoostHelper.infiniteValue == true)
                        {
                            KeyNumText.text = "<sprite=0>";
                        }
                        else
                        {
                            KeyNumText.text = boosts + "/" + chestBoostHelper.maxValue + "";
                        }
                    }
                    else
                    {
                        BounsButtonRoot.gameObject.SetActive(false);
                        NormalButtonRoot.gameObject.SetActive(true);
                        UpgradeButtonRoot.gameObject.SetActive(false);
                    }
                    break;
            }
        });
    }

    /// <summary>
    /// Runs every frame, so the interactable = false assignments elsewhere only persist while one
    /// of these three conditions holds.
    /// </summary>
    public void Update()
    {
        trophyRender.GetComponent<Button>().interactable = animationDone && claimDone && !forceButton;
    }

    /// <summary>
    /// Upgrades when a boost is available or boosts are infinite; the label shows one fewer, so 3
    /// of 5 becomes "2/5", and then the claim goes ahead.
    /// </summary>
    public void OnUpgradeChest()
    {
        EconomyHelper.IntervalHelper chestBoostHelper = EconomyHelper.GetChestBoost();
        int boosts = chestBoostHelper.getValue();
        if (boosts > 0 || chestBoostHelper.infiniteValue == true)
        {
            chestHelper.Chest.isUpgraded = true;
            if (chestBoostHelper.infiniteValue == true)
            {
                KeyNumText.text = "<sprite=0>";
            }
            else
            {
                KeyNumText.text = (boosts - 1) + "/" + chestBoostHelper.maxValue + "";
            }

            ClaimChest();
        }
        else
        {
            // Accepting closes the screen with callback(false) and opens the shop on the keys tab;
            // declining leaves the screen unchanged.
            PopupController.Instance.ConfirmationPopup(ScriptLocalization.Get("OUT_OF_KEYS"), ScriptLocalization.Get("GO_SHOP_KEYS"), (shopOk) =>
            {
                if (shopOk)
                {
                    foreach (Transform display in displayRoots)
                    {
                        display.gameObject.SetActive(false);
                    }
                    currentItem = 0;
                    callback(false);

                    AnalyticsManager.Instance.SendEvent("Shop:Open:ChestKey");
                    Debug.Log("can open keys now");
                    ShopTabController.openState = ShopState.KEYS;
                    MenuStateController.Instance.OpenMenu(MenuState.SHOP);
                }
            });
        }
    }

    /// <summary>
    /// Sets both flags, which makes ShowChestItem show the x2 badge on each non-bonus item.
    /// </summary>
    public void OnVideoCompleted()
    {
        chestHelper.Chest.isUpgraded = true;

        chestHelper.Chest.isVideoUpgrade = true;
        ClaimChest();
    }

    public void OnNormalOpen()
    {
        ClaimChest();
    }

    /// <summary>
    /// Doubles the displayed currency amounts but leaves isUpgraded as it is, so the x2 badge
    /// appears only if the chest was already upgraded.
    /// </summary>
    public void OnNormalVedioCompleted()
    {
        chestHelper.Chest.isVideoUpgrade = true;

        _bIsPlayVideoX2 = true;
        ClaimChest();
    }

    public void OnBounsOpen()
    {
        ClaimChest();
    }

    /// <summary>
    /// Sets both flags, but ShowChestItem never shows the x2 badge for the bonus source.
    /// </summary>
    public void OnBounsVedioCompleted()
    {
        chestHelper.Chest.isUpgraded = true;
        chestHelper.Chest.isVideoUpgrade = true;

        ClaimChest();
    }

    public void OnExitButton()
    {
        AnimateOut();
    }



    /// <summary>
    /// Claims the chest with the upgrade flag forced off.
    /// </summary>
    public void OnCancelChest()
    {
        chestHelper.Chest.isUpgraded = false;

        ClaimChest();
    }

    public void OnSkipUpgrade()
    {

        ClaimChest();
    }

    /// <summary>
    /// Clearing forceButton and hiding every duplicate marker lets Update re-enable the trophy
    /// button.
    /// </summary>
    public void OnConvertButton()
    {
        forceButton = false;
        foreach (GameObject item in duplicateRoots)
        {
            item.SetActive(false);
        }
    }
    /// <summary>
    /// Claims the current chest, and the reveal starts only from the helper's completion callback,
    /// so claimDone stays false and the loading indicator stays visible until the claim returns.
    /// </summary>
    public void ClaimChest()
    {
        Debug.Log("ClaimChest");

        if (chestHelper.Chest.chestSource == ChestHelper.CareerChest)
        {
            chestController.ShowChest(ChestType.SACK);
        }
        else if (chestHelper.Chest.chestSource == "bonus")
        {
            chestController.ShowChest(ChestType.BONUS);
        }
        else
        {
            chestController.ShowChest(chestHelper.Chest.type);
        }
        loadingIndicator.SetActive(true);
        claimDone = false;
        Debug.Log("Chests before claim: " + EconomyHelper.LatestResponse.GetArray("chests"));


        chestHelper.ClaimChest(() =>
        {
            NormalButtonRoot.SetActive(false);
            UpgradeButtonRoot.SetActive(false);
            BounsButtonRoot.SetActive(false);

            claimDone = true;
            Debug.Log("Chest claim done");
            lockIcon.SetActive(false);
            countRoot.SetActive(true);

            countText.text = chestHelper.Chest.chestItems.Count.ToString();
            loadingIndicator.SetActive(false);

            Debug.Log("Chests after done: " + EconomyHelper.LatestResponse.GetArray("chests"));

            // animationDone is cleared during the one-second move to (−250, 60, 0) so the trophy
            // button stays disabled until the move ends and the reveal coroutine starts.
            animationDone = false;
            actionHandler.MoveTo(trophyRender, new Vector3(-250, 60, 0), targetTime: 1f, easing: Easing.EasingType.SINE_OUT).Func(gameObject, (go2) =>
            {
                animationDone = true;

                StartCoroutine(ShowChestItem());
            });
        });
    }
    /// <summary>
    /// Clears the previous page of cards and their x2 badges before the next page is filled.
    /// </summary>
    void HideDispalyItems()
    {
        foreach (ChestItemDisplayController item in itemDisplays)
        {
            item.gameObject.SetActive(false);
        }
        foreach (var obj in x2Picture)
        {
            obj.SetActive(false);
        }
    }
    /// <summary>
    /// Reveals items in pages of itemDisplays.Count slots, one every 0.1 s with a 3 s pause between
    /// pages; with 3 slots and 7 items, items 0–2, 3–5 and 6 fill slots 0–2, 0–2 and 0.
    /// </summary>
    IEnumerator ShowChestItem()
    {
        HideDispalyItems();
        while (currentItem < chestHelper.Chest.chestItems.Count)
        {
            ChestItem chestItem = chestHelper.Chest.chestItems[currentItem];
            // A null item still advances currentItem, so it uses up a slot index; if item 1 is
            // null, item 2 goes to slot 2 and slot 1 stays empty.
            if (chestItem != null)
            {
                int displayIndex = currentItem % itemDisplays.Count;
                if (currentItem > 0 && displayIndex == 0)
                {
                    yield return new WaitForSeconds(3f);
                    HideDispalyItems();
                }
      
                yield return new WaitForSeconds(0.1f);
                itemDisplays[displayIndex].gameObject.SetActive(true);

                ShowItemAnimation(chestItem, displayIndex);
                currentItem++;
                string source = chestHelper.Chest.chestSource;

                if (source != "bonus" && chestHelper.Chest.isUpgraded && chestHelper.Chest.isVideoUpgrade)
                {
                    x2Picture[displayIndex].SetActive(true);
                }           
            }
            else
            {
                currentItem++;
            }
        }
        // After the last item only the exit button is left, and OnExitButton runs AnimateOut.
        NormalButtonRoot.SetActive(false);
        UpgradeButtonRoot.SetActive(false);
        BounsButtonRoot.SetActive(false);

        ExitButtonObject.SetActive(true);

    }


    /// <summary>
    /// Set to true by each successful OpenChest; nothing in this class resets it.
    /// </summary>
    public static bool chestPurkka = false;
}
