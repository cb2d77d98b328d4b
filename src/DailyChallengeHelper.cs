/*
 * Holds the server's current daily challenge. After a successful login, Fetch asks the Backend for
 * it, parses the car, track, laps, target time and expiry into properties, and raises
 * OnFetchCompleted. Update refetches after expiry and ends a daily challenge race at the target
 * time; a finish within the target goes to the economy, and a rank change across a configured
 * limit also triggers a refetch.
 */
using UnityEngine;

using SimpleJson;

public class DailyChallengeHelper : MonoBehaviour {

	public static DailyChallengeHelper Instance;

	public static event System.Action OnFetchCompleted;

	bool isFetching = false;
	public bool FetchCompleted { get; private set; }

	public bool IsDailyChallenge { get { return GameManager.Instance.Settings.raceType == GameManager.RaceType.DAILYCHALLENGE; } }
	public int ID { get; private set; }
	public string CarName { get; private set; }
	public CarProperties.Values CarUpgrades { get; private set; }
	public string LevelName { get; private set; }
	public int Laps { get; private set; }
	public float TargetTime { get; private set; }
	public System.DateTime EndsOn { get; private set; }
	public bool HasCompleted { get; private set; }

	public int SecondsLeft {
		get {
			// Whole seconds until EndsOn, truncated toward zero and negative once it has passed;
			// 90.7 seconds left reads 90.
			return (int) (this.EndsOn - System.DateTime.Now).TotalSeconds;
		}
	}

	void Awake() {
		if (DailyChallengeHelper.Instance == null) {
			DailyChallengeHelper.Instance = this;

			Race.OnPlayerFinished += this.OnPlayerFinished;
			
			Backend.OnLogin += this.OnLogin;
			RankSystem.OnRankUpdate += this.OnRankUpdate;
		}
	}

	void OnDestroy() {
		Race.OnPlayerFinished -= this.OnPlayerFinished;

		Backend.OnLogin -= this.OnLogin;
		RankSystem.OnRankUpdate -= this.OnRankUpdate;
	}

	void OnLogin(bool success) {
		if (success) {
			this.Fetch();
		}
	}

	public void Fetch() {
		Debug.Log("Fetch daily challenge");
		// Calls made while a request is pending are dropped; the callback clears the flag before
		// anything else.
		if (!isFetching) {
			isFetching = true;

			Debug.Log("Fetching daily challenge");
			Backend.Instance.GetDailyChallenge(json => {
				this.isFetching = false;

				if (json.success) {
					this.FetchCompleted = true;

					// Parse daily challenge
					JsonObject data = json.json.GetJson("challenge");

					JsonObject carObject = data.GetJson("car");
					this.ID = data.GetInt("id");
					this.CarName = carObject.GetString("car");
					// Upgrades arrive as base64 text and are decoded before being deserialised.
					this.CarUpgrades = CarProperties.Values.DeSerialize(System.Convert.FromBase64String(carObject.GetString("upgrades")));
					this.LevelName = data.GetString("track");
					this.TargetTime = data.GetFloat("timetarget");
					this.Laps = data.GetInt("laps");

					this.HasCompleted = data.GetBool("isCompleted");

					// A null timeleft is treated as one full day from now.
					if (data.IsNull("timeleft")) {
						this.EndsOn = System.DateTime.Now.AddDays(1);
					} else {
						int timeleft = data.GetInt("timeleft");
						this.EndsOn = System.DateTime.Now.AddSeconds(timeleft);
					}

					if (OnFetchCompleted != null) {
						OnFetchCompleted();
					}

				} else if (Backend.AccountStates != AccountState.InUse) {
					// If Account is in use state - do not retry, because it will cause socket connection loop.
					this.Invoke("Fetch", 1);
				}
			});
		}
	}

	private void OnPlayerFinished(ArcadeCarController car, float totalTime) {
		// A finish is reported only while HasCompleted is false and the time is at or under the
		// target, so 59.8 against 60 qualifies; this handler never changes HasCompleted.
		if (IsDailyChallenge && !HasCompleted && totalTime <= TargetTime) {
			EconomyHelper.DailyChallenge(totalTime, result => {
				if (!result.success) {
					UnityEngine.Debug.LogError("Daily challenge economy failed");
				}
			});
		}
	}

	public void OpenGame() {
		if (this.FetchCompleted) {
			GameManager.DailyChallenge();
		}
	}

	/// <summary>
	/// With no GameManager it watches for expiry; inside a started daily challenge race it watches
	/// the player's lap time.
	/// </summary>
	void Update() {
		if (FetchCompleted) {
			if (GameManager.Instance == null) {
				if (SecondsLeft <= 0) {
					// Once per expiry: a failed refetch is retried (or not) by Fetch itself.
					this.FetchCompleted = false;
					this.Fetch();
				}
			} else if (IsDailyChallenge && Race.Instance.RaceState == Race.State.STARTED) {
				// Check time
				if (IsTimelimitExceeded(GameManager.Instance.PlayerCar)) {
					Race.Instance.FinishRace();
				}
			}
		}
	}

	public bool IsTimelimitExceeded(ArcadeCarController car) {
		// Uses >=, so reaching the target exactly ends the race, while OnPlayerFinished's <= still
		// accepts that finish.
		return IsDailyChallenge && car.lapCheck.TotalTime >= TargetTime;
	}

	public void SetCompleted(bool completed) {
		this.HasCompleted = completed;
	}

	public void OnRankUpdate(int delta) {
		// Get old rank
		int oldRank = MyPlayer.Me.Rank - delta;
		int currentRank = MyPlayer.Me.Rank;

		System.Collections.Generic.List<CodeStage.AntiCheat.ObscuredTypes.ObscuredInt> limits = CloudPlayerPrefs.SharedInstance.GetIntList("dailyChallengeLimits");

		// Check limits
		for (int i = 1; i < limits.Count; i++) {
			int limit = (int)limits[i];

			if ((oldRank < limit && currentRank >= limit) || (oldRank >= limit && currentRank < limit)) {
				UnityEngine.Debug.Log("Fetching new daily challenge because rank changed.");
				this.Fetch();
				break;
			}
		}
	}
}
