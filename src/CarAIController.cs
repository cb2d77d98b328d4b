using UnityEngine;

/// <summary>
/// Drives a car whose input is under AI: steers toward a point on the track spline ahead (further
/// ahead at higher speed), smoothing the steering over the lerp time, and boosts where the spline
/// allows by the difficulty's boost usage.
/// </summary>
public class CarAIController : MonoBehaviour
{
    public AIDef difficultySettings = new AIDef { difficulty = 0.5f, rubberband = 0.5f, boostUsage = 1f };

    /// <summary>How many seconds of speed the steering target lies ahead.</summary>
    public float lookAheadTime = 0.6f;

    /// <summary>Degrees off the nose at which the target gets full lock.</summary>
    public float fullLockAngle = 20f;

    private ArcadeCarController car;
    private float lerpTime = 1f;
    private float steering;

    void Awake()
    {
        car = GetComponent<ArcadeCarController>();
    }

    /// <summary>Starts driving from the car's current state.</summary>
    public void Init()
    {
        steering = 0f;
    }

    /// <summary>Called after the car was put back on the road.</summary>
    public void Reset()
    {
        steering = 0f;
        if (car != null) car.steeringInput = 0f;
    }

    /// <summary>Seconds the steering takes to follow its target; faster cars react quicker.</summary>
    public void SetLerpTime(float time)
    {
        lerpTime = Mathf.Max(0.01f, time);
    }

    public void SetBotDifficulty(float difficulty)
    {
        difficultySettings.difficulty = difficulty;
    }

    public void SetBotDifficulty(AIDef def)
    {
        difficultySettings = def;
    }

    void Update()
    {
        if (car == null || car.input == null || car.input.controlType != ControlType.AI) return;
        if (SceneReferences.Instance == null || SceneReferences.Instance.DefaultSpline == null) return;
        var spline = SceneReferences.Instance.DefaultSpline;
        if (spline.RealPoints.Count == 0) return;

        Vector3 velocity = car.GetComponent<Rigidbody>() != null ? car.GetComponent<Rigidbody>().velocity : Vector3.zero;
        int ahead = 1 + Mathf.CeilToInt(velocity.magnitude * lookAheadTime / Mathf.Max(0.01f, spline.PointInterval));
        Vector3 target = spline.GetPointWithIndex(car.lastSplineIndex + ahead, true).pos;
        Vector3 local = car.transform.InverseTransformDirection(target - car.transform.position);
        float wanted = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg / fullLockAngle, -1f, 1f);
        steering = Mathf.Lerp(steering, wanted, Mathf.Clamp01(Time.deltaTime / lerpTime * 4f));
        car.steeringInput = steering;

        if (car.CanBotBoost() && Random.value < difficultySettings.boostUsage)
        {
            car.StartBoost();
        }
    }
}
