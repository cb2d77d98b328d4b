/*
 * Makes the car body settle with a short, fading bounce each time the component is enabled. Update
 * moves the parent of carMesh up and down on a sine wave whose amplitude shrinks every frame until
 * it reaches zero.
 */
using System.Collections.Generic;
using UnityEngine;

public class GarageCar : MonoBehaviour
{
    public Transform carMesh;
    public GameObject carWindows;
    public GameObject carLights;

    private Transform target;
    private Vector3 originalPosition;

    private float sineTimer = 0.0f;
    private float amplitude = 0.0f;
    private float suspensionHeight = 0.1f;
    private float offset = 1.8f;
    private float speed = 13.0f;
    private float dampen = 0.2f;

    public List<GarageTireController> tireControllers = new List<GarageTireController>();

    // Use this for initialization
    void Awake()
    {
        // The parent is moved rather than the mesh itself, so the mesh keeps its own local offset,
        // and every frame's position is measured from this cached resting point.
        target = carMesh.parent;
        originalPosition = target.localPosition;
    }

    // Use this for initialization
    void Start()
    {
    }

    void OnEnable()
    {
        sineTimer = offset;
        amplitude = suspensionHeight;
    }

    // Update is called once per frame
    void Update()
    {
        sineTimer += Time.deltaTime * speed;
        float newY = Mathf.Sin(sineTimer) * amplitude;
        // Amplitude starts at 0.1 and falls by 0.2 per second, so the bounce dies out after 0.5 s,
        // about one sine period at speed 13. Clamping it at zero leaves the parent exactly at
        // originalPosition.
        amplitude -= Time.deltaTime * dampen;
        if (amplitude <= 0)
        {
            amplitude = 0;
        }
        Vector3 v = originalPosition;
        v += new Vector3(0, newY, 0);
        target.localPosition = v;
    }
}
