/*
 * After each frame's updates, rotates this object to point the same way as the target, which
 * defaults to the main camera.
 */
using UnityEngine;

public class FaceCamera : MonoBehaviour
{
    public Transform targetTransform;

    void Start()
    {
        if ( targetTransform == null )
        {
            targetTransform = Camera.main.transform;
        }
    }

    void LateUpdate ()
    {
        transform.rotation = Quaternion.LookRotation ( targetTransform.forward );
    }

}
