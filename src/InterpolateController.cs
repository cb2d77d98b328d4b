/*
 * Smooths a visual transform that follows a physics-driven target, by default its parent.
 * FixedUpdate stores the target's pose from the start of each physics step, and LateUpdate blends
 * from that pose to the target's current pose by how far render time has moved into the fixed
 * step. Setting skip makes the next frames snap to the target until the following FixedUpdate
 * clears it.
 */
using UnityEngine;

public class InterpolateController : MonoBehaviour
{
    public Transform target;

    public bool interpolate = true;

    private Vector3 interpolatePositionFrom;
    private Quaternion interpolateRotationFrom;

    /// <summary>
    /// When true, the pose is read from the target's Rigidbody rather than its Transform. The
    /// Rigidbody is looked up lazily on first use.
    /// </summary>
    public bool rigidbody = false;

    public bool skip;

    private Rigidbody rb;
    private float t = 0;
    private Vector3 targetPos;
    private Quaternion targetRot;

    void Start()
    {
        if (target == null)
        {
            target = transform.parent;
        }
    }

    void FixedUpdate()
    {

        if (interpolate)
        {
            // skip only lasts until the next physics step.
            skip = false;

            if (rigidbody)
            {
                if (rb == null)
                {
                    rb = target.GetComponent<Rigidbody>();
                }
                interpolatePositionFrom = rb.position;
                interpolateRotationFrom = rb.rotation;
            }
            else
            {
                interpolatePositionFrom = target.position;
                interpolateRotationFrom = target.rotation;

            }
        }

    }

    void LateUpdate()
    {
        if (interpolate)
        {


            // Fraction of a fixed step elapsed since the last physics time. With a 0.02 s step,
            // fixedTime 1.00 and time 1.01, t is 0.5; Lerp and Slerp clamp values above 1.
            t = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;

            if (rigidbody)
            {
                if (rb == null)
                {
                    rb = target.GetComponent<Rigidbody>();
                }
                targetPos = rb.position;
                targetRot = rb.rotation;
            }
            else
            {
                targetPos = target.position;
                targetRot = target.rotation;
            }

            if (skip)
            {
                transform.position = target.transform.position;
                transform.rotation = target.transform.rotation;
            }
            else
            {

                transform.position = Vector3.Lerp(interpolatePositionFrom, targetPos, t);
                transform.rotation = Quaternion.Slerp(interpolateRotationFrom, targetRot, t);
            }
        }
    }

    public void ResetPosition()
    {
        // Both the blend origin and the target pose are set to the reset position, so the blend
        // does not start from the stale pose stored before the reset.
        transform.localPosition = Vector3.zero;
        interpolatePositionFrom = transform.position;
        targetPos = transform.position;
    }

    public void ResetRotation()
    {
        transform.localRotation = Quaternion.identity;
        interpolateRotationFrom = transform.rotation;
        targetRot = transform.rotation;
    }
}
