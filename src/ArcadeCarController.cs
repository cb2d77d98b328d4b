/*
 * Simulates an arcade racing car on a Unity Rigidbody and tracks its race progress, nitro and
 * reset state. Each FixedUpdate first caches velocity and orientation in UpdateVelocity, then
 * averages per-tire surface data into trackParameters, and only after that applies acceleration,
 * sideways friction, drift detection, the speed cap, steering torque and angular damping; later
 * steps read the values the earlier ones wrote. Update finds the nearest spline point to compute
 * lap-wide progress, which CompareTo and the rubber-band scalar build on, and it fills and drains
 * the nitro tank. Remote multiplayer cars that do not use local data run a reduced physics path
 * without drift or reset checks. Sleep, WakeUp, ResetToCheckpoint and Reset move the car between
 * parked, respawned and running states.
 */
using System;
using System.Collections.Generic;
using SimpleJson;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Sorting a list of these cars with CompareTo puts the car with the most race progress first.
/// </summary>
public class ArcadeCarController : MonoBehaviour, IComparable<ArcadeCarController>
{
    /// <summary>
    /// IsLocal treats every type except MULTIPLAYER as local, and Sleep schedules an automatic
    /// wake-up for BOT, GHOST and PLAYER cars.
    /// </summary>
    public enum CarType
    {
        NONE,
        GHOST,
        BOT,
        PLAYER,
        MULTIPLAYER
    }

    /// <summary>
    /// model is the visual body that UpdateAngle tilts and SetAlpha hides; interpolateRoot carries
    /// the InterpolateController whose skip flag is set on every checkpoint reset.
    /// </summary>
    public Transform model;
    public Transform interpolateRoot;

    /// <summary>
    /// Code indexes tires[0] for materials and spawn height and tires[2] and tires[3] as the
    /// visibly steered wheels, and surface sums are divided by 4, so four tires are expected.
    /// </summary>
    public List<TireController> tires = new List<TireController>();

    public MyPlayer player;
    public CarProperties carProperties { get; private set; }
    public Rigidbody carRigidBody { get; protected set; }
    public LapCheck lapCheck { get; private set; }
    public CarInputController input { get; private set; }
    public GhostRecorder ghost { get; private set; }
    public MultiplayerCar multiplayerCar { get; private set; }
    /// <summary>
    /// When false, local cars have horizontal and angular velocity cleared each physics step.
    /// StartCar and WakeUp set it, while Sleep, an instant StopCar, or a soft stop that falls below
    /// 0.1 speed clear it.
    /// </summary>
    public bool engineRunning;
    /// <summary>
    /// Soft stop: LimitSpeed eases maxSpeed toward zero instead of rebuilding it, and acceleration
    /// and steering are skipped.
    /// </summary>
    private bool stopping;
    /// <summary>
    /// maxSpeed is the live horizontal speed cap that LimitSpeed rebuilds each step; maxSpeedTo is
    /// the base normal maximum, taken from the upgrade levels once in Start.
    /// </summary>
    private float maxSpeed;
    private float maxSpeedTo;
    private float groundTime;
    /// <summary>
    /// Seconds spent airborne; OnGroundUpdate reports it through OnLand on the first grounded step
    /// and then clears it.
    /// </summary>
    private float airTime;
    private bool drifting;
    /// <summary>
    /// A drift ends only after its end conditions have held for this many seconds in a row.
    /// </summary>
    private float driftTimerThreshold = 0.15f;
    private float driftTimer;
    public bool boosting;
    /// <summary>
    /// Nitro gained per second of drifting, before multipliers; Start replaces it with the
    /// upgrade-based value.
    /// </summary>
    private float boostPerSecond = 0.1f;
    /// <summary>
    /// Cost of one boost. StartBoost needs at least this much and sets the level where the boost
    /// stops to the current amount minus this.
    /// </summary>
    [Range(0f, 1f)] public float boostBar = 0.33f; //nitro collection
    /// <summary>
    /// Index of the closest point on the default spline. It is used as the search hint for the next
    /// lookup and is cleared when a lap finishes.
    /// </summary>
    public int lastSplineIndex { get; private set; }
    public CarType carType;
    public StoredCar storedCar;
    public bool isSleeping { get; private set; }
    /// <summary>
    /// All levels start at zero, and Start derives maxSpeedTo, base friction and nitro rate from
    /// whatever is stored here at that moment.
    /// </summary>
    public CarProperties.Values upgradeLevels { get; private set; }
    public CarAIController aiController { get; private set; }
    /// <summary>
    /// Spline points covered over all laps: (CurrentLap - 1) * point count + lastSplineIndex.
    /// </summary>
    private int raceProgress;
    /// <summary>
    /// Maps a normalized gap of 0..1 between cars to the rubber-band scalar returned by
    /// GetDistanceToFirstScalar.
    /// </summary>
    public AnimationCurve rubberbandCurve;
    /// <summary>
    /// Seconds below 2.5 horizontal speed before CheckReset respawns the car.
    /// </summary>
    public float stayStillToReset = 2;
    private float stayStillTimer = 0;
    /// <summary>
    /// Seconds spent more than 30 units from the spline with no tire on a track surface before
    /// CheckReset respawns the car.
    /// </summary>
    public float OffroadToReset = 2;
    /// <summary>
    /// Tank level at which the current boost ends. Nitro gained by drifting during a boost raises
    /// it, so that gain is kept.
    /// </summary>
    private float stopBoost = 0;
    private float offroadTimer;

    [Range(-100, 100)]
    public int ResetOffsetUnits = -50;

    /// <summary>
    /// Gaps are in world units (progress difference times the spline point interval). Gaps at or
    /// beyond the threshold evaluate the curve at 1, and gaps within the minimum give 0 when the
    /// minimum is applied.
    /// </summary>
    public int RubberBandThreshold = 200;
    public int RubberBandMinimum = 50;

    /// <summary>
    /// steeringInput is the target steering; FixedUpdate eases steering toward it, and Steer
    /// applies steering as yaw torque.
    /// </summary>
    [NonSerialized] public float steeringInput;
    [NonSerialized] public float steering;
    [NonSerialized] public CarShadow shadow;
    [NonSerialized] public List<TireMarkGenerator> TireMarkGenerators = new List<TireMarkGenerator>();
    [NonSerialized] public CarSoundController carSounds;

    /// <summary>
    /// Scales sideways grip: it eases back toward 1 while grounded and toward 0 while airborne.
    /// </summary>
    [NonSerialized] public float frictionMultiplier = 1f;
    /// <summary>
    /// sideWaysFrictionMult is the applied grip factor, and AngularDampen eases it toward
    /// sideWaysFrictionMultTo, which drift start and end change.
    /// </summary>
    [NonSerialized] public float sideWaysFrictionMult;
    [NonSerialized] public float sideWaysFrictionMultTo;

    /// <summary>
    /// Nitro tank level; the drift gain is capped at 1 in Update and boosting drains it at 0.3 per
    /// second.
    /// </summary>
    public float boostAmount;
    private Material modelMaterial;
    private Material tyreMaterial;
    private Color defaultColor;
    private Color defaultTyreColor;

    /// <summary>
    /// These cached values are refreshed by UpdateVelocity at the start of every physics step and
    /// read by the later steps in that step.
    /// </summary>
    private Vector3 velocityXZ = Vector3.zero;
    private Vector3 velocityXZNormalized = Vector3.zero;
    [HideInInspector] public Vector3 transformUp = Vector3.up;
    [HideInInspector] public Vector3 transformForward = Vector3.forward;
    [HideInInspector] public Vector3 transformRight = Vector3.right;

    [HideInInspector] public Vector3 velocity = Vector3.zero;
    [HideInInspector] public float velocityMagnitude = 0;
    private float velocityMagnitudeXZ;
    private float sidewaysSpeed;

    // renderer angle
    private float modelAngle;

    private float oldBoostAmount = -1;
    /// <summary>
    /// Weight of the rubber-band scalar in nitro collection; Start reloads it from CloudPlayerPrefs
    /// with a default of 1.3.
    /// </summary>
    private float _nitroCompensate = 1.3f;
    /// <summary>
    /// Blend factor from CarProperties.GetOffroad that pulls off-road surface speed and
    /// acceleration toward the OffroadTrackType values.
    /// </summary>
    private float offroadValue;

    public static event Action<ArcadeCarController> OnResetToRoad;
    public event Action OnBoostStart;
    public event Action OnBoostEnd;
    public event Action<float> OnLand;
    public event Action OnLiftedFromGround;
    public event Action OnDriftStarted;
    public event Action OnDriftEnded;

    /// <summary>
    /// Starts at 10 so no label countdown runs until StartCar or SetName sets it to 0. Update then
    /// hides the label once it reaches 3.
    /// </summary>
    private float nameTimer = 10;
    /// <summary>
    /// Lets SetToStartPosition place the car only once until Reset clears the flag.
    /// </summary>
    private bool startPositionSet = false;

    private CarEffectsController carEffects;
    [HideInInspector] public MeshRenderer[] carRenderers;
    [HideInInspector] public string textureName;

    /// <summary>
    /// This is the model's local Z Euler angle, which Unity reports in the 0..360 range, so a small
    /// tilt one way reads near 360.
    /// </summary>
    public float GetModelAngle()
    {
        return modelAngle;
    }

    public bool IsAlphaHidden()
    {
        return alphaHidden;
    }

    /// <summary>
    /// An alpha of 0.01 or less hides the sound, name label, model and tires once, and any higher
    /// alpha shows them again. Colors are rescaled on every call from the stored defaults, so
    /// repeated calls do not compound.
    /// </summary>
    public void SetAlpha(float a)
    {
        if (a <= 0.01f)
        {
            if (!alphaHidden)
            {
                carSounds.gameObject.SetActive(false);
                multiplayerCar.playerName.SetActive(false);
                model.gameObject.SetActive(false);
                for (int i = 0; i < tires.Count; i++)
                {
                    tires[i].gameObject.SetActive(false);
                }

                alphaHidden = true;
                // Ending tire marks when the car is hidden keeps trails from continuing under an
                // invisible car.
                carEffects.EndTireMarks();
            }
        }
        else if (alphaHidden)
        {
            carSounds.gameObject.SetActive(true);
            multiplayerCar.playerName.SetActive(true);
            model.gameObject.SetActive(true);
            for (int i = 0; i < tires.Count; i++)
            {
                tires[i].gameObject.SetActive(true);
            }

            alphaHidden = false;
        }

        // Materials are only stored by InitMaterials for non-view-only playback ghosts; for other
        // cars both are null and only the label and effects fade.
        if (modelMaterial != null)
        {
            modelMaterial.SetColor("_Color",
                new Color(defaultColor.r, defaultColor.g, defaultColor.b, defaultColor.a * a));
        }

        if (tyreMaterial != null)
        {
            tyreMaterial.SetColor("_Color",
                new Color(defaultTyreColor.r, defaultTyreColor.g, defaultTyreColor.b, defaultTyreColor.a * a));
        }

        multiplayerCar.playerName.SetAlpha(a);
        // Effects fade to 37% of the car's alpha.
        carEffects.SetAlpha(a * 0.37f);
    }

    private bool alphaHidden;
    private bool physicsInited = false;
    public float distanceToPlayer = 0;
    private float frictionMult = 1;

    /// <summary>
    /// Fraction of the lap covered, from the spline index: with 101 points, index 50 gives 50 / 100
    /// = 0.5.
    /// </summary>
    public float GetRoadT(bool recalculate = false)
    {
        return lastSplineIndex / (float) (SceneReferences.Instance.DefaultSpline.RealPoints.Count - 1);
    }

    /// <summary>
    /// Caches sibling components and subscribes to static events. OnDestroy removes the same four
    /// handlers, and the two lists must stay paired so a destroyed car is not left in the static
    /// events.
    /// </summary>
    public void Awake()
    {
        carProperties = GetComponent<CarProperties>();
        carRigidBody = GetComponent<Rigidbody>();
        input = GetComponent<CarInputController>();
        ghost = GetComponent<GhostRecorder>();
        lapCheck = GetComponent<LapCheck>();
        multiplayerCar = GetComponent<MultiplayerCar>();
        carEffects = GetComponent<CarEffectsController>();
        aiController = GetComponent<CarAIController>();

        //only for upgrade values when changing cars
        upgradeLevels = new CarProperties.Values();
        upgradeLevels.acceleration = 0;
        upgradeLevels.normalMaxSpeed = 0;
        upgradeLevels.boostMaxSpeed = 0;
        upgradeLevels.turnSpeed = 0;
        upgradeLevels.normalfriction = 0;
        upgradeLevels.driftFriction = 0;
        upgradeLevels.boostPerSecond = 0;

        Race.OnRaceEnd += OnRaceEnd;
        Race.OnPlayerFinished += OnPlayerFinished;
        LapCheck.OnFinishedLap += OnFinishedLap;
        UI.OnSwitchPlayMode += SwitchPlayMode;

        Random.Range(0, 2);
    }

    /// <summary>
    /// Clearing the index on a finished lap restarts the nearest-point search at the start of the
    /// spline for the new lap.
    /// </summary>
    private void OnFinishedLap(LapCheck lapcheck)
    {
        if (lapcheck.car == this)
        {
            lastSplineIndex = 0;
        }
    }

    /// <summary>
    /// When the local car finishes, control passes to the AI so it keeps driving.
    /// </summary>
    private void OnPlayerFinished(ArcadeCarController car, float totalTime)
    {
        if (car == this)
        {
            if (car.IsLocal())
            {
                SwitchToAI();
            }
        }
    }

    /// <summary>
    /// Both the renderer visibility helper and the alpha state must agree; this gates the cosmetic
    /// wheel turn and model tilt.
    /// </summary>
    public bool IsVisible()
    {
        return carEffects.visibilityHelper.IsVisible() && !alphaHidden;
    }

    /// <summary>
    /// The shadow and tire mark objects are destroyed explicitly along with the car; null entries
    /// are skipped.
    /// </summary>
    private void OnDestroy()
    {
        Debug.Log("Destroyed car: " + name);

        Race.OnRaceEnd -= OnRaceEnd;
        Race.OnPlayerFinished -= OnPlayerFinished;
        LapCheck.OnFinishedLap -= OnFinishedLap;
        UI.OnSwitchPlayMode -= SwitchPlayMode;

        if (shadow != null)
        {
            Destroy(shadow.gameObject);
        }

        for (int i = 0; i < TireMarkGenerators.Count; i++)
        {
            if (TireMarkGenerators[i] != null)
            {
                Destroy(TireMarkGenerators[i].gameObject);
            }
        }
    }

    private void OnRaceEnd()
    {
        if (IsLocal() && input.controlType != ControlType.AI)
        {
            SwitchToAI();
        }
    }

    /// <summary>
    /// Only playback ghosts that are not view-only get translucent shared materials. The fixed
    /// color has alpha 160 of 255 (about 0.63), which SetAlpha then scales.
    /// </summary>
    public void InitMaterials()
    {
        if (ghost.mode == GhostRecorder.GhostMode.Playback && !ghost.viewOnly)
        {
            modelMaterial = model.GetComponentInChildren<MeshRenderer>().sharedMaterial;
            tyreMaterial = tires[0].GetComponentInChildren<MeshRenderer>().sharedMaterial;
            defaultColor = new Color32(99, 235, 255, 160);
            defaultTyreColor = new Color32(99, 235, 255, 160);
        }
    }

    /// <summary>
    /// A MULTIPLAYER car is local only when its player is local, so player must be set for that
    /// type.
    /// </summary>
    public bool IsLocal()
    {
        return carType != CarType.MULTIPLAYER || player.IsLocal;
    }

    public bool IsPlayer()
    {
        return carType == CarType.PLAYER;
    }

    public bool IsGhost()
    {
        return carType == CarType.GHOST;
    }

    public bool IsBot()
    {
        return carType == CarType.BOT;
    }

    /// <summary>
    /// This also recomputes offroadValue. maxSpeedTo and boostPerSecond come from upgradeLevels
    /// only in Start, so a later call leaves those two unchanged, while methods that call the
    /// carProperties getters use the new levels at once.
    /// </summary>
    public void SetUpgrades(CarProperties.Values values)
    {
        upgradeLevels = values;
        offroadValue = carProperties.GetOffroad(upgradeLevels.offroad);

        Debug.Log("Upgrades set for " + name);
        Debug.Log(values.ToString());
    }

    /// <summary>
    /// The physicsInited flag limits Start to a single InitPhysics call, while OnEnable calls it on
    /// every enable.
    /// </summary>
    private void Start()
    {
        _nitroCompensate = CloudPlayerPrefs.SharedInstance.GetFloat("nitroCompensate", 1.3f);

        maxSpeedTo = carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed);
        maxSpeed = maxSpeedTo;

        sideWaysFrictionMultTo = carProperties.GetNormalFriction(upgradeLevels.normalfriction);

        boostPerSecond = carProperties.GetBoostPerSecond(upgradeLevels.boostPerSecond);

        if (!physicsInited)
        {
            physicsInited = true;
            InitPhysics();
        }
    }

    /// <summary>
    /// The shadow and tire mark objects are switched on and off with the car, and entries that were
    /// destroyed are skipped.
    /// </summary>
    private void OnDisable()
    {
        if (shadow != null)
        {
            shadow.gameObject.SetActive(false);
        }

        for (int i = 0; i < TireMarkGenerators.Count; i++)
        {
            if (TireMarkGenerators[i] != null)
            {
                TireMarkGenerators[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Re-initializing physics on enable brings a re-enabled car back at rest with steering and
    /// friction state cleared.
    /// </summary>
    private void OnEnable()
    {
        InitPhysics();

        if (shadow != null)
        {
            shadow.gameObject.SetActive(true);
        }

        for (int i = 0; i < TireMarkGenerators.Count; i++)
        {
            if (TireMarkGenerators[i] != null)
            {
                TireMarkGenerators[i].gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Lowering the center of mass by 1.2 units and setting a fixed inertia tensor make the
    /// rotational response independent of collider shape and less prone to rolling. ResetPhysics
    /// then clears motion.
    /// </summary>
    public void InitPhysics()
    {
        carRigidBody.ResetCenterOfMass();
        carRigidBody.centerOfMass += new Vector3(0, -1.2f, 0);
        carRigidBody.inertiaTensor = new Vector3(14.3f, 20.8f, 8.5f);

        ResetPhysics();
    }

    /// <summary>
    /// The gap is (target progress - own progress) * PointInterval, which is positive when the
    /// target is ahead. Example with minimum 50 and threshold 200: a gap of 125 evaluates the curve
    /// at (125-50)/150 = 0.5, and a gap of -30 returns 0. Without the minimum, a gap of 100
    /// evaluates the curve at 0.5. The result takes the gap's sign and is 0 for itself or when
    /// there are no cars.
    /// </summary>
    private float GetDistanceToFirstScalar(ArcadeCarController targetCar, bool useMinimum)
    {
        if (GameManager.Instance.Cars.Count > 0)
        {
            if (targetCar != this)
            {
                float distance = (targetCar.GetRaceProgress() - GetRaceProgress()) *
                                 SceneReferences.Instance.DefaultSpline.PointInterval;
                int minimum = useMinimum ? RubberBandMinimum : 0;
                //reset distance if close enough
                if (useMinimum && Mathf.Abs(distance) <= RubberBandMinimum)
                {
                    return 0;
                }

                float rest = RubberBandThreshold - minimum;
                return
                    rubberbandCurve.Evaluate(Mathf.Clamp01((Mathf.Abs(distance) - minimum) / rest)) * Mathf.Sign(distance);
            }
        }

        return 0;
    }

    /// <summary>
    /// Toggles only the player's car between AI and touch control.
    /// </summary>
    private void SwitchPlayMode()
    {
        if (IsPlayer())
        {
            if (input.controlType != ControlType.AI)
            {
                SwitchToAI();
            }
            else
            {
                SwitchToHand();
            }
        }
    }

    /// <summary>
    /// CheckSpline runs for remote cars too, so their progress and ordering stay current; nitro and
    /// the name label are handled only for local cars.
    /// </summary>
    private void Update()
    {
        CheckSpline();

        if (!IsLocal())
        {
            return;
        }

        // After 3 seconds of running, the name label is hidden for PLAYER and NONE cars; ghosts,
        // bots and multiplayer cars keep theirs.
        if (engineRunning && nameTimer < 3)
        {
            nameTimer += Time.deltaTime;
            if (nameTimer >= 3)
            {
                if (carType != CarType.GHOST && carType != CarType.MULTIPLAYER && carType != CarType.BOT)
                {
                    GetComponent<MultiplayerCar>().playerName.SetActive(false);
                }
            }
        }

        // Nitro is gained only while drifting. Except for bots on a cup track and playback ghosts,
        // the gain is scaled by 1 + scalar * _nitroCompensate measured against the first car in
        // the list. Example: scalar 0.4 and compensate 1.3 give 1.52, and a bot then multiplies
        // that by 1.1 for 1.672.
        if (drifting)
        {
            float collectionMultiplier = 1;
            if (!IsBot() || GameManager.currentCupTrack == null)
            {
                if (ghost.mode != GhostRecorder.GhostMode.Playback)
                {
                    if (GameManager.Instance.Cars.Count > 0)
                    {
                        collectionMultiplier += GetDistanceToFirstScalar(GameManager.Instance.Cars[0], false) * _nitroCompensate;
                    }
                }
            }

            if (IsBot())
            {
                collectionMultiplier *= 1.1f;
            }

            // The increment is computed before the tank is capped, so the collection counter sees
            // the raw gain.
            float addAmount = Time.deltaTime * boostPerSecond * collectionMultiplier;
            boostAmount += addAmount;
            CalculateNitroCollection(boosting, addAmount);

            if (boostAmount >= 1f)
            {
                boostAmount = 1f;
            }

            // Gains made during a boost raise the stop level, so the boost still spends only the
            // boostBar amount it started with.
            if (boosting)
            {
                stopBoost += addAmount;
            }
        }

        // Drains 0.3 per second. Example: a tank of 0.8 with boostBar 0.33 sets the stop level to
        // 0.47, so with no drifting the boost ends after 1.1 seconds.
        if (boosting)
        {
            boostAmount -= Time.deltaTime * 0.3f;

            if (boostAmount <= stopBoost)
            {
                boostAmount = stopBoost;
                EndBoost();
            }
        }
    }

    /// <summary>
    /// Adds drift gains to Race.Instance.FloatNitroCollection only for the own player's car while
    /// the race and the player are unfinished. During a boost the kept stop level is tested, and
    /// gains that would reach a full tank are not counted.
    /// </summary>
    void CalculateNitroCollection(bool boosting, float addAmount)
    {
        if (this.player == null || !this.player.IsMe)
        {
            return;
        }

        if (Race.Instance.RaceState == Race.State.FINISHED ||
            MyPlayer.Me.IsFinished)
        {
            return; //no more counters
        }


        float newBoost = boosting ? stopBoost : boostAmount;
        if (Mathf.Abs(oldBoostAmount - newBoost) < 0.00001f)
        {
            return;
        }

        if (newBoost + addAmount < 1f)
        {
            Race.Instance.FloatNitroCollection += addAmount;
        }
    }

    /// <summary>
    /// The search window is ceil(100 / PointInterval) points around the last index, about 100 units
    /// of spline; an interval of 4 gives 25 points. Example: lap 2, 500 points and index 120 give
    /// progress 620.
    /// </summary>
    private void CheckSpline()
    {
        var spline = SceneReferences.Instance.DefaultSpline;
        var splinePoints = Mathf.CeilToInt(100f / spline.PointInterval);
        lastSplineIndex = spline.GetClosestIndex(transform.position, lastSplineIndex, splinePoints);
        raceProgress = (lapCheck.CurrentLap - 1) * SceneReferences.Instance.DefaultSpline.RealPoints.Count +
                       lastSplineIndex;
    }

    /// <summary>
    /// A landing is reported on the first grounded step after any air time. The steered wheels turn
    /// toward the slip angle, and faster while drifting, and grip recovers toward 1 at a rate of
    /// fixedDeltaTime per step.
    /// </summary>
    public void OnGroundUpdate()
    {
        if (airTime > 0)
        {
            OnCarLanded();
            airTime = 0;
        }

        CheckTires();

        if (IsVisible())
        {
            float turnLerp = Time.fixedDeltaTime * 3;
            if (drifting)
            {
                turnLerp = Time.fixedDeltaTime * 5;
            }

            float maxAngle = 45;
            float steeringAngle = Mathf.Clamp(GetSteeringAngle(), -maxAngle, maxAngle);
            tires[2].SetTireTurnAngle(steeringAngle, turnLerp);
            tires[3].SetTireTurnAngle(steeringAngle, turnLerp);
        }

        frictionMultiplier = Mathf.Lerp(frictionMultiplier, 1, Time.fixedDeltaTime);
    }

    /// <summary>
    /// Example: (3, -5) returns -5, and equal magnitudes return a.
    /// </summary>
    private float AbsoluteMax(float a, float b)
    {
        //Returns the one with the highest absolute value
        if (Mathf.Abs(b) > Mathf.Abs(a))
        {
            return b;
        }

        return a;
    }

    //Used to rotate the wheels when turning
    private float GetSteeringAngle()
    {
        Vector3 forward = transformForward;
        forward.y = 0;
        float angle = Vector3.Angle(velocityXZNormalized, forward) * 0.7f;
        float dir = Mathf.Sign(Vector3.Dot(transformRight, velocityXZNormalized));
        return angle * dir;
    }

    /// <summary>
    /// Each grounded tire on a NONE surface pushes backward by 5 at that tire's position, so one
    /// tire off the track also yaws the car.
    /// </summary>
    public void CheckTires()
    {
        for (int i = 0; i < tires.Count; i++)
        {
            if (tires[i].GetTrackType() == (int) TrackType.NONE && tires[i].IsGrounded())
            {
                carRigidBody.AddForceAtPosition(-transformForward * 5, tires[i].transform.position);
            }
        }
    }

    /// <summary>
    /// Returns the live array; ResetTrackParamters replaces it with a new one, so a stored
    /// reference stops receiving updates.
    /// </summary>
    public TrackType[] GetTrackTypes()
    {
        return trackParameters.trackTypes;
    }
    
    public float GetAirTime()
    {
        return airTime;
    }

    /// <summary>
    /// Drift is cancelled once the car has been airborne for more than 0.2 s. With no tire
    /// grounded, the body eases toward a 22° pitch with zero roll and keeps its yaw, and grip
    /// decays toward 0.
    /// </summary>
    public void OnAirUpdate()
    {
        airTime += Time.fixedDeltaTime;
        if (airTime > 0.2f)
        {
            OnDriftEnd();
        }

        if (trackParameters.groundedTires <= 0)
        {
            carRigidBody.MoveRotation(Quaternion.Slerp(carRigidBody.rotation,
                Quaternion.Euler(22, carRigidBody.rotation.eulerAngles.y, 0), Time.fixedDeltaTime * 1.5f));
        }

        frictionMultiplier = Mathf.Lerp(frictionMultiplier, 0, Time.fixedDeltaTime * 2);
    }

    public void OnCarLanded()
    {
        if (OnLand != null)
        {
            OnLand.Invoke(airTime);
        }
    }

    /// <summary>
    /// Pushes against the sideways part of the cached velocity with mass * grip factor *
    /// frictionMultiplier * track friction * AI factor. AI cars get 1.35, or 1.6 while boosting.
    /// Example: mass 1000, grip 2, multiplier 1, friction 0.8 and a boosting AI give 2560 per unit
    /// of sideways speed.
    /// </summary>
    public void ApplyFriction()
    {
        if (input.controlType == ControlType.AI)
        {
            if (boosting)
            {
                frictionMult = 1.6f;
            }
            else
            {
                frictionMult = 1.35f;
            }
        }
        else
        {
            frictionMult = 1f;
        }

        float frictionForce = carRigidBody.mass * sideWaysFrictionMult * frictionMultiplier * trackParameters.trackFriction * frictionMult;
        Vector3 frictionForceVector = -Vector3.Project(velocity, transformRight) * frictionForce;
        carRigidBody.AddForce(frictionForceVector);
    }

    private TrackParameters trackParameters = new TrackParameters();

    /// <summary>
    /// A per-step summary of what the tires touch, rebuilt by UpdateTrackParameters. The four array
    /// slots match tires by index.
    /// </summary>
    public class TrackParameters
    {
        public float trackFriction;

        public float trackSpeed;

        public float trackAcceleration;

        public int groundedTires;
        public int trackTires;


        public TrackType[] trackTypes = new TrackType[4];
        public TrackData[] trackDatas = new TrackData[4];

        public bool reset;
    }

    public TrackParameters GetTrackParameters()
    {
        return trackParameters;
    }

    /// <summary>
    /// Clears the summary; with groundedTires at 0 the car counts as airborne until the next
    /// UpdateTrackParameters.
    /// </summary>
    public void ResetTrackParamters()
    {
        trackParameters.trackFriction = 0;
        trackParameters.trackSpeed = 0;
        trackParameters.trackAcceleration = 0;
        trackParameters.groundedTires = 0;
        trackParameters.trackTires = 0;
        trackParameters.trackTypes = new TrackType[4];
        trackParameters.trackDatas = new TrackData[4];
        trackParameters.reset = false;
    }

    /// <summary>
    /// Sums per-tire values and always divides by 4. Tires touching the ground add their surface
    /// friction, acceleration and speed, while tires in the air add 0.05, 0.5 and 1. Example: two
    /// grounded tires on friction 1 plus two in the air give (1+1+0.05+0.05)/4 = 0.525. trackTires
    /// counts any tire on a surface other than NONE or SNOW_OFFROAD, grounded or not.
    /// </summary>
    private void UpdateTrackParameters()
    {
        float trackAcc = 0;
        float normalAcc = GetTrackAcceleration(TrackProperties.Shared.GetTrackData((int) TrackProperties.Shared.defaultRoadType));

        float trackSpeed = 0;
        float normalSpeed = GetTrackSpeed(TrackProperties.Shared.GetTrackData((int) TrackProperties.Shared.defaultRoadType));

        float friction = 0;
        TireController tire;
        TrackData trackData;
        TrackType trackType = TrackType.NONE;

        int groundedTires = 0, trackTires = 0;

        trackParameters.reset = false;

        for (int i = 0; i < tires.Count; i++)
        {
            tire = tires[i];
            trackData = tire.GetTrackData();
            trackType = trackData.type;
            trackParameters.trackTypes[i] = trackType;
            trackParameters.trackDatas[i] = trackData;

            if (trackType != TrackType.NONE && trackType != TrackType.SNOW_OFFROAD)
            {
                trackTires++;
            }

            if (tire.IsGrounded())
            {
                groundedTires++;
                
                friction += trackData.friction;
                
                if (trackData.type == TrackType.RESET)
                {
                    trackParameters.reset = true;
                }

                // While boosting, each surface value is pulled 70% (acceleration) or 80% (speed)
                // toward the default road value, so slow surfaces hurt a boost less.
                if (boosting)
                {
                    trackAcc += Mathf.Lerp(GetTrackAcceleration(trackData), normalAcc, 0.7f);
                    trackSpeed += Mathf.Lerp(GetTrackSpeed(trackData), normalSpeed, 0.8f);
                }
                else
                {
                    trackAcc += GetTrackAcceleration(trackData);
                    trackSpeed += GetTrackSpeed(trackData);
                }
            }
            else
            {
                friction += 0.05f;
                trackSpeed += 1;
                trackAcc += 0.5f;
            }
        }

        trackParameters.groundedTires = groundedTires;
        trackParameters.trackTires = trackTires;
        trackParameters.trackAcceleration = trackAcc / 4;
        trackParameters.trackSpeed = trackSpeed / 4;
        trackParameters.trackFriction = friction / 4;
    }

    /// <summary>
    /// Off-road surfaces (NONE and SNOW_OFFROAD) are blended toward the offroad track type by
    /// offroadValue. Example: 0.6 blended toward 0.9 at 0.5 gives 0.75. Other surfaces keep their
    /// own speed.
    /// </summary>
    private float GetTrackSpeed(TrackData trackData)
    {
        float speed = trackData.speed;
        
        if (trackData.type == TrackType.NONE || trackData.type == TrackType.SNOW_OFFROAD)
        {
            if (offroadValue > 0)
            {
                return Mathf.Lerp(speed,
                    TrackProperties.Shared.GetTrackData((int) GameManager.Instance.OffroadTrackType).speed,
                    offroadValue);
            }
        }

        return speed;
    }

    /// <summary>
    /// Uses the same off-road blend as GetTrackSpeed, but for acceleration.
    /// </summary>
    private float GetTrackAcceleration(TrackData trackData)
    {
        float acceleration = trackData.acceleration;
        if (trackData.type == TrackType.NONE || trackData.type == TrackType.SNOW_OFFROAD)
        {
            if (offroadValue > 0)
            {
                return Mathf.Lerp(acceleration,
                    TrackProperties.Shared.GetTrackData((int) GameManager.Instance.OffroadTrackType).acceleration,
                    offroadValue);
            }
        }

        return acceleration;
    }

    private void ResetTires()
    {
        for (int i = 0; i < tires.Count; i++)
        {
            tires[i].ResetTrackType();
        }
    }

    /// <summary>
    /// True only while the engine runs and no soft stop is in progress.
    /// </summary>
    public bool EngineRunning()
    {
        return engineRunning && !stopping;
    }

    /// <summary>
    /// Raises events only on real transitions and leaves the tank and stop level alone, unlike
    /// StartBoost. Update still drains the tank while the flag is set.
    /// </summary>
    public void SetBoost(bool boost)
    {
        if (boost)
        {
            if (!boosting)
            {
                if (OnBoostStart != null)
                {
                    OnBoostStart.Invoke();
                }
            }
        }
        else
        {
            if (boosting)
            {
                if (OnBoostEnd != null)
                {
                    OnBoostEnd.Invoke();
                }
            }
        }

        boosting = boost;
    }

    /// <summary>
    /// player must be set; the username is read from its metadata, with "Player" as the fallback.
    /// </summary>
    public string GetUsername()
    {
        return player.Metadata.GetString("username", "Player");
    }

    /// <summary>
    /// The GameManager ghost is topped up to one boost so a recorded boost can always replay. A
    /// boost starts only with at least boostBar in the tank, and each boost by the own player adds
    /// one to NitroUsage.
    /// </summary>
    public void StartBoost()
    {
        if (!boosting)
        {
            if (null != GameManager.Instance)
            {
                if (GameManager.Instance.GetGhost() == this && boostAmount < boostBar)
                {
                    boostAmount = boostBar;
                }
            }

            if (boostAmount >= boostBar)
            {
                boosting = true;

                stopBoost = boostAmount - boostBar;
                if (OnBoostStart != null)
                {
                    OnBoostStart.Invoke();
                }

                if (null != player && player.IsMe && null != Race.Instance)
                {
                    Race.Instance.NitroUsage += 1;
                }
            }
        }
    }
    
    /// <summary>
    /// A bot may boost when it is not already boosting, has a full charge, and the spline reports
    /// no boost point at its current index.
    /// </summary>
    public bool CanBotBoost()
    {
        if (!boosting && boostAmount >= boostBar)
        {
            var spline = SceneReferences.Instance.DefaultSpline;
            if (!spline.CheckForBoostPoint(lastSplineIndex))
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Clears the flag and raises OnBoostEnd only if a boost was active; the tank level stays where
    /// Update left it.
    /// </summary>
    public void EndBoost()
    {
        if (boosting)
        {
            boosting = false;
            if (OnBoostEnd != null)
            {
                OnBoostEnd.Invoke();
            }
        }
    }

    public bool IsBoosting()
    {
        return boosting;
    }

    public float GetMaxSpeedLimit()
    {
        return maxSpeed;
    }

    /// <summary>
    /// Caps horizontal velocity at the previous step's maxSpeed and keeps vertical speed, then
    /// builds the next cap from the base speed times the drift (1.05), boost, surface, bot and
    /// finished-player factors. A boost sets the cap at once; otherwise the cap eases toward it at
    /// 3 * fixedDeltaTime.
    /// </summary>
    public void LimitSpeed()
    {
        if (velocityMagnitudeXZ > maxSpeed)
        {
            Vector3 currentSpeed = velocityXZNormalized * maxSpeed;
            currentSpeed.y = velocity.y;
            carRigidBody.velocity = currentSpeed;
        }

        if (!stopping)
        {
            float speedMultiplier = 1;
            if (drifting)
            {
                speedMultiplier *= 1.05f;
            }

            if (boosting)
            {
                speedMultiplier *= carProperties.GetBoostMaxSpeed(upgradeLevels.boostMaxSpeed);
            }

            speedMultiplier *= trackParameters.trackSpeed;

            // Bot rubber band: online, the gap is measured to the first car in the list, with 1 +
            // 0.05 * scalar when behind it and 1 + 0.1 * scalar when ahead. Offline, it is
            // measured to the player, with a 0.15 catch-up outside cups and a difficulty-based
            // rubberband slowdown when ahead. Example: scalar 0.5 offline outside a cup gives
            // 1.075.
            if (IsBot())
            {
                if (GameManager.Instance.Settings.IsMultiplayer)
                {
                    distanceToPlayer = GetDistanceToFirstScalar(GameManager.Instance.Cars[0], true);

                    if (distanceToPlayer > 0)
                    {
                        speedMultiplier *= (1 + distanceToPlayer * 0.05f);
                    }
                    else if (distanceToPlayer < 0)
                    {
                        speedMultiplier *= (1 + (distanceToPlayer * 0.1f));
                    }
                }
                else
                {
                    distanceToPlayer = GetDistanceToFirstScalar(GameManager.Instance.PlayerCar, true);

                    if (distanceToPlayer > 0 && GameManager.currentCupTrack == null)
                    {
                        speedMultiplier *= (1 + distanceToPlayer * 0.15f);
                    }

                    if (distanceToPlayer < 0)
                    {
                        speedMultiplier *= (1 + (distanceToPlayer * (aiController.difficultySettings.rubberband * 0.5f)));
                    }
                }

                // Difficulty 0 gives 0.75 and difficulty 1 gives 1.1.
                speedMultiplier *= 0.75f + aiController.difficultySettings.difficulty * 0.35f;
            }

            if (IsPlayer() )
            {
                if (MyPlayer.Me.IsFinished)
                {
                    speedMultiplier *= 0.8f;
                }
            }
            
            if (boosting)
            {
                maxSpeed = maxSpeedTo * speedMultiplier;
            }
            else
            {
                maxSpeed = Mathf.Lerp(maxSpeed, maxSpeedTo * speedMultiplier, Time.fixedDeltaTime * 3);
            }
        }
        else
        {
            // During a soft stop the cap eases toward zero, and the engine turns off once total
            // speed is below 0.1.
            maxSpeed = Mathf.Lerp(maxSpeed, 0, Time.fixedDeltaTime * 4);
            if (velocityMagnitude < 0.1f)
            {
                engineRunning = false;
            }
        }
    }

    /// <summary>
    /// Keeps vertical speed so gravity still settles a stopped car onto the ground.
    /// </summary>
    public void VelocityClamp()
    {
        carRigidBody.velocity = new Vector3(0, velocity.y, 0);
        carRigidBody.angularVelocity = Vector3.zero;
    }


    /// <summary>
    /// Must run first in each physics step, because later steps read these cached values.
    /// sidewaysSpeed is the share of unit velocity along the car's right vector: 0 moving straight,
    /// 1 fully sideways, and 0.5 for a 30° slip.
    /// </summary>
    public void UpdateVelocity()
    {
        
        velocity = carRigidBody.velocity;
        velocityMagnitude = velocity.magnitude;
        velocityXZ = velocity;
        velocityXZ.y = 0;
        velocityMagnitudeXZ = velocityXZ.magnitude;
        velocityXZNormalized = velocityXZ.normalized;
        transformUp = transform.up;
        transformForward = transform.forward;
        transformRight = transform.right;
        sidewaysSpeed = Vector3.Project(velocity.normalized, transformRight).magnitude;
    }

    /// <summary>
    /// The order matters: velocity cache, steering ease, surface summary, then forces and the speed
    /// cap. Steering moves toward strong input at 6.5 * dt and toward weak or released input at
    /// 12.5 * dt, so it recentres quickly.
    /// </summary>
    public void FixedUpdate()
    {
        if (isSleeping)
        {
            return;
        }

        // Alternates between 0 and 1 on each physics step.
        splineBalanceTimer++;
        if (splineBalanceTimer > 1)
        {
            splineBalanceTimer = 0;
        }

        UpdateVelocity();
        if (Mathf.Abs(steeringInput) > 0.5f)
        {
            steering = Mathf.Lerp(steering, steeringInput, Time.fixedDeltaTime * 6.5f);
        }
        else
        {
            steering = Mathf.Lerp(steering, steeringInput, Time.fixedDeltaTime * 12.5f);
        }

        UpdateTrackParameters();

        //Multiplayer car updates
        if (GameManager.Instance.Settings.IsMultiplayer)
        {
            // Remote cars without local data are simulated from their received steering but skip
            // the reset checks, drift detection and the engine-off clamp.
            if (!IsLocal())
            {
                if (!multiplayerCar.UseLocalData)
                {
                    Steer(steering);
                    Accelerate();
                    if (!IsGrounded())
                    {
                        OnAirUpdate();
                    }
                    else
                    {
                        OnGroundUpdate();
                    }

                    ApplyFriction();
                    LimitSpeed();
                    UpdateAngle();
                    AngularDampen();
                    return;
                }
            }
        }
        

        //Local car updates
        if (!engineRunning)
        {
            VelocityClamp();
            return;
        }

        // Automatic respawns run only during a started race, without a soft stop, and never for
        // playback ghosts.
        if (!stopping && Race.Instance.RaceState == Race.State.STARTED &&
            ghost.mode != GhostRecorder.GhostMode.Playback)
        {
            CheckReset();
        }

        if (!stopping)
        {
            Accelerate();
        }

        if (!IsGrounded())
        {
            OnAirUpdate();
        }
        else
        {
            OnGroundUpdate();
        }

        ApplyFriction();
        CheckDrift();
        LimitSpeed();

        if (!stopping)
        {
            Steer(steering);
        }

        UpdateAngle();
        AngularDampen();
    }

    /// <summary>
    /// Also eases grip toward its target. Spin is damped in local space, with yaw at 30 * dt and
    /// pitch and roll at 14 * dt per step. Mathf.Lerp clamps t to 1, so a large step removes that
    /// component entirely.
    /// </summary>
    private void AngularDampen()
    {
        sideWaysFrictionMult = Mathf.Lerp(sideWaysFrictionMult, sideWaysFrictionMultTo, Time.fixedDeltaTime * 1.875f);

        Vector3 localAngularVelocity = transform.InverseTransformDirection(carRigidBody.angularVelocity);
        localAngularVelocity.y = Mathf.Lerp(localAngularVelocity.y, 0, Time.fixedDeltaTime * 30);
        localAngularVelocity.x = Mathf.Lerp(localAngularVelocity.x, 0, Time.fixedDeltaTime * 14);
        localAngularVelocity.z = Mathf.Lerp(localAngularVelocity.z, 0, Time.fixedDeltaTime * 14);
        carRigidBody.angularVelocity = transform.TransformDirection(localAngularVelocity);
    }

    /// <summary>
    /// Checks four respawn triggers in order, and the first to fire returns: being nearly still for
    /// stayStillToReset, being off-track and far from the spline for OffroadToReset, a grounded
    /// tire on a RESET surface, or being more than 200 units above or below spawn 0.
    /// </summary>
    private void CheckReset()
    {
        if (velocityMagnitudeXZ < 2.5f && !isSleeping)
        {
            stayStillTimer += Time.fixedDeltaTime;
            if (stayStillTimer >= stayStillToReset)
            {
                stayStillTimer = 0;
                ResetToCheckpoint();
                return;
            }
        }
        else
        {
            stayStillTimer = 0;
        }

        // When no tire is on a track surface but the car is within 30 units of the spline, the
        // off-road timer keeps its value; it is cleared only when a track tire is found.
        if (trackParameters.trackTires == 0)
        {
            float distance = Vector3.Distance(
                SceneReferences.Instance.DefaultSpline.GetPointWithIndex(lastSplineIndex, false).pos,
                transform.position);
            if (distance > 30)
            {
                offroadTimer += Time.fixedDeltaTime;
                if (offroadTimer >= OffroadToReset)
                {
                    offroadTimer = 0;
                    ResetToCheckpoint();
                    return;
                }
            }
        }
        else
        {
            offroadTimer = 0;
        }

        if (!isSleeping)
        {
            if (trackParameters.reset)
            {
                Debug.Log("reset from track");
                ResetToCheckpoint();
                return;
            }
        }

        if (Math.Abs(transform.position.y - SceneReferences.Instance.GetSpawnPosition(0).y) > 200)
        {
            ResetToCheckpoint();
        }
    }

    /// <summary>
    /// Visual roll only. The signed slide amount tilts the model by up to -17 * slide degrees, and
    /// the tilt reaches full size at half the current cap because Lerp clamps t. Example: a slide
    /// of 0.5 gives -8.5°. Small slides ease the model back to upright.
    /// </summary>
    public void UpdateAngle()
    {
        if (IsVisible())
        {
            float dot = Vector3.Dot(velocity, transformRight);
            float dir = GetSideWaysSpeed() * Mathf.Sign(dot);
            float t = velocityMagnitude / (maxSpeed / 2);
            if (Mathf.Abs(dir) > 0.08f && velocityMagnitude > 1)
            {
                model.localRotation = Quaternion.Euler(new Vector3(0f, 0, Mathf.Lerp(0, dir * -17, t)));
            }
            else
            {
                model.localRotation = Quaternion.Slerp(model.localRotation, Quaternion.identity,
                    Time.fixedDeltaTime * 10);
            }

            modelAngle = model.localRotation.eulerAngles.z;
        }
    }

    /// <summary>
    /// Sets the flag only, with no change to grip and no events.
    /// </summary>
    public void SetDrift(bool drift)
    {
        drifting = drift;
    }

    /// <summary>
    /// Grip starts at 60% of drift friction and AngularDampen eases it to the full value, so grip
    /// builds up during the drift.
    /// </summary>
    public void OnDriftStart(bool frictionChange = true)
    {
        drifting = true;
        if (frictionChange)
        {
            sideWaysFrictionMult = carProperties.GetDriftFriction(upgradeLevels.driftFriction) * 0.6f;
            sideWaysFrictionMultTo = carProperties.GetDriftFriction(upgradeLevels.driftFriction);
        }

        if (OnDriftStarted != null)
        {
            OnDriftStarted.Invoke();
        }
    }

    /// <summary>
    /// Restores the normal grip target and raises OnDriftEnded on every call. OnAirUpdate calls it
    /// on every airborne step after 0.2 s.
    /// </summary>
    public void OnDriftEnd()
    {
        drifting = false;

        sideWaysFrictionMultTo = carProperties.GetNormalFriction(upgradeLevels.normalfriction);
        if (OnDriftEnded != null)
        {
            OnDriftEnded.Invoke();
        }
    }

    public float GetMaxSpeed()
    {
        return carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed);
    }

    public float GetBoostMaxSpeed()
    {
        return carProperties.GetBoostMaxSpeed(upgradeLevels.boostMaxSpeed);
    }

    /// <summary>
    /// Human drivers need a sideways share above 0.36 (about 21° of slip) to start a drift and
    /// below 0.14 to end one; CheckDrift lowers these for AI.
    /// </summary>
    private float driftThreshold = 0.36f;
    private float driftEndThreshold = 0.14f;

    /// <summary>
    /// A drift starts when grounded, sliding past the threshold, faster than that fraction of base
    /// max speed, and with two or more track tires. Example: a base of 40 needs more than 14.4. It
    /// ends at once below two track tires, or after 0.15 s below the end threshold or below base *
    /// end threshold * 2 (28% for humans).
    /// </summary>
    public void CheckDrift()
    {
        if (input.controlType == ControlType.AI)
        {
            driftThreshold = 0.2f;
            driftEndThreshold = 0.1f;
        }
        else
        {
            driftThreshold = 0.36f;
            driftEndThreshold = 0.14f;
        }

        if (IsGrounded())
        {
            if (GetSideWaysSpeed() > driftThreshold && velocityMagnitude > carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed) * driftThreshold &&
                trackParameters.trackTires >= 2)
            {
                //Start drift if sliding sideways fast enough
                if (!drifting)
                {
                    OnDriftStart();
                }

                driftTimer = 0;
            }
        }

        if (drifting)
        {
            if (trackParameters.trackTires < 2)
            {
                OnDriftEnd();
            }

            if (GetSideWaysSpeed() < driftEndThreshold ||
                velocityMagnitude < carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed) * driftEndThreshold * 2)
            {
                driftTimer += Time.fixedDeltaTime;
                if (driftTimer >= driftTimerThreshold)
                {
                    OnDriftEnd();
                }
            }
        }
    }

    public bool IsDrifting()
    {
        return drifting;
    }
    
    public float GetSideWaysSpeed()
    {
        return sidewaysSpeed;
    }

    /// <summary>
    /// Two or more grounded tires count as grounded, none counts as airborne, and a single tire is
    /// neither.
    /// </summary>
    public bool IsGrounded()
    {
        return trackParameters.groundedTires >= 2;
    }

    public bool IsOnAir()
    {
        if (trackParameters.groundedTires == 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The force includes mass, so the resulting acceleration does not depend on mass. Example:
    /// base 10 on a surface average of 1 gives 15, and drifting plus boosting gives 15 * 1.15 * 1.8
    /// = 31.05. It is also applied in the air, where each airborne tire contributes 0.5 to the
    /// surface average.
    /// </summary>
    public void Accelerate()
    {
        float trackMult = trackParameters.trackAcceleration * 1.5f;
        float acceleration = carProperties.GetAcceleration(upgradeLevels.acceleration);
        if (drifting)
        {
            acceleration *= 1.15f;
        }
        if (boosting)
        {
            acceleration *= 1.8f;
        }

        carRigidBody.AddForce(transformForward * carRigidBody.mass * acceleration * trackMult, ForceMode.Force);
    }

    /// <summary>
    /// Mirrors Accelerate without applying force; the two must be kept in step.
    /// </summary>
    public float GetAcceleration()
    {
        float trackMult = trackParameters.trackAcceleration * 1.5f;
        float acceleration = carProperties.GetAcceleration(upgradeLevels.acceleration);
        if (drifting)
        {
            acceleration *= 1.15f;
        }
        if (boosting)
        {
            acceleration *= 1.8f;
        }

        return acceleration * trackMult;
    }

    /// <summary>
    /// Restores the base speed cap and starts the 3-second name label countdown.
    /// </summary>
    public void StartCar()
    {
        Debug.Log("StartCar: " + name);
        stopping = false;
        engineRunning = true;
        maxSpeed = carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed);
        nameTimer = 0;
    }

    /// <summary>
    /// A soft stop lets LimitSpeed slow the car down, while an instant stop turns the engine off
    /// right away. Both clear boost and drift without raising events.
    /// </summary>
    public void StopCar(bool instant = false)
    {
        Debug.Log("StopCar (" + instant + "): " + name);
        if (!instant)
        {
            stopping = true;
        }
        else
        {
            engineRunning = false;
            stopping = false;
        }

        boosting = false;
        drifting = false;
    }

    /// <summary>
    /// Adds yaw as a direct change in angular velocity, with mass ignored, and AngularDampen then
    /// pulls it back. Turning is 80% weaker at crawl speed and full from half the base max speed
    /// up. Example: turn speed 2, full input and dt 0.02 give 2 * 0.02 * 108 = 4.32 per step.
    /// Airborne turning is scaled by 0.8.
    /// </summary>
    public void Steer(float value)
    {
        if (Mathf.Abs(value) > 0.001f)
        {
            value = Mathf.Clamp(value, -1, 1);
            float steeringMult = Mathf.Clamp(velocityMagnitudeXZ / (carProperties.GetNormalMaxSpeed(upgradeLevels.normalMaxSpeed) * 0.5f), 0.8f, 1f);

            float rotateVelocity = value * carProperties.GetTurnSpeed(upgradeLevels.turnSpeed) * steeringMult *
                                   Time.fixedDeltaTime * 108;
            if (IsGrounded())
            {
                carRigidBody.AddRelativeTorque(new Vector3(0, rotateVelocity, 0), ForceMode.VelocityChange);
            }
            else
            {
                carRigidBody.AddRelativeTorque(new Vector3(0, rotateVelocity * 0.8f, 0), ForceMode.VelocityChange);
            }
        }
    }

    /// <summary>
    /// Ends any drift, clears boost without OnBoostEnd, and places the car on the ground at the
    /// latest checkpoint. By default it also clears motion and sleeps. Interpolation is skipped so
    /// the model jumps to the new place instead of sliding there.
    /// </summary>
    public void ResetToCheckpoint(bool useSleep = true)
    {
        if (drifting)
        {
            OnDriftEnd();
        }

        boosting = false;

        SetCarPositionRaycast(lapCheck.LatestCheckpoint.SpawnPosition);
        transform.rotation = lapCheck.LatestCheckpoint.SpawnRotation;

        if (useSleep)
        {
            ResetPhysics();
            Sleep();
        }

        interpolateRoot.GetComponent<InterpolateController>().skip = true;

        if (OnResetToRoad != null)
        {
            OnResetToRoad.Invoke(this);
        }

        if (input.controlType == ControlType.AI)
        {
            aiController.Reset();
        }
    }

    /// <summary>
    /// Makes the body kinematic and hides every child except those with a MinimapIcon, so the car
    /// stays on the minimap. Bots, ghosts, the player's car and, on the master, online bots are woken
    /// by GameManager after 1.5 s. Other cars need WakeUp called.
    /// </summary>
    public void Sleep()
    {
        if (isSleeping)
        {
            return;
        }

        Debug.Log("Sleep: " + name);
        isSleeping = true;
        carRigidBody.useGravity = false;
        carRigidBody.isKinematic = true;
        engineRunning = false;
        foreach (Transform child in transform)
        {
            //Disable stuff
            if (child.GetComponent<MinimapIcon>() == null)
            {
                child.gameObject.SetActive(false);
            }
        }

        // && binds tighter than ||, so the master check applies only to online bots.
        if (IsBot() || IsGhost() || IsPlayer() || MyPlayer.Me.IsMaster && player.PlayerType == MyPlayer.Type.ONLINE_BOT)
        {
            GameManager.Instance.StartCoroutine(GameManager.Instance.WakeUpCar(this, 1.5f));
        }

        // Surface data is cleared so a woken car does not act on the surface from before the
        // reset.
        ResetTires();
    }

    /// <summary>
    /// Re-enables every child, including ones that were off before Sleep, and shows the name label
    /// only on non-local cars. The stuck timer is cleared so the car is not respawned again at
    /// once.
    /// </summary>
    public void WakeUp()
    {
        if (!isSleeping)
        {
            return;
        }

        Debug.Log("WakeUp: " + name);
        isSleeping = false;
        carRigidBody.useGravity = true;
        carRigidBody.isKinematic = false;
        engineRunning = true;
        stayStillTimer = 0;
        foreach (Transform child in transform)
        {
            if (child == multiplayerCar.playerName.transform)
            {
                child.gameObject.SetActive(!IsLocal());
            }
            else
            {
                child.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// WakeUp turns the engine on, but it is switched off again right after, so the car waits for
    /// StartCar. The start position flag is cleared so SetToStartPosition places the car again.
    /// </summary>
    public void Reset()
    {
        startPositionSet = false;
        WakeUp();
        drifting = false;
        boosting = false;
        stopping = false;
        engineRunning = false;

        boostAmount = 0;

        lastSplineIndex = 0;

        isSleeping = false;
        carRigidBody.useGravity = true;
        gameObject.SetActive(true);
        ResetPhysics();

        if (player != null)
        {
            if (player.IsMe)
            {
                SetName();
            }
        }
    }

    /// <summary>
    /// Grip restarts at 0 and AngularDampen builds it back up. The velocity cache and the surface
    /// summary are refreshed, so the car counts as airborne until the next physics step.
    /// </summary>
    private void ResetPhysics()
    {
        steering = 0;
        steeringInput = 0;

        if (model != null)
        {
            model.localRotation = Quaternion.identity;
        }

        if (carRigidBody != null)
        {
            carRigidBody.velocity = Vector3.zero;
            carRigidBody.angularVelocity = Vector3.zero;
        }

        frictionMultiplier = 1;
        frictionMult = 1;

        sideWaysFrictionMult = 0;
        sideWaysFrictionMultTo = carProperties.GetNormalFriction(upgradeLevels.normalfriction);
        
        for (int i = 0; i < tires.Count; i++)
        {
            tires[i].Reset();
        }

        UpdateVelocity();
        ResetTrackParamters();
    }

    /// <summary>
    /// Casts down from 50 units above the target onto ground layers and lifts the car along the hit
    /// normal by 75% of tire suspension plus the tire's vertical offset. Example: suspension 0.4
    /// and offset -0.5 give 0.8. On a miss the position is set directly and motion is left
    /// unchanged.
    /// </summary>
    public void SetCarPositionRaycast(Vector3 position)
    {
        Ray ray = new Ray(position + (Vector3.up * 50f), -Vector3.up);
        RaycastHit hit;
        LayerMask layerMask = LayerHelper.GetMask(LayerHelper.groundLayer, LayerHelper.groundMeshLayer);

        if (Physics.Raycast(ray, out hit, Mathf.Infinity, layerMask))
        {
            Debug.Log("raycast ground hit");
            Vector3 hitPoint = hit.point;
            Vector3 normal = hit.normal;
            float distance = tires[0].suspensionDistance * 0.75f;
            var localPos = tires[0].transform.localPosition;
            Vector3 newPosition =
                hitPoint + normal * (distance + Mathf.Abs(localPos.y));

            carRigidBody.position = newPosition;
            transform.position = newPosition;
            carRigidBody.velocity = Vector3.zero;
            carRigidBody.angularVelocity = Vector3.zero;
        }
        else
        {
            Debug.LogError("raycast did not hit");
            transform.position = position;
        }
    }

    public int GetRaceProgress()
    {
        //Total progress over all laps
        return raceProgress;
    }

    /// <summary>
    /// Total progress needed to finish: spline points per lap times the lap count.
    /// </summary>
    public int GetFullProgress()
    {
        //Progress if we completed our laps
        return SceneReferences.Instance.DefaultSpline.RealPoints.Count * GameManager.Instance.Settings.LapCount;
    }

    public int GetRaceProgressLeft()
    {
        return GetFullProgress() - GetRaceProgress();
    }

    public float GetRaceTotalProgress()
    {
        // Clamped, so the value stays between 0 and 1 even after the last lap.
        return Mathf.Clamp01((float) GetRaceProgress() / GetFullProgress());
    }

    /// <summary>
    /// For ground mesh contacts where the collision changed speed by more than 25% while moving
    /// faster than 20% of the cap, this probes 2 units back along the contact normal. If that
    /// surface faces upward (normal y above 0.6, under about 53° of slope), the car is lifted 0.6
    /// and given back its speed from before the contact. Steeper surfaces count as walls.
    /// </summary>
    public void OnCollisionEnter(Collision col)
    {
        if (isSleeping)
        {
            return;
        }

        if (!IsLocal())
        {
            return;
        }

        //Check the normal from the hit, if the normal direction is up, colliding with a mesh is bad
        for (int i = 0; i < col.contacts.Length; i++)
        {
            if (col.contacts[i].otherCollider.gameObject.layer == LayerHelper.groundMeshLayer)
            {
                //if the velocity is different from the current velocity
                if (Mathf.Abs(velocityMagnitude - carRigidBody.velocity.magnitude) > velocityMagnitude * 0.25f)
                {
                    if (velocityMagnitudeXZ > maxSpeed * 0.2f)
                    {
                        //perform another raycast with the contact point as origin
                        Ray r = new Ray(col.contacts[i].point + col.contacts[i].normal, -col.contacts[i].normal);
                        LayerMask meshLayer = LayerHelper.GetMask(LayerHelper.groundMeshLayer);
                        RaycastHit hit;
                        if (Physics.Raycast(r, out hit, 2f, meshLayer))
                        {
                            float colAngle = hit.normal.y;
                            //If the new raycast hit shows another hit with an angle that does not correspond to the ground, do nothing
                            //Otherwise, push the car up
                            if (colAngle > 0.6f)
                            {
                                Debug.Log("fix ground hit" + colAngle);
                                carRigidBody.MovePosition(carRigidBody.position + transform.up * 0.6f);
                                carRigidBody.velocity = velocity;
                            }
                            else
                            {
                                Debug.Log("hit normal was like a wall, not fixing");
                            }
                        }
                    }
                }
            }
        }
        
        // Only the player's car nudges the camera, by 10% of the relative velocity along the first
        // contact normal; dynamic objects are ignored.
        if (IsPlayer())
        {
            if (col.gameObject.layer != LayerHelper.dynamicObjectsLayer)
            {
                Vector3 newHit = Vector3.Project(col.relativeVelocity * 0.1f, col.contacts[0].normal);
                CameraController.Instance.AddHitOffset(newHit);
            }
        }
    }

    /// <summary>
    /// With the engine off, motion is cleared when a contact ends, so a parked car does not drift
    /// away.
    /// </summary>
    public void OnCollisionExit(Collision collision)
    {
        if (!engineRunning)
        {
            velocity = Vector3.zero;
            carRigidBody.velocity = velocity;
            carRigidBody.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Same ground mesh handling as OnCollisionEnter, except a normal y of exactly 0.6 also counts
    /// as ground, and the camera is not nudged.
    /// </summary>
    public void OnCollisionStay(Collision col)
    {
        if (isSleeping)
        {
            return;
        }

        if (!IsLocal())
        {
            return;
        }

        for (int i = 0; i < col.contacts.Length; i++)
        {
            if (col.contacts[i].otherCollider.gameObject.layer == LayerHelper.groundMeshLayer)
            {
                if (Mathf.Abs(velocityMagnitude - carRigidBody.velocity.magnitude) > velocityMagnitude * 0.25f)
                {
                    if (velocityMagnitudeXZ > maxSpeed * 0.2f)
                    {
                        Ray r = new Ray(col.contacts[i].point + col.contacts[i].normal, -col.contacts[i].normal);
                        LayerMask meshLayer = LayerHelper.GetMask(LayerHelper.groundMeshLayer);
                        RaycastHit hit;
                        if (Physics.Raycast(r, out hit, 2f, meshLayer))
                        {
                            float colAngle = hit.normal.y;
                            if (colAngle >= 0.6f)
                            {
                                Debug.Log("fix ground hit stay" + colAngle);
                                carRigidBody.MovePosition(carRigidBody.position + transform.up * 0.6f);
                                carRigidBody.velocity = velocity;
                            }
                            else
                            {
                                Debug.Log("hit normal was like a wall, not fixing");
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unlike ActivateBot, this re-initializes the AI controller and leaves its difficulty
    /// unchanged.
    /// </summary>
    public void SwitchToAI()
    {
        Debug.Log("SwitchToAi: " + name);
        input.controlType = ControlType.AI;
        GetComponent<CarAIController>().Init();
    }

    public void SwitchToHand()
    {
        input.controlType = ControlType.Touch;
    }

    /// <summary>
    /// Car name and skin come from the game settings and the selected car, not from this instance;
    /// upgrades are base64 of the serialized levels. Ghost data is added only while recording.
    /// </summary>
    public JsonObject GetMetadata()
    {
        JsonObject metadata = new JsonObject();
        metadata["car"] = GameManager.Instance.Settings.CarName;
        metadata["skin"] = CarManager.Instance.GetSelectedCar().GetSelectedSkin().uniqueID;
        metadata["upgrades"] = Convert.ToBase64String(CarProperties.Values.Serialize(upgradeLevels));
        if (ghost.mode == GhostRecorder.GhostMode.Record)
        {
            metadata["ghost"] = Convert.ToBase64String(ghost.GetBytes());
            metadata["fixedFrameTime"] = GetComponent<GhostRecorder>().GetFrameTime();
        }

        return metadata;
    }

    /// <summary>
    /// Returns null when no race bytes have been recorded; the frame time field holds the
    /// recorder's SendRate.
    /// </summary>
    public JsonObject GetRaceMetadata()
    {
        if (ghost.GetRaceBytes().Length <= 0)
        {
            return null;
        }

        JsonObject metadata = new JsonObject();
        metadata["car"] = GameManager.Instance.Settings.CarName;
        metadata["skin"] = CarManager.Instance.GetSelectedCar().GetSelectedSkin().uniqueID;
        metadata["upgrades"] = Convert.ToBase64String(CarProperties.Values.Serialize(upgradeLevels));
        metadata["ghost"] = Convert.ToBase64String(ghost.GetRaceBytes());
        metadata["fixedFrameTime"] = GetComponent<GhostRecorder>().SendRate;

        return metadata;
    }

    /// <summary>
    /// Sorts in descending order, so more progress sorts earlier and equal progress compares as 0.
    /// </summary>
    public int CompareTo(ArcadeCarController other)
    {
        int p1 = GetRaceProgress();
        int p2 = other.GetRaceProgress();
        //reverse numbering
        if (p1 > p2)
        {
            return -1;
        }

        if (p2 > p1)
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Lower max-speed stats give a longer AI lerp time: 0.75 + (1 - 0.6) = 1.15.
    /// </summary>
    public void SetStoredCar(StoredCar carValues)
    {
        storedCar = carValues;
        float aiLerpTime = (0.75f + (1 - carValues.maxValues.normalMaxSpeed));
        GetComponent<CarAIController>().SetLerpTime(aiLerpTime);
    }

    /// <summary>
    /// Places the car at the spawn slot for its player once; Reset allows it again.
    /// </summary>
    public void SetToStartPosition()
    {
        if (!startPositionSet)
        {
            int p = GameManager.Instance.GetMultiplayerStartPosition(player, false);
            Vector3 spawn = SceneReferences.Instance.GetSpawnPosition(p);
            Quaternion rotation = SceneReferences.Instance.GetSpawnOrientation(p);
            SetCarPositionRaycast(spawn);
            transform.rotation = rotation;

            startPositionSet = true;
        }
    }

    /// <summary>
    /// Links the player and the car both ways, then refreshes the name label, which needs player
    /// for non-player cars.
    /// </summary>
    public void SetPlayer(MyPlayer player)
    {
        this.player = player;
        player.Car = this;
        SetName();
    }

    /// <summary>
    /// The player's own car always shows "You"; other names show only when the "playernames"
    /// setting is "On". Resetting nameTimer restarts Update's 3-second hide for PLAYER and NONE
    /// cars.
    /// </summary>
    public void SetName()
    {
        bool namesEnabled = SettingsManager.GetString("playernames") == "On";
        if (namesEnabled || IsPlayer())
        {
            if (IsPlayer())
            {
                multiplayerCar.playerName.UpdateInfo("You", LeagueManager.Instance.GetCurrentLeague());
            }
            else
            {
                multiplayerCar.playerName.UpdateInfo(GetUsername(), LeagueManager.Instance.GetLeague(player.Rank));
            }

            multiplayerCar.playerName.SetActive(true);
        }
        else
        {
            multiplayerCar.playerName.SetActive(false);
        }

        nameTimer = 0;
    }

    /// <summary>
    /// A ring of four triangle IDs where -1 marks an empty slot; each new ID replaces the oldest.
    /// </summary>
    private int[] triangleCache = new[] {-1, -1, -1, -1};

    public int[] GetCache()
    {
        return triangleCache;
    }

    private int currentID = 0;

    /// <summary>
    /// Example: after five adds, slot 0 holds the fifth ID and the next write goes to slot 1.
    /// </summary>
    public void AddTriangleToCache(int triID)
    {
        triangleCache[currentID] = triID;
        currentID++;
        if (currentID >= 4)
        {
            currentID = 0;
        }
    }

    /// <summary>
    /// Switches to AI and sets its difficulty without calling the controller's Init.
    /// </summary>
    public void ActivateBot(float difficulty)
    {
        Debug.Log("Activate bot with difficulty: " + difficulty);
        input.controlType = ControlType.AI;
        aiController.SetBotDifficulty(difficulty);
    }


    /// <summary>
    /// Hands control back to touch input; the AI difficulty is left as it was.
    /// </summary>
    public void DisableBot()
    {
        Debug.Log("Disable bot");
        input.controlType = ControlType.Touch;
    }

    private int splineBalanceTimer;
}
