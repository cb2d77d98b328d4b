/*
 * Runs the game as an unattended test client. The first instance persists across scenes and sets
 * the backend device type. After a successful login it renames the player to a random bot name, it
 * switches the player's car to AI at full difficulty, and it returns to the main menu three
 * seconds after a rank update. Update works as a watchdog: every five seconds it reopens
 * matchmaking from the main menu or leaves the splash screen, and it abandons any other scene
 * after 900 seconds.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class MultiplayerTestClient : MonoBehaviour {

	private float timer = 0;
	public static MultiplayerTestClient Instance;

	public Backend.DeviceType deviceType = Backend.DeviceType.TEST_DEVICE;

	public MultiplayerTestClient()
	{
	}

	private void Awake()
	{
		if(Instance == null) {
			Instance = this;
			DontDestroyOnLoad(this);
			// A Backend must already be in the scene, because its device type is set directly on
			// the found object.
			Backend backend = FindObjectOfType<Backend>();
			backend.deviceType = deviceType;
			GameManager.OnCarInstantiated += OnCarInstantiated;
			RankSystem.OnRankUpdate += OnRankReceived;
			Backend.OnLogin += OnBackendLogin;
			Debug.Log("MultiplayerTestClient: set Backend.UseTestDeviceID = true");
		}
		else {
			DestroyImmediate(gameObject);
		}
	}

	private void OnDestroy()
	{
		GameManager.OnCarInstantiated -= OnCarInstantiated;
		RankSystem.OnRankUpdate -= OnRankReceived;
		Backend.OnLogin -= OnBackendLogin;
	}

	bool ContainsValue(SimpleJson.JsonArray arr, string key, object val)
	{
		foreach(SimpleJson.JsonObject it in arr)
		{
			if(it.ContainsKey(key) && ((it[key]) == val))
				return true;
		}

		return false;
	}

	private void OnBackendLogin(bool success)
	{
		if (success) //silently change the username
		{
			// Pick a random gamer name
			string[] firstname = {"Jake", "NotABot", "Driver", "Master", "CheeseHole", "CombatVeteran", "DriftKing", "Somename" };
			string randName = firstname[Random.Range(0, firstname.Length)];

			//randomize numbers
			for(int i = 0; i < Random.Range(3,6); i++)
			{
				// One of eight base names gets a digit from 1 to 9 appended on about half of the
				// passes (a roll of 50 to 98 out of 0 to 98). For example, Driver can become
				// Driver47.
				int roll = Random.Range(0, 99);
				if(roll >= 50)
					randName += Random.Range(1, 10);
			}

			ProfileHelper.SetObject("username", randName, true);
			MyPlayer.Me.Username = randName;
			MyPlayer.Me.SetMetadataItem("isBot", true);	
		}
	}

	private void OnRankReceived(int deltaRank)
	{
		Invoke("BackToMenu", 3.0f);
	}

	void BackToMenu()
	{
		SceneManager.LoadScene(Singleton.mainmenuScene);
		// Resetting the timer gives the menu a fresh five seconds before the watchdog acts again.
		timer = 0;
	}

	// Update is called once per frame
	void Update () {
		string activeScene = SceneManager.GetActiveScene().name;
		bool isInMainMenu = activeScene == Singleton.mainmenuScene;

		timer += Time.deltaTime;

		//we got stuck
		if(timer >= 5)
		{
			if(isInMainMenu)
			{
				RaceRewardsController ctrl = GameObject.FindObjectOfType<RaceRewardsController>();
                if(ctrl != null)
					ctrl.gameObject.SetActive(false);
				
				MenuStateController.Instance.OpenMenu(MenuState.MATCHMAKING);
			}
			else if (activeScene == Singleton.splashScene)
			{
				SplashMenuController.Instance.LoadMainMenu();
			}

			timer = 0;
		}

		if (!isInMainMenu)
		{			
			if (Time.timeSinceLevelLoad > 900)		//about 15 min of race: restart the game.
			{
				SceneManager.LoadScene(Singleton.mainmenuScene);
			}

			return;
		}

	}

	private void OnCarInstantiated(ArcadeCarController car)
	{
		if(car.IsPlayer())
		{
			Debug.Log("Set test client controltype to AI");
            car.input.controlType = ControlType.AI;
			// Only the local player's car is switched to AI, and it needs a CarAIController
			// component on the same object.
			car.GetComponent<CarAIController>().SetBotDifficulty(1.0f);
		}
	}
}
