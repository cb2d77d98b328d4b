using System;
using UnityEngine;

/// <summary>
/// One wheel: each physics step it probes the ground below, holds the car up with a damped
/// spring, and reports the surface it stands on. Only the ground layers (LayerHelper) hold it up.
/// The surface is the hit collider's tag read as a TrackType name; other ground is the default road.
/// </summary>
public class TireController : MonoBehaviour
{
    public float suspensionDistance = 0.4f;
    public float tireRadius = 0.35f;
    public float springForce = 20f;
    public float damping = 2f;

    private ArcadeCarController car;
    private bool grounded;
    private TrackType trackType = TrackType.NONE;
    private Quaternion baseRotation;

    void Awake()
    {
        car = GetComponentInParent<ArcadeCarController>();
        baseRotation = transform.localRotation;
    }

    void FixedUpdate()
    {
        RaycastHit hit;
        if (!Probe(out hit))
        {
            return;
        }
        Rigidbody body = car != null ? car.carRigidBody : null;
        if (body == null)
        {
            return;
        }
        float compression = 1f - (hit.distance - tireRadius) / suspensionDistance;
        Vector3 up = transform.up;
        float upSpeed = Vector3.Dot(body.velocity, up);
        float force = (Mathf.Clamp01(compression) * springForce - upSpeed * damping) * body.mass;
        body.AddForceAtPosition(up * Mathf.Max(0f, force), transform.position);
    }

    /// <summary>A ghost car's wheels only read the ground; they push nothing.</summary>
    public void DoGhostTireUpdate()
    {
        RaycastHit hit;
        Probe(out hit);
    }

    private bool Probe(out RaycastHit hit)
    {
        grounded = Physics.Raycast(transform.position, -transform.up, out hit, suspensionDistance + tireRadius,
            LayerHelper.GetMask(LayerHelper.groundLayer, LayerHelper.groundMeshLayer));
        if (!grounded)
        {
            trackType = TrackType.NONE;
            return false;
        }
        GroundPoint = hit.point;
        TrackType tagged;
        trackType = Enum.TryParse(hit.collider.tag, out tagged) ? tagged : TrackProperties.Shared.defaultRoadType;
        return true;
    }

    /// <summary>Where the last probe met the ground.</summary>
    public Vector3 GroundPoint { get; private set; }

    public bool IsGrounded()
    {
        return grounded;
    }

    public int GetTrackType()
    {
        return (int)trackType;
    }

    public TrackData GetTrackData()
    {
        return TrackProperties.Shared.GetTrackData((int)trackType);
    }

    /// <summary>Turns the wheel toward angle (degrees around its up axis) by lerp of the way.</summary>
    public void SetTireTurnAngle(float angle, float lerp)
    {
        Quaternion target = baseRotation * Quaternion.Euler(0f, angle, 0f);
        transform.localRotation = Quaternion.Lerp(transform.localRotation, target, lerp);
    }

    public void ResetTrackType()
    {
        trackType = TrackType.NONE;
    }

    public void Reset()
    {
        grounded = false;
        trackType = TrackType.NONE;
        transform.localRotation = baseRotation;
    }
}
