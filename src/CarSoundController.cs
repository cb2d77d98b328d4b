using UnityEngine;

/// <summary>
/// The sound object of a car (engine and effects, as child AudioSources). Each frame the engine's
/// rpm follows the car's speed as a fraction of its normal top speed, and runs at idle while the
/// engine is off. mute silences them all; recoverSound turns them back on.
/// </summary>
public class CarSoundController : MonoBehaviour
{
    public ArcadeCarController car;

    private EngineSoundController engine;

    void Awake()
    {
        engine = GetComponentInChildren<EngineSoundController>(true);
        if (car == null)
        {
            car = GetComponentInParent<ArcadeCarController>();
        }
    }

    void Update()
    {
        if (engine == null || car == null) return;
        float factor = car.engineRunning ? car.velocityMagnitude / Mathf.Max(1f, car.GetMaxSpeed()) : 0f;
        engine.SetRPMFactor(Mathf.Clamp01(factor));
    }

    public void mute()
    {
        SetMute(true);
    }

    public void recoverSound()
    {
        SetMute(false);
    }

    private void SetMute(bool value)
    {
        if (engine != null)
        {
            if (value) engine.mute(); else engine.recoverSound();
        }
        foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true))
        {
            source.mute = value;
        }
    }
}
