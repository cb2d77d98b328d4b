using UnityEngine;

/// <summary>
/// The player's controls of a car: while controlType is Touch, the horizontal axis steers and the
/// jump button (space) starts a boost. Under AI, CarAIController drives instead.
/// </summary>
public class CarInputController : MonoBehaviour
{
    public ControlType controlType = ControlType.Touch;

    private ArcadeCarController car;

    void Awake()
    {
        car = GetComponent<ArcadeCarController>();
    }

    void Update()
    {
        if (controlType != ControlType.Touch || car == null) return;
        car.steeringInput = Mathf.Clamp(Input.GetAxis("Horizontal"), -1f, 1f);
        if (Input.GetButtonDown("Jump"))
        {
            car.StartBoost();
        }
    }
}
