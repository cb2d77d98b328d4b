/*
 * Emits one-off collision sparks and decides whether smoke may be emitted, and other code reaches
 * it through the static ptr set in Awake. HitParticles fills the single reused emitParams value
 * again on each call and emits one particle.
 */
using UnityEngine;
using DentedPixel;

public class ParticleManager : MonoBehaviour
{
	public ParticleSystem collisionParticles;
	public ParticleSystem smokeParticles;
	public ParticleSystem turboParticles;
	public int maxSmokeCount = 150;

	private ParticleSystem.EmitParams emitParams;
	private ParticleSystem.Particle p;

	public static ParticleManager ptr = null;

	void Awake()
	{
		ptr = this;
	}

	void Start()
	{

	}

	void Update()
	{

	}

	public bool CanEmitSmoke()
	{
		int num_particles = smokeParticles.particleCount;
		// With maxSmokeCount 150, below 75 live particles always returns true, below 112.5 returns
		// true for 8 of the 10 values of Range(0,10), and otherwise for 5 of 10.
		if(num_particles < maxSmokeCount*0.5f) return true;
		if(num_particles < maxSmokeCount*0.75f) return UnityEngine.Random.Range(0, 10) < 8;
		return UnityEngine.Random.Range(0, 10) < 5;
	}

	public void HitParticles(Vector3 position, Vector3 forward, Vector3 velocity)
	{
		Vector3 randomDirection = UnityEngine.Random.insideUnitSphere;
		forward = UnityEngine.Random.insideUnitSphere.normalized;

		emitParams.position = position; 
		emitParams.velocity = forward * UnityEngine.Random.Range(6.0f, 12.0f) + velocity * 0.4f; 
		emitParams.rotation3D = Quaternion.LookRotation(emitParams.velocity.normalized).eulerAngles;
		emitParams.startSize = UnityEngine.Random.Range(0.25f, 0.32f);
		emitParams.startLifetime = UnityEngine.Random.Range(0.4f, 0.6f);
		emitParams.startColor = Color.yellow;
		collisionParticles.Emit (emitParams, 1);
	}
}
