/*
 * Runs the lobby of a multiplayer custom race while IsCustomRace is set, which lasts from the
 * menu's begin event to the race controller's end event. Join, garage and settings events
 * republish the master's room settings, while kicks, disconnects and failed joins end the session
 * with a popup and a return to the join or create menu. In the main menu, Update un-readies a lone
 * player, counts down once a room of two or more is all ready, and then opens the room's scene as
 * a custom race.
 */
using UnityEngine;

public class CustomRaceHelper : MonoBehaviour {

	public static CustomRaceHelper Instance;

    public int StartGameWaitTime = 3;

    public bool IsCustomRace { get; private set;  }
    public float StartGameTimer { get; private set; }
    public float StartGameTimeLeft { get { return Mathf.Max(0, StartGameWaitTime - StartGameTimer); } }

    private bool botsCreated = false;
    private bool wasKicked = false;

    /// <summary>
    /// Only the first instance subscribes to the static events and becomes Instance; a later copy
    /// keeps no handlers.
    /// </summary>
    void Awake () {
		if (CustomRaceHelper.Instance == null) {
			CustomRaceHelper.Instance = this;

			//Multiplayer Custom Race
			MultiplayerHelper.OnDisconnected += OnDisconnect;
			MultiplayerHelper.OnJoinedRoom += OnJoinedRoom;
			MultiplayerHelper.OnKickedFromRoom += OnKicked;
            MultiplayerHelper.OnJoinRoomFailed += OnFailedToJoinRoom;
			RoomCreateController.OnSettingsClosed += OnSettingsClosed;
			GarageController.OnGarageClosed += OnGarageClosed;
			MenuStateController.OnCustomRaceBegin += OnBegin;
			CustomRaceController.OnCustomRaceEnd += OnEnd;
		}
	}

	/// <summary>
	/// Unsubscribes unconditionally; removing a handler that this object never added leaves the
	/// event unchanged.
	/// </summary>
	void OnDestroy() {
        //Multiplayer Custom Race
        MultiplayerHelper.OnDisconnected -= OnDisconnect;
        MultiplayerHelper.OnJoinedRoom -= OnJoinedRoom;
		MultiplayerHelper.OnKickedFromRoom -= OnKicked;
		MultiplayerHelper.OnJoinRoomFailed -= OnFailedToJoinRoom;
		RoomCreateController.OnSettingsClosed -= OnSettingsClosed;
        GarageController.OnGarageClosed -= OnGarageClosed;
		MenuStateController.OnCustomRaceBegin -= OnBegin;
		CustomRaceController.OnCustomRaceEnd -= OnEnd;
    }

    /// <summary>
    /// Closing the garage or the settings returns to the lobby, so either one republishes the room
    /// settings.
    /// </summary>
    void OnGarageClosed() {
        if (!IsCustomRace) {
            return;
        }

		SetRoomSettings();
	}

	void OnSettingsClosed() {
		if (!IsCustomRace) {
			return;
		}

		SetRoomSettings();
	}

	/// <summary>
	/// Which popup shows depends on wasKicked, which OnKicked sets and OnJoinedRoom clears; outside
	/// the main menu the session ends without a popup.
	/// </summary>
	void OnDisconnect() {
        Debug.Log("custom race helper disconnect");
        if (!IsCustomRace) {
            return;
        }

        IsCustomRace = false;

        if (Utils.IsMainMenu()) {
            // Display error about being kicked.
            if (wasKicked) {
                OnError(I2.Loc.ScriptLocalization.Get("CANNOT_JOIN_ROOM_TITLE"), I2.Loc.ScriptLocalization.Get("CANNOT_JOIN_ROOM_REASON2"));
            } else {
                OnError("Disconnected", I2.Loc.ScriptLocalization.Get("CANNOT_JOIN_ROOM_REASON3"));
            }
        }
    }

	void OnJoinedRoom() {
		if (!IsCustomRace) {
			return;
		}

		wasKicked = false;
		SetRoomSettings();
	}

	void OnKicked() {
		if (!IsCustomRace) {
			return;
		}

		wasKicked = true;
	}

	void OnFailedToJoinRoom() {
        if (!IsCustomRace) {
            return;
        }

        IsCustomRace = false;

        OnError(I2.Loc.ScriptLocalization.Get("ERROR"), I2.Loc.ScriptLocalization.Get("JOIN_ROOM_FAILED"));
    }

    void Update() {
        if (!IsCustomRace) {
            return;
        }

        if (!Utils.IsMainMenu()) {
            return;
        }
        
        // Un-ready if alone.
		if (MultiplayerHelper.IsInRoom) {
			if (MyPlayer.Me.IsReadyForCustomRace) {
				if (GameRoom.CurrentRoom.Players.Count <= 1) {
					MyPlayer.Me.IsReadyForCustomRace = false;
				}
			}
		}

		// The countdown needs a room of at least two players who are all ready; with
		// StartGameWaitTime 3, the timer adds each frame's delta and the scene opens once 3
		// seconds have passed.
		if (GameRoom.CurrentRoom != null && GameRoom.CurrentRoom.IsAllReadyForCustomRace && GameRoom.CurrentRoom.Players.Count > 1) {
            StartGameTimer += Time.deltaTime;

            // Countdown
            if (StartGameTimeLeft <= 0) {
                // Game was set to start and everyone was ready for a few seconds.
				// Start the game.
                string sceneId = GameRoom.CurrentRoom.Metadata.GetString("scene");
                // An empty scene entry means no track was set, so the player sees an error and is
                // disconnected.
                if (string.IsNullOrEmpty(sceneId)) {
                    Debug.LogError("CustomRace: cannot open empty scene. Disconnect.");
                    this.OnError("Error", "Level not found");
                    MultiplayerHelper.Disconnect();
                } else {
                    GameManager.Multiplayer(GameManager.RaceType.CUSTOMRACE, sceneId);
                }
            }
        } else {
            // Any other state resets the timer, so a player who un-readies or leaves restarts the
            // full wait.
            botsCreated = false;
            StartGameTimer = 0;

            // Send room settings to server if room settings update is needed: a closed room, or a
            // new room without its track yet.
            if (MultiplayerHelper.IsInRoom && MyPlayer.Me.IsMaster && (!GameRoom.CurrentRoom.IsOpen || !GameRoom.CurrentRoom.Metadata.ContainsKey("scene"))) {
                SetRoomSettings();
            }
        }
    }

    void OnError(string title, string content) {
        PopupController.Instance.ShowPlainText(title, content, null, true, true);
        MenuStateController.Instance.OpenMenu(MenuState.JOIN_CREATE);
    }

    /// <summary>
    /// botsCreated keeps CreateCustomRaceBots to a single call until Update's reset branch clears
    /// the flag.
    /// </summary>
    private void CreateBots() {
        if (!botsCreated) {
            botsCreated = true;
            MultiplayerHelper.CreateCustomRaceBots();
        }
    }

    /// <summary>
    /// Only the master writes the room's name, size, visibility and metadata; every caller that is
    /// in a room, master or not, reports the room ID to CMPShareLoginReceive.
    /// </summary>
    private void SetRoomSettings() {
		if (GameRoom.CurrentRoom != null && MyPlayer.Me.IsMaster) {
			Debug.Log("Set room settings");
			GameRoom.CurrentRoom.FriendlyName = MyPlayer.Me.Username + "'s room";
			GameRoom.CurrentRoom.MaxPlayers = SettingsManager.GetInt("customRaceMaxPlayers");
			GameRoom.CurrentRoom.IsVisible = true;
			GameRoom.CurrentRoom.IsOpen = true;

			// serialize level and settings as metadata
			GameRoom.CurrentRoom.SetMetadataItem("scene", LevelManager.Instance.GetSelectedLevel().SceneName);
			GameRoom.CurrentRoom.SetMetadataItem("isRandom", LevelManager.Instance.IsSelectedLevelRandom);
			GameRoom.CurrentRoom.SetMetadataItem("laps", SettingsManager.GetInt("customRaceLapCount"));
			GameRoom.CurrentRoom.SetMetadataItem("password", CloudPlayerPrefs.Instance.GetString("roomPassword", string.Empty).ToString());
		}

		if(GameRoom.CurrentRoom != null)
		{
			CMPShareLoginReceive.Instance.HadJoinRoom(GameRoom.CurrentRoom.ID);
		}
	}

	void OnEnd() {
		IsCustomRace = false;
	}

	void OnBegin() {
		IsCustomRace = true;
	}
}
