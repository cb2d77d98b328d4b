using UnityEngine;

/// <summary>
/// A car's blob shadow, a separate object that follows the car on the ground plane below it and
/// turns with it. SetAlpha fades its renderer's colour.
/// </summary>
public class CarShadow : MonoBehaviour
{
    public ArcadeCarController car;
    public float heightOffset = 0.05f;

    private float groundY;

    void Start()
    {
        groundY = transform.position.y;
    }

    void LateUpdate()
    {
        if (car == null) return;
        Vector3 p = car.transform.position;
        transform.position = new Vector3(p.x, groundY + heightOffset, p.z);
        transform.rotation = Quaternion.Euler(0f, car.transform.eulerAngles.y, 0f);
    }

    public void SetAlpha(float a)
    {
        Renderer r = GetComponentInChildren<Renderer>();
        if (r == null || r.sharedMaterial == null) return;
        Color c = r.sharedMaterial.color;
        c.a = a;
        r.sharedMaterial.color = c;
    }
}
