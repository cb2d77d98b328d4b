/*
 * Shows a sprite-based light glow that faces a target, normally the garage camera. Its brightness
 * and size follow two curves driven by the angle between the light and the target. When something
 * blocks the line between them, the glow fades out. After it comes back into view, it eases back
 * in over about a second instead of popping.
 */
using System.Collections.Generic;
using UnityEngine;

public class GarageLightController : MonoBehaviour
{
    public Transform target;    //the point to stair at
    public Transform rotateRoot;

    public AnimationCurve angleSize;
    public AnimationCurve angleFade;

    private SpriteRenderer[] renderers;
    private Color[] originalColors;

    private float fadeT = 0;
    private float sizeT = 0;

    private bool wasHidden = false;
    private float revealTimer = 0;

    // Use this for initialization
    void Start()
    {
        // Original sprite colours are cached so later frames can scale them by fadeT. Every
        // renderer then starts fully transparent, because multiplying by zero also zeroes alpha.
        renderers = GetComponentsInChildren<SpriteRenderer>();
        var colors = new List<Color>();
        for (var i = 0; i < renderers.Length; i++)
        {
            colors.Add(renderers[i].color);
        }

        originalColors = colors.ToArray();

        //cache the garage camera as the target
        if (target == null)
        {
            target = GarageCameraController.Instance.transform;
        }

        for (var i = 0; i < renderers.Length; i++)
        {
            renderers[i].color = originalColors[i] * 0;
        }
    }

    void LateUpdate()
    {
        // Any collider between the light and the target counts as blocking, and the glow is
        // hidden.
        var inSight = !Physics.Linecast(transform.position, target.position);

        if (inSight)
        {
            var angle = GetAngle();
            // Maps the angle to 0..1: 0° gives 1, 60° gives 0.5, and 120° or more gives 0. The two
            // curves then shape that value.
            var angleFadeT = 1 - Mathf.Clamp01(angle / 120.0f);

            if (wasHidden)
            {
                // During a reveal, the lerp factor is the time since the glow reappeared. At 0.5
                // s, each frame moves halfway to the curve values; once the factor passes 1, Lerp
                // clamps and the values match the curves exactly.
                revealTimer += Time.deltaTime;

                if (revealTimer > 1.0f)
                {
                    wasHidden = false;
                }

                var targetFadeT = angleFade.Evaluate(angleFadeT);
                var targetSizeT = angleSize.Evaluate(angleFadeT);

                fadeT = Mathf.Lerp(fadeT, targetFadeT, revealTimer);
                sizeT = Mathf.Lerp(sizeT, targetSizeT, revealTimer);
            }
            else
            {
                fadeT = angleFade.Evaluate(angleFadeT);
                sizeT = angleSize.Evaluate(angleFadeT);
            }
        }
        else
        {
            revealTimer = 0;
            wasHidden = true;
            // Blocked glows decay toward zero at a frame-rate-scaled factor of 5 per second, and
            // the reveal timer restarts from zero for the next sighting.
            fadeT = Mathf.Lerp(fadeT, 0, Time.deltaTime * 5);
            sizeT = Mathf.Lerp(sizeT, 0, Time.deltaTime * 5);
        }

        for (var i = 0; i < renderers.Length; i++)
        {
            renderers[i].color = originalColors[i] * fadeT;
        }

        // Scales the whole light object, so a sizeT of zero makes it vanish even if the colours
        // are not yet zero.
        transform.localScale = Vector3.one * sizeT;

        var trueTargetDir = (target.position -
        transform.position).normalized;
        rotateRoot.rotation = Quaternion.LookRotation(trueTargetDir);
    }

    public float GetAngle()
    {
        // Compares the light's backward direction with the target's forward direction, both
        // flattened onto the ground plane, so height differences do not change the angle.
        var forward = -transform.forward;
        forward.y = 0;
        var angle_to = target.forward;

        angle_to.y = 0;

        var ang = Vector3.Angle(forward, angle_to);
        return ang;
    }
}
