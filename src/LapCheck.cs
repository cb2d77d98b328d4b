/*
 * Tracks one car's progress through the ordered checkpoint list in SceneReferences during a race.
 * NextCheckpoint is the index expected next and LatestCheckpoint is the last one passed. Index 0
 * is the start/finish, and reaching it right after the last checkpoint counts a lap. Race events
 * reset this state at start or reset and store the final time on finish. For a local, non-ghost
 * car, triggers raise OnCheckpoint and OnFinishedLap, and a wrong checkpoint resets the car and
 * raises OnMissedCheckpoint. Other cars go through HandleOtherPlayerLap instead, which counts laps
 * only.
 */
using UnityEngine;
using System;

public class LapCheck : MonoBehaviour
{
    public static event Action<LapCheck> OnFinishedLap;
    public static event Action<LapCheck, Checkpoint> OnCheckpoint;
    public static event Action<LapCheck> OnMissedCheckpoint;

    /// <summary>
    /// Stays 0 until OnPlayerFinished or the setter stores a time. From then on TotalTime returns
    /// it instead of the live race timer.
    /// </summary>
    private float totalTime;

    public ArcadeCarController car { get; private set; }

    public int CurrentLap { get; private set; }
    /// <summary>
    /// Only HandleOtherPlayerLap reads this, to tell whether CurrentLap was raised by SetLap before
    /// the car reached checkpoint 0.
    /// </summary>
    public int LastLap { get; private set; }

    public Checkpoint LatestCheckpoint { get; private set; }

    /// <summary>
    /// When set, the next listed checkpoint the car touches re-syncs NextCheckpoint to it instead
    /// of being judged as missed. It is cleared after that one use.
    /// </summary>
    public bool allowNextMissedCheckpoint = false;

    public float TotalTime {
        get {
            // car finished the race set total time to it's final time
            if (totalTime > 0)
                return totalTime;

            return Race.Instance.ProcessTimer;
        }

        set {
            totalTime = value;
        }
    }

    /// <summary>
    /// Holds 0 until a race start or reset sets it to 1. It wraps back to 0 after the last index.
    /// </summary>
    public int NextCheckpoint { get; private set; }

    // returns true if ai is ghost or player is other player's ghost
    public bool DisableEvents {
        get {
            // Evaluates to true when there is no car, when the car is not local, or when it is a
            // ghost.
            return car == null || !car.IsLocal() || car.IsGhost();
        }
    }

    /// <summary>
    /// Start sets the lap counters but not NextCheckpoint, which waits for OnRaceStart or
    /// OnResetGame. The subscriptions are removed in OnDestroy.
    /// </summary>
    void Start()
    {
        CurrentLap = 1;
        LastLap = 1;
        car = GetComponent<ArcadeCarController>();

        Race.OnRaceStart += OnRaceStart;
        Race.OnPlayerFinished += OnPlayerFinished;
        Race.OnResetGame += OnResetGame;
    }

    private void OnResetGame()
    {
        NextCheckpoint = 1;
        CurrentLap = 1;
        LastLap = 1;
        // Requires a non-empty checkpoint list.
        LatestCheckpoint = SceneReferences.Instance.Checkpoints[0];
    }

    private void OnPlayerFinished(ArcadeCarController car, float time)
    {
        // Finish times of other cars are ignored.
        if (car == this.car)
            totalTime = time;
    }    
    
    void OnDestroy()
    {
        Race.OnRaceStart -= OnRaceStart;
        Race.OnPlayerFinished -= OnPlayerFinished;
        Race.OnResetGame -= OnResetGame;
    }

    private void OnRaceStart()
    {
        NextCheckpoint = 1;
        CurrentLap = 1;
        LastLap = 1;
        LatestCheckpoint = SceneReferences.Instance.Checkpoints[0];
    }

    private void Checkpoint(int checkpoint, Checkpoint t)
    {
        LatestCheckpoint = t;

        if (OnCheckpoint != null && !DisableEvents)
            OnCheckpoint(this, t);
    }

    private void OnEndLap()
    {
        if (OnFinishedLap != null && !DisableEvents)
            OnFinishedLap(this);

        // The lap counter rises after the event, so listeners still see the lap that just ended.
        CurrentLap++;
    }

    public void OnTriggerEnter(Collider collider)
    {
        // Triggers are ignored unless the race state is STARTED.
        if(Race.Instance.RaceState != Race.State.STARTED)
            return;
            
        if(DisableEvents)
        {
            HandleOtherPlayerLap(collider);
            return;
        }
            
        Checkpoint checkpoint = collider.GetComponent<Checkpoint>();
        // A checkpoint that is not in the track's list (IndexOf -1) is ignored.
        if (checkpoint != null && SceneReferences.Instance.Checkpoints.Contains(checkpoint))
        {
            // missed checkpoint 
            if (allowNextMissedCheckpoint)
            {
                // the for loop missed this checkpoint add it and calculate the position race process with this
                allowNextMissedCheckpoint = false;
                // Example: the car touches index 3, so NextCheckpoint becomes 3 and
                // LatestCheckpoint becomes index 2. The match below then succeeds. For index 0,
                // the previous index wraps to Count-1, so the lap-completion branch runs.
                NextCheckpoint = SceneReferences.Instance.Checkpoints.IndexOf(checkpoint);
                int prevCheckpoint = NextCheckpoint - 1;
                if(prevCheckpoint < 0)
                    prevCheckpoint = SceneReferences.Instance.Checkpoints.Count - 1;
                
                LatestCheckpoint = SceneReferences.Instance.Checkpoints[prevCheckpoint];
            }

            if (checkpoint == SceneReferences.Instance.Checkpoints[NextCheckpoint])
            {
                // Checkpoint 0 counts a lap only when the last checkpoint came just before it.
                // Otherwise LatestCheckpoint stays as it was, yet NextCheckpoint still moves on to
                // 1.
                if (NextCheckpoint == 0)
                {
                    if (LatestCheckpoint == SceneReferences.Instance.Checkpoints[SceneReferences.Instance.Checkpoints.Count - 1])
                    {
                        Checkpoint(SceneReferences.Instance.Checkpoints.Count - 1, checkpoint);

                        OnEndLap();
                    }
                }
                else
                {
                    Checkpoint(NextCheckpoint - 1, checkpoint);
                }

                // Example with 5 checkpoints: after index 4 is matched, NextCheckpoint wraps to 0.
                NextCheckpoint++;
                if (NextCheckpoint >= SceneReferences.Instance.Checkpoints.Count)
                {
                    NextCheckpoint = 0;
                }
            }
            else
            {
                // Touching the checkpoint already recorded as latest does nothing. Any other
                // unexpected one counts as a miss.
                if (LatestCheckpoint != checkpoint)
                {
                    // Both searches fall back to index 0 when the checkpoint is not found.
                    int startLastCheckPoint = 0;
                    for (int i = 0; i < SceneReferences.Instance.Checkpoints.Count; i++)
                    {
                        if (LatestCheckpoint == SceneReferences.Instance.Checkpoints[i])
                        {
                            startLastCheckPoint = i;
                            break;
                        }
                    }

                    int missedCheckpoint = 0;
                    for (int i = 0; i < SceneReferences.Instance.Checkpoints.Count; i++)
                    {
                        if (checkpoint == SceneReferences.Instance.Checkpoints[i])
                        {
                            missedCheckpoint = i;
                            break;
                        }
                    }

                    // This checks whether the touched checkpoint lies one or two steps behind the
                    // latest one. Example with Count 6, latest 1 and touched 5: i=2 gives -1,
                    // which becomes 5, so the checkpoint is flagged.
                    bool isInvalidCheckpoint = false;
                    for (int i = 1; i < 3; i++)
                    {
                        var lastCheckPoint = startLastCheckPoint - i;
                        if (lastCheckPoint < 0)
                        {
                            lastCheckPoint = SceneReferences.Instance.Checkpoints.Count + lastCheckPoint;
                        }

                        if (lastCheckPoint % SceneReferences.Instance.Checkpoints.Count == missedCheckpoint)
                        {
                            isInvalidCheckpoint = true;
                            break;
                        }
                    }

                    // If the touched checkpoint is not behind, the reset target moves one past the
                    // latest. Example with Count 6, latest 2 and touched 4: the target is 3. From
                    // latest 5, the target becomes 6, wraps to 0, and is then set to 5.
                    if (!isInvalidCheckpoint)
                    {
                        startLastCheckPoint++;
                    }
                    if (startLastCheckPoint >= SceneReferences.Instance.Checkpoints.Count)
                    {
                        startLastCheckPoint %= SceneReferences.Instance.Checkpoints.Count;
                    }

                    if (!isInvalidCheckpoint && startLastCheckPoint == 0)
                    {
                        startLastCheckPoint = SceneReferences.Instance.Checkpoints.Count - 1;
                    }

                    if (LatestCheckpoint == SceneReferences.Instance.Checkpoints[SceneReferences.Instance.Checkpoints.Count - 1] && startLastCheckPoint == 0)
                        OnEndLap();

                    LatestCheckpoint = SceneReferences.Instance.Checkpoints[startLastCheckPoint];

                    // LatestCheckpoint is updated before the car's reset is requested.
                    car.ResetToCheckpoint(true);

                    if (OnMissedCheckpoint != null)
                        OnMissedCheckpoint(this);
                }
            }
        }
    }

    /// <summary>
    /// Runs for cars whose own events are disabled, and ghosts are skipped. The first trigger while
    /// NextCheckpoint is 1 only sets it to 0. After that, each pass over checkpoint 0 counts a lap.
    /// </summary>
    public void HandleOtherPlayerLap(Collider collider)
    {
        if (car == null)
            return;
        
        if(car.IsGhost())
            return;

        Checkpoint checkpoint = collider.GetComponent<Checkpoint>();

        if (NextCheckpoint == 1)
        {
            NextCheckpoint = 0;
        }
        else if (checkpoint == SceneReferences.Instance.Checkpoints[0])
        {
            // Example: SetLap(3) arrives while both counters are 2. The next pass sees 3 > 2 and
            // only sets LastLap to 3. Without SetLap, both counters go up by one.
            if (CurrentLap > LastLap)
            {
                // received checkpoint signal before lap ended
                LastLap = CurrentLap;
            }
            else
            {
                CurrentLap++;
                LastLap = CurrentLap;
            }
        }
    }

    public void SetLap(int lap)
    {
        // Only CurrentLap changes here. LastLap is left as it was, which lets HandleOtherPlayerLap
        // detect the early update.
        CurrentLap = lap;
    }
}
