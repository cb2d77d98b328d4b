using System;
using UnityEngine;

/// <summary>
/// The race of the loaded track: a countdown, then STARTED until the player's car finishes its
/// last lap, then FINISHED. Every car passing its last lap raises OnPlayerFinished with the race
/// time.
/// </summary>
public class Race : MonoBehaviour
{
    public enum State
    {
        NOT_STARTED,
        STARTED,
        FINISHED
    }

    public static Race Instance;

    public static event Action<float> OnCountdownStart;
    public static event Action OnRaceStart;
    public static event Action OnRaceEnd;
    public static event Action OnResetGame;
    public static event Action<ArcadeCarController, float> OnPlayerFinished;

    public float countdownTime = 3f;

    public State RaceState { get; private set; }

    /// <summary>Seconds since the start.</summary>
    public float Timer { get; private set; }

    public float ProcessTimer
    {
        get { return Timer; }
    }

    /// <summary>Boosts the player used this race.</summary>
    public int NitroUsage;

    /// <summary>Boost meter the player collected (one charge is 0.33).</summary>
    public float FloatNitroCollection;

    private float countdown = -1f;

    void Awake()
    {
        Instance = this;
        RaceState = State.NOT_STARTED;
        LapCheck.OnFinishedLap += OnFinishedLap;
        PauseMenu.OnRestart += ResetGame;
    }

    void OnDestroy()
    {
        LapCheck.OnFinishedLap -= OnFinishedLap;
        PauseMenu.OnRestart -= ResetGame;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    void Start()
    {
        StartCountdown();
    }

    public void StartCountdown()
    {
        countdown = countdownTime;
        if (OnCountdownStart != null)
        {
            OnCountdownStart(countdownTime);
        }
    }

    void Update()
    {
        if (countdown >= 0f)
        {
            countdown -= Time.deltaTime;
            if (countdown < 0f)
            {
                StartRace();
            }
        }
        else if (RaceState == State.STARTED)
        {
            Timer += Time.deltaTime;
        }
    }

    private void StartRace()
    {
        RaceState = State.STARTED;
        Timer = 0f;
        NitroUsage = 0;
        FloatNitroCollection = 0f;
        if (OnRaceStart != null)
        {
            OnRaceStart();
        }
    }

    /// <summary>LapCheck raises this before counting the lap, so CurrentLap is the lap just done.</summary>
    private void OnFinishedLap(LapCheck lap)
    {
        if (RaceState != State.STARTED || lap.car == null || lap.CurrentLap < GameManager.Instance.Settings.LapCount)
        {
            return;
        }
        if (OnPlayerFinished != null)
        {
            OnPlayerFinished(lap.car, ProcessTimer);
        }
        if (lap.car.IsPlayer())
        {
            FinishRace();
        }
    }

    public void FinishRace()
    {
        if (RaceState == State.FINISHED)
        {
            return;
        }
        RaceState = State.FINISHED;
        if (OnRaceEnd != null)
        {
            OnRaceEnd();
        }
    }

    /// <summary>Back to the grid: NOT_STARTED, OnResetGame, and a new countdown.</summary>
    public void ResetGame()
    {
        RaceState = State.NOT_STARTED;
        Timer = 0f;
        if (OnResetGame != null)
        {
            OnResetGame();
        }
        StartCountdown();
    }
}
