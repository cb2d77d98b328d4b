using UnityEngine;

/// <summary>
/// A car's visual effects: the tire marks (TireMarkGenerators, on while the car drifts), smoke
/// from the rear tires (tires 0 and 1) while a visible car drifts, sparks where it hits something,
/// the shadow's alpha, and whether any of the car's renderers is visible.
/// </summary>
public class CarEffectsController : MonoBehaviour
{
    /// <summary>Tells whether the car is seen: any of its renderers is visible.</summary>
    public class VisibilityHelper
    {
        public Transform root;

        public bool IsVisible()
        {
            if (root == null) return false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (r.isVisible) return true;
            }
            return false;
        }
    }

    public VisibilityHelper visibilityHelper = new VisibilityHelper();

    private ArcadeCarController car;

    void Awake()
    {
        car = GetComponent<ArcadeCarController>();
        visibilityHelper.root = transform;
        if (car != null)
        {
            car.OnDriftStarted += StartTireMarks;
            car.OnDriftEnded += EndTireMarks;
        }
    }

    void OnDestroy()
    {
        if (car != null)
        {
            car.OnDriftStarted -= StartTireMarks;
            car.OnDriftEnded -= EndTireMarks;
        }
    }

    void FixedUpdate()
    {
        ParticleManager particles = ParticleManager.ptr;
        if (car == null || particles == null || !car.IsDrifting() || !visibilityHelper.IsVisible()) return;
        for (int i = 0; i < 2 && i < car.tires.Count; i++)
        {
            if (!car.tires[i].IsGrounded() || !particles.CanEmitSmoke()) continue;
            var smoke = new ParticleSystem.EmitParams();
            smoke.position = car.tires[i].transform.position;
            smoke.velocity = car.velocity * 0.2f + Vector3.up;
            smoke.startLifetime = 1f;
            particles.smokeParticles.Emit(smoke, 1);
        }
    }

    void OnCollisionEnter(Collision col)
    {
        if (car != null && ParticleManager.ptr != null && col.contacts.Length > 0)
        {
            ParticleManager.ptr.HitParticles(col.contacts[0].point, transform.forward, car.velocity);
        }
    }

    private void StartTireMarks()
    {
        foreach (var generator in car.TireMarkGenerators)
        {
            if (generator != null) generator.enabled = true;
        }
    }

    /// <summary>Stops the current tire marks; they start again on the next drift.</summary>
    public void EndTireMarks()
    {
        if (car == null) return;
        foreach (var generator in car.TireMarkGenerators)
        {
            if (generator != null) generator.enabled = false;
        }
    }

    public void SetAlpha(float a)
    {
        if (car != null && car.shadow != null)
        {
            car.shadow.SetAlpha(a);
        }
    }
}
