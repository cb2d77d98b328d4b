/*
 * Fills a profile screen for either the local player or the static ProfileToShow, taking each
 * field from local caches or from the other player's JSON. OnEnable refreshes the view and
 * subscribes UpdateInfo to login, profile, economy, settings and account changes, and OnDisable
 * removes the same handlers. UpdateInfo sets the friend buttons, animates XP through an
 * ActionHandler, then fills stats, name, clan, rank, league, car, picture and the message badge.
 * Update keeps the login, logout and name-edit controls in step on every frame.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;
using ATT;
using U2Social;
using SimpleJson;
using VallaNex;
using VallaNex.Easing;
using Facebook.Unity;
using I2.Loc;

public class ProfileData : MonoBehaviour
{
    /// <summary>
    /// This is ignored while showLocalPlayerOnly is true.
    /// </summary>
    public static Profile ProfileToShow; 

    public bool showLocalPlayerOnly = true;

    public Profile Profile
    {
        get
        {
            Profile profile = ProfileToShow;

            // Falls back to the local profile when the screen shows only the local player or when
            // no other profile was chosen. UpdateInfo derives IsMyProfile from the same condition.
            if (showLocalPlayerOnly || profile == null)
            {
                profile = Profile.GetProfile();
            }

            return profile;
        }
    }

    public Text Username;
    public GameObject ChangeNameButton;
    public Text UserId;
    public TextMeshProUGUI Rank;
    public TextMeshProUGUI Level;
    public TextMeshProUGUI Xp;
    public TextMeshProUGUI XpAdd;
    public TextMeshProUGUI LeagueName;
    public CarPreviewController carPreview;
    public Image XpBar;
    public Image PlayerIcon;
    public Image leagueIcon;
    public Image leagueGFX;
    public Sprite DefaultPlayerIcon;
    public GameObject statsItem;
    public Button FacebookButton;
    public Button SocialButton;
    public GameObject LogoutButton;
    public GameObject nameEditButton;

    public Transform statsRoot;
    public GameObject loginRoot;

    /// <summary>
    /// Holds the result of the last UpdateInfo call, and Update reads it each frame to gate the
    /// login, logout and name-edit controls.
    /// </summary>
    public bool IsMyProfile { get; private set; }

	public Button messageButton;
	public GameObject messageNew;
	public Button addFriendButton;
	public GameObject friendIcon;

	public Text clanName;
    public TextMeshProUGUI clanRank;
    public Image clanBG;
    public Image clanIcon;

    public GameObject clanRoot;
    public GameObject noClanRoot;

    public Image socialIcon;

	public float delay = 0.0f;

	private ActionHandler actionHandler;
	/// <summary>
	/// Filled once in Awake by InitStatItems, and left empty when no statsItem prefab is assigned,
	/// in which case UpdateStats returns at once.
	/// </summary>
	private List<StatsContainer> statsItems = new List<StatsContainer>();

    /// <summary>
    /// Wraps one stats row. The prefab needs at least two TextMeshProUGUI children: the first, in
    /// hierarchy order, takes the label and the second takes the value.
    /// </summary>
    public struct StatsContainer
    {
        public GameObject item;
        public TextMeshProUGUI description;
        public TextMeshProUGUI value;

        public StatsContainer(GameObject statsItem)
        {
            var texts = statsItem.GetComponentsInChildren<TextMeshProUGUI>();
            item = statsItem;
            description = texts[0];
            value = texts[1];
        }
    }

    private void Awake()
    {
        Debug.Log("--------------ProfileData--------------");

        // The handler added here at runtime, with UseClampedTime set, drives the delayed sound,
        // the XP number roll and the level scale pop.
        actionHandler = gameObject.AddComponent<ActionHandler>();
        actionHandler.UseClampedTime = true;

        if (null != messageButton)
        {
            messageButton.onClick.AddListener(OnMessagesButton);
        }

        if (null != addFriendButton)
        {
            addFriendButton.onClick.AddListener(OnAddFriendButton);
        }

        InitStatItems();
    }

    private void OnDestroy()
    {
        if (null != messageButton)
        {
            messageButton.onClick.RemoveListener(OnMessagesButton);
        }

        if (null != addFriendButton)
        {
            addFriendButton.onClick.RemoveListener(OnAddFriendButton);
        }
    }

    private void OnEnable()
    {
        // Refreshes before subscribing, so the view is current as soon as the object is enabled.
        UpdateInfo();
        Backend.OnLogin += OnLogin;
        ProfileHelper.OnProfileChanged += UpdateInfo;
        EconomyHelper.OnEconomyChanged += UpdateInfo;
        SettingsManager.Setting.OnSettingChanged += OnSettingsChanged;
		AccountHelper.OnAccountChanged += UpdateInfo;
    }

    private void OnDisable()
    {
        Backend.OnLogin -= OnLogin;
        ProfileHelper.OnProfileChanged -= UpdateInfo;
        EconomyHelper.OnEconomyChanged -= UpdateInfo;
        SettingsManager.Setting.OnSettingChanged -= OnSettingsChanged;
		AccountHelper.OnAccountChanged -= UpdateInfo;
    }

    private void OnSettingsChanged(string key)
    {
        // Only the profilePicture key triggers a refresh.
        if (key == "profilePicture")
        {
            UpdateInfo();
        }
    }

    private void InitStatItems()
    {
        if (statsItem != null)
        {
            // UpdateStats builds five entries, so all five rows are used, and it hides any row
            // beyond its entry count.
            int maxStatsItems = 5;
            for (int i = 0; i < maxStatsItems; i++)
            {
                var statsItemInstance = Instantiate(statsItem);
                statsItemInstance.transform.SetParent(statsRoot, false);
                statsItems.Add(new StatsContainer(statsItemInstance));
            }
        }
    }

    private void Update()
    {
        if (FacebookButton != null)
        {
            // The Facebook and social buttons exclude each other: each is shown only while the
            // other login is unused, and each is clickable only on the local profile before its
            // own login.
            FacebookButton.interactable = IsMyProfile && !Facebook.Unity.FB.IsLoggedIn;
            FacebookButton.GetComponentInChildren<TextMeshProUGUI>().text = ScriptLocalization.Get(Facebook.Unity.FB.IsLoggedIn ? "LOGGED_IN" : "LOGIN");
            FacebookButton.gameObject.SetActive(!AccountHelper.HasUsedSocial);
        }

        if (SocialButton != null)
        {
            SocialButton.interactable = IsMyProfile && !AccountHelper.HasUsedSocial;
            SocialButton.GetComponentInChildren<TextMeshProUGUI>().text = ScriptLocalization.Get(AccountHelper.HasUsedSocial ? "LOGGED_IN" : "LOGIN");
            SocialButton.gameObject.SetActive(!FB.IsLoggedIn);
        }

        if (nameEditButton != null)
        {
            nameEditButton.SetActive(IsMyProfile);
        }

        if (LogoutButton != null)
        {
            // Logout is shown only on the local profile after a Facebook or social login.
            LogoutButton.SetActive(IsMyProfile && (Facebook.Unity.FB.IsLoggedIn || AccountHelper.HasUsedSocial));
            LogoutButton.GetComponentInChildren<TextMeshProUGUI>().text = ScriptLocalization.Get("LOGOUT");
        }
    }

    private void OnLogin(bool success)
    {
        if (success)
            UpdateInfo();
    }

    public void UpdateInfo()
    {
        var profile = Profile;
        // Uses the same test as the Profile getter, so IsMyProfile always matches the profile
        // being shown.
        IsMyProfile = showLocalPlayerOnly || ProfileToShow == null;

        if (loginRoot != null)
        {
            loginRoot.SetActive(IsMyProfile);
        }

        // On the player's own profile only the message button shows, a friend gets the friend
        // icon, and anyone else gets the add-friend button.
        if (IsMyProfile)
        {
			if (null != messageButton)
				messageButton.gameObject.SetActive (true);

			if (null != addFriendButton)
				addFriendButton.gameObject.SetActive (false);

			if (null != friendIcon)
				friendIcon.SetActive (false);
        }
		else if(Singleton<SocialFriend>.Instance.IsMyFriend(profile.GetId ()))
		{
			if (null != messageButton)
				messageButton.gameObject.SetActive (false);

			if (null != addFriendButton)
				addFriendButton.gameObject.SetActive (false);

			if (null != friendIcon)
				friendIcon.SetActive (true);
		}
        else
        {
			if (null != messageButton)
				messageButton.gameObject.SetActive (false);

			if (null != addFriendButton)
				addFriendButton.gameObject.SetActive (true);

			if (null != friendIcon)
				friendIcon.SetActive (false);
        }

        ExperienceManager.ExperienceLevel currentXP = null;
        // The player's own XP comes from the manager's local state. Another player's XP is built
        // from their "exp" JSON with lastExpGiven set to 0, so no gain animation runs for it.
        if (IsMyProfile)
        {
            currentXP = ExperienceManager.Instance.GetExperienceLevel();
        }
        else
        {
            currentXP = ExperienceManager.Instance.GetExperienceLevel(profile.root.GetJson("exp"));
            currentXP.lastExpGiven = 0;
            Debug.Log("was not my profile");
        }

        // The roll length grows with the gain: 500 XP or less lasts 1 s, 750 lasts 1.5 s, and 1000
        // or more is capped at 2 s.
        float time = Mathf.Clamp(currentXP.lastExpGiven / 500f, 1f, 2f);
		if(Level != null) Level.gameObject.transform.localScale = Vector3.one;
        // Only a positive gain on the local profile is animated. Every other case draws the XP
        // once.
        if (IsMyProfile && currentXP.lastExpGiven > 0)
        {
			actionHandler.Delay(delay).Func(gameObject, (GameObject go) => {SoundManager.Instance.PlaySound("EXP_LOOP");}, null, 0f, EasingType.LINEAR);
            var exp = currentXP;
            // When the gain is larger than the XP held in the current level, a level was crossed,
            // so the roll starts inside the previous level and switches over when that level
            // fills.
            if (currentXP.currentExperience < currentXP.lastExpGiven)
            {
                Debug.Log("Show XP animation with level up");
                // Example: 30 held and a gain of 100 give expRest -70. With the previous level's
                // cap at 200, the roll starts at 130 of 200.
                var expRest = currentXP.currentExperience - currentXP.lastExpGiven;
                exp = ExperienceManager.Instance.previousExpLevel;
                exp.lastExpGiven = ExperienceManager.Instance.currentExpLevel.lastExpGiven;
                exp.currentExperience = exp.nextLevelExperience + expRest;
                UpdateXP(exp);
                int startXP = exp.currentExperience;

                actionHandler.Delay(delay).RollNumber(0, currentXP.lastExpGiven, (int xp) =>
                {
                    exp.currentExperience = startXP + xp;
                    if (exp.currentExperience >= exp.nextLevelExperience)
                    {
                        // Crossing the cap swaps the display to currentXP. Its value turns
                        // negative, which UpdateXP shows as 0, and startXP = -xp makes later ticks
                        // count up from zero. In the example the swap happens at xp 70, and xp 100
                        // shows 30.
                        exp = currentXP;
                        exp.currentExperience = exp.currentExperience - exp.nextLevelExperience;
                        startXP = -xp;
                        if (Level != null)
                        {
                            // Scales the level text up to twice its size and back, with both steps
                            // chained on the same handler.
                            Vector3 vstart = Level.transform.localScale;
                            Vector3 vspan = vstart * 2.0f;
                            actionHandler.
                                ScaleTo(Level.gameObject, vstart, vspan, 0.2f, EasingType.EASE_OUT).
                                ScaleTo(Level.gameObject, vspan, vstart, 0.5f, EasingType.EASE_OUT);
                        }
                    }

                    UpdateXP(exp);
                }, time, EasingType.SINE_OUT);
            }
            else
            {
                // When no level was crossed, the roll runs from the value before the gain: 80 held
                // with a gain of 50 counts from 30 up to 80.
                exp.currentExperience -= currentXP.lastExpGiven;
                UpdateXP(exp);
                int startXP = exp.currentExperience;
                actionHandler.Delay(delay).RollNumber(0, currentXP.lastExpGiven, (int xp) =>
                {
                    exp.currentExperience = startXP + xp;
                    UpdateXP(exp);
                }, time, EasingType.SINE_OUT);
            }

        }
        else
        {
            UpdateXP(currentXP);
        }

        UpdateStats(profile);

        // The string "null" counts as no clan. For another player the tag is read again from
        // profile.clan, where an empty tag also counts as none.
        var clanTag = profile.root.GetString("clanTag", "null");
        bool hasClanTag = clanTag != "null";

        if(!IsMyProfile)
        {
            var infoJson = profile.root.GetJson("profile");

            if(infoJson != null)
            {
                infoJson = infoJson.GetJson("clan");

                if(infoJson != null)
                {
                    clanTag = infoJson.GetString("tag", string.Empty);
                    hasClanTag = clanTag != "null" && clanTag != string.Empty;
                }
            }
        }

        if (null != Username)
        {
            Username.text = GetShowName(
                profile.GetUsername(),
                hasClanTag ? clanTag : string.Empty);
        }

        if (null != ChangeNameButton)
        {
            // The x position is the username's preferred width minus 370, so the button moves with
            // the length of the name.
            ChangeNameButton.transform.localPosition = new Vector3(Username.preferredWidth - 370, 0, 0);
        }

        if (null != UserId)
        {
            UserId.text = "ID:" + profile.GetUserId();
        }

        if(clanRoot != null)
        {
            clanRoot.SetActive(hasClanTag);
        }

        if(noClanRoot != null)
        {
            noClanRoot.GetComponentInChildren<TextMeshProUGUI>().text = ScriptLocalization.Get("NOT_IN_CLAN");
            noClanRoot.SetActive(!hasClanTag);
        }

        if (hasClanTag)
        {
            object iconStr = null;
            JsonObject icon = null;

            // For another player the icon comes from profile.clan.icon, parsed from its string
            // form, or else from the root clanIcon object.
            if (!IsMyProfile)  // Probably a friend
            {
                var infoJson = profile.root.GetJson("profile");

                if (infoJson != null)
                {
                    infoJson = infoJson.GetJson("clan");

                    if (infoJson != null)
                    {
                        if (infoJson.TryGetValue("icon", out iconStr))
                        {
                            icon = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(iconStr.ToString());
                        }
                        else
                        {
                            icon = profile.root.GetJson("clanIcon");
                        }

                        if (clanName != null)
                        {
                            clanName.text = "<color=#00FF00FF>[" + infoJson.GetString("tag", string.Empty) + "]</color> " + infoJson.GetString("name", string.Empty);
                        }

                        // The colour defaults to hex FF0000, and iconID picks an entry from
                        // MenuStateController's clanIcons, defaulting to index 0.
                        if (clanBG != null)
                        {
                            clanBG.color = ChatItem.HexToColor(icon.GetString("color", "FF0000"));
                        }

                        if (clanIcon != null)
                        {
                            clanIcon.sprite = MenuStateController.Instance.clanIcons[icon.GetInt("iconID", 0)];
                        }

                        if (clanRank != null)
                        {
                            clanRank.text = infoJson.GetString("clanScore", string.Empty);
                        }
                    }
                }
            }
            else // Our profile
            {
                // The player's own icon is parsed from the root clanIcon value, and the clan score
                // comes from ClanHelper's latest response rather than from the profile.
                if (profile.root.TryGetValue("clanIcon", out iconStr))
                {
                    icon = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(iconStr.ToString());
                }
                else
                {
                    icon = profile.root.GetJson("clanIcon");
                }

                if (clanName != null)
                {
                    clanName.text = "<color=#00FF00FF>[" + profile.root.GetString("clanTag", string.Empty) + "]</color> " + profile.root.GetString("clanName", string.Empty);
                }

                if (clanBG != null)
                {
                    clanBG.color = ChatItem.HexToColor(icon.GetString("color", "FF0000"));
                }

                if (clanIcon != null)
                {
                    clanIcon.sprite = MenuStateController.Instance.clanIcons[icon.GetInt("iconID", 0)];
                }

                if (clanRank != null)
                {
                    clanRank.text = ClanHelper.LatestResponse.GetString("clanScore", string.Empty);
                }
            }
        }

        if (null != Rank)
        {
            // The local rank comes from the net cache, and another player's rank from their root
            // "rank", defaulting to 0.
            if (IsMyProfile)
            {
                Rank.text = Singleton<NetCacheDataManager>.Instance.getRank().ToString();
            }
            else
            {
                Rank.text = profile.root.GetInt("rank", 0).ToString();
            }
        }

        // The league is first computed from the local rank and then replaced for another player. A
        // null league leaves the league visuals unchanged.
        var league = LeagueManager.Instance.GetLeague(Singleton<NetCacheDataManager>.Instance.getRank());

        if(!IsMyProfile)
        {
            league = LeagueManager.Instance.GetLeague(profile.root.GetInt("rank", 0));
        }

        if (league != null)
        {
            if (leagueIcon != null)
            {
                leagueIcon.sprite = league.leagueIcon;
            }

            if (leagueGFX != null)
            {
                leagueGFX.sprite = league.leagueGFX;
            }

            if (LeagueName != null)
            {
                LeagueName.text = ScriptLocalization.Get(league.leagueID).ToUpper();
            }
        }

        if (carPreview != null)
        {
            var carData = CarManager.Instance.FindCar(profile.profile.GetString("car", string.Empty));
            var carName = carData.prefabName;
            var carSkin = carData.GetSkinId(profile.profile.GetString("skin", string.Empty));
            carPreview.UpdateCar(carName, carSkin);
        }

        if (PlayerIcon != null)
        {
            // The default icon is shown at once, and the callback swaps in the fetched picture
            // later. It checks this != null because the component may have been destroyed by then,
            // relying on Unity's overloaded equality.
            PlayerIcon.sprite = DefaultPlayerIcon;

            Profile.GetProfilePic(
                profile.profile.GetString("facebook", string.Empty),
                profile.profile.GetString("social", string.Empty),
                sprite =>
                {
                    if (this != null && PlayerIcon != null && sprite != null)
                    {
                        PlayerIcon.sprite = sprite;
                    }
                },
                ProfilePictureSize.LARGE);
        }

        if (XpBar != null)
        {
            Debug.Log("profiledata: reset xp");
            // Only screens with an XP bar reset the given XP in ExperienceManager, and this runs
            // after the animation has been scheduled.
            ExperienceManager.Instance.ResetGivenExp();
        }

        if(messageNew != null && NewsHelper.Instance != null)
        {
            messageNew.SetActive(NewsHelper.Instance.HasNewMessages());
        }
    }

    /// <summary>
    /// Cuts the username so the username and tag lengths fit within maxLen, then appends "...".
    /// With maxLen 12, a 10-letter name and a 4-letter tag total 14, so the name is cut to 8
    /// letters. A null or empty part counts as length 0.
    /// </summary>
    public static string GetShowName(string username, string clanTag, int maxLen = 12)
    {
        int usernameLength = string.IsNullOrEmpty(username) ? 0 : username.Length;
        int clanTagLength = string.IsNullOrEmpty(clanTag) ? 0 : clanTag.Length;
        bool addDots = false;

        if (usernameLength + clanTagLength > maxLen)
        {
            usernameLength = maxLen - clanTagLength;
            username = username.Substring(0, usernameLength);
            addDots = true;
        }

        string name = Utils.UsernameWithClanTag(username, clanTag) + (addDots ? "..." : string.Empty);

        return name;
    }

	private void UpdateXP(ExperienceManager.ExperienceLevel exp)
	{
        // A zero cap is raised to 1 on the passed object, so the text never shows x/0.
        if (exp.nextLevelExperience == 0)
        {
            exp.nextLevelExperience = 1;
        }
		if (Xp != null)
		{
			// Negative values, which occur during a level-up roll, are shown as 0.
			Xp.text = Mathf.Max (exp.currentExperience, 0) + "/" + exp.nextLevelExperience;
		}

		if (Level != null)
		{
			Level.text = exp.currentLevel.ToString ();
		}

		if (XpBar != null)
		{
			RectTransform rect = XpBar.GetComponent<RectTransform> ();
			// The bar's width is its parent's width times exp.progress: a parent 400 wide at
			// progress 0.25 gives 100.
			Vector2 size = rect.transform.parent.GetComponent<RectTransform> ().rect.size;
			rect.SetSizeWithCurrentAnchors (RectTransform.Axis.Horizontal, size.x * exp.progress);
		}

		if (XpAdd != null && exp.lastExpGiven > 0)
		{
			XpAdd.text = "+" + exp.lastExpGiven;
		}
	}

    /// <summary>
    /// Builds label and value pairs in this order: legendary trophies, time played, wins, total XP
    /// and cars unlocked. Local values come from caches and other players' values from the profile
    /// JSON.
    /// </summary>
    public void UpdateStats(Profile p)
    {
        if(statsItems.Count == 0)
        {
            return;
        }

        List<string> desc = new List<string>();
        List<string> values = new List<string>();

        int time = p.profile.GetInt("timePlayed", 0);
        // timePlayed is in seconds. For example, 90061 s formats as 1 day, 1 hour and 1 minute,
        // with the localized unit suffixes.
        TimeSpan timeSpan = System.TimeSpan.FromSeconds(time);

        desc.Add(ScriptLocalization.Get("LEGENDARY_TROPHIES") + ": ");
        if (IsMyProfile)
        {
            int trophies = Singleton<NetCacheDataManager>.Instance.playerInfo._legendaryTrophies;
            values.Add(trophies.ToString());
        }
        else
        {
            values.Add(p.root.GetInt("legendaryTrophies", 0).ToString());
        }

        desc.Add(ScriptLocalization.Get("TIME_PLAYED") + ": ");
        values.Add(string.Format("{0}{3} {1}{4} {2}{5}", timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, ScriptLocalization.Get("TIME_PLAYED_D"), ScriptLocalization.Get("TIME_PLAYED_H"), ScriptLocalization.Get("TIME_PLAYED_M")));

        desc.Add(ScriptLocalization.Get("WINS") + ": ");
        values.Add(p.root.GetInt("wins", 0).ToString());

        desc.Add(ScriptLocalization.Get("TOTAL_EXPERIENCE") + ": ");
        if (IsMyProfile)
        {
            values.Add(EconomyHelper.LatestResponse.GetJson("xp").GetInt("totalXP", 0).ToString());
        }
        else
        {
            values.Add(p.root.GetJson("exp").GetInt("totalXP", 0).ToString());
        }

        desc.Add(ScriptLocalization.Get("CARS_UNLOCKED") + ": ");
        // A missing unlockedCarCount defaults to 1 and is shown over the total number of cars.
        values.Add(p.profile.GetInt("unlockedCarCount", 1) + "/" + CarManager.Instance.Cars.Count);

        for (int i = 0; i < statsItems.Count; i++)
        {
            if (i < desc.Count)
            {
                statsItems[i].item.SetActive(true);
                statsItems[i].description.text = desc[i];
                statsItems[i].value.text = values[i];
            }
            else
            {
                statsItems[i].item.SetActive(false);
            }
        }
    }

	public void OnMessagesButton()
	{
		MenuStateController.Instance.OpenMenu (MenuState.MESSAGES);
    }

	public void OnAddFriendButton()
	{
		// The id comes from the Profile property, so it belongs to the profile currently shown.
		SubMenuStateController.Instance.OpenSubMenu (SubMenuState.SOCIAL_NOTICE, null, new object[]{ SocialNoticeType.AddFriend, Profile.GetId () });
	}
}
