using UnityEngine;

/// <summary>
/// The race camera: follows its target car from behind and above, looking at it. A hit offset
/// shakes it and fades out. ghostFollow marks that it follows a ghost rather than the player.
/// </summary>
public class CameraController : MonoBehaviour
{
    public static CameraController Instance;

    public bool ghostFollow;
    public float distance = 7f;
    public float height = 3f;
    public float hitOffsetDamping = 5f;

    private ArcadeCarController target;
    private Vector3 hitOffset;

    void Awake()
    {
        Instance = this;
    }

    public void SetTarget(ArcadeCarController car)
    {
        target = car;
    }

    public void AddHitOffset(Vector3 offset)
    {
        hitOffset += offset;
    }

    void LateUpdate()
    {
        if (target == null) return;
        Transform t = target.transform;
        Vector3 back = t.forward;
        back.y = 0f;
        back = back.normalized;
        transform.position = t.position - back * distance + Vector3.up * height + hitOffset;
        transform.LookAt(t.position);
        hitOffset = Vector3.Lerp(hitOffset, Vector3.zero, Mathf.Clamp01(Time.deltaTime * hitOffsetDamping));
    }
}
