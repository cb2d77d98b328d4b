/*
 * Plays one looping AudioSource per engine sample and mixes them by a simulated RPM. SetRPMFactor
 * eases gearTimer toward a 0..1 factor. Each Update, gearTimer within the current gear's time maps
 * to an RPM between that gear's low and high RPM. Every sample whose rpmStart..rpmEnd range
 * contains that RPM gets a pitch scaled by the sample's ratio and a volume that fades near the
 * range edges; the other sources go to volume 0. Sources and samples are matched by index, so
 * engineSamples needs at least as many entries as engineSources.
 */
using System.Collections.Generic;
using UnityEngine;

public class EngineSoundController : MonoBehaviour
{
    [System.Serializable]
    public class GearData
    {
        public float time;
        public float lowRPM;
        public float highRPM;
    }
    float rpm;
    int currentGear;
    float gearTimer;
    float gearTimerPrevious;
    int currentID;
    float crossFadeTimer;
    float engineStartVolume;
    float previousStartVolume;
    int firstID;
    int secondID;
    float randomTimer;
    bool m_bMuteFlag = false;

    public List<AudioSource> engineSources         = new List<AudioSource>();
    public List<EngineSoundSample> engineSamples   = new List<EngineSoundSample>();
    public List<GearData> gears                   = new List<GearData>();

    [System.Serializable]
    public class EngineSoundSample
    {
        public AudioClip sound;
        public float rpm;
        public float rpmStart;
        public float rpmEnd;

        [HideInInspector] public float ratio;
        [HideInInspector] public float range;
        [HideInInspector] public float oldVolume;
        [HideInInspector] public float oldPitch;

        public void Init()
        {
            // Example: rpm 3000 and rpmEnd 4500 give ratio 1.5 and range 1500.
            ratio = rpmEnd / rpm;
            range = rpmEnd - rpm;
        }
    }

    public void mute()
    {
        m_bMuteFlag = true;
    }

    public void recoverSound()
    {
        m_bMuteFlag = false;
    }

    private float defaultRPM = 800;
    private int previousID = -1;
    private int currentSample = -1;
    private int previousSample = -1;
    private float crossFadeTime = 0.1f;
    private float volumeFactor = 1.0f;
    private float pitchFactor = 1.0f;

    public void SetVolumeFactor(float factor) {
        volumeFactor = factor;
    }

    public void SetPitchFactor(float factor) {
        pitchFactor = factor;
    }

    void Start()
    {
        for (int i = 0; i < engineSources.Count; i++) {

            engineSamples[i].Init();
            engineSources[i].volume = 0;
            engineSources[i].clip = engineSamples[i].sound;
        }
    }

    public void SetRPMFactor(float factor)
    {
        // t = deltaTime × 10 is about 0.167 at 60 fps, so gearTimer moves about a sixth of the way
        // to factor each frame, kept within 0..1.
        gearTimer =  Mathf.Clamp01 ( Mathf.Lerp ( gearTimer, factor, Time.deltaTime * 10 ) );
    }

    void Update()
    {
        // Nothing runs until GameManager.Instance exists.
        if (GameManager.Instance == null) {

            return;
        }

        randomTimer += (Time.deltaTime * 10);
        // A ±1% pitch wobble from a sine whose input advances by 10 per second.
        float rpmRandom = 1 + Mathf.Sin(randomTimer) * 0.01f;
        GearData gearData = gears[currentGear];
        

        bool rising = false;
        // Compares against last frame's value before clamping; the result picks the fade direction
        // near the top of a sample's range.
        if(gearTimer > gearTimerPrevious)
            rising = true;
        gearTimerPrevious = gearTimer;
        gearTimer = Mathf.Clamp ( gearTimer, 0, gearData.time );
        
        float gearT = Mathf.Clamp01 ( gearTimer / gearData.time );
        // Example: lowRPM 1000, highRPM 7000, gear time 1 and gearTimer 0.5 give rpm 4000.
        rpm = Mathf.Lerp ( gearData.lowRPM, gearData.highRPM, gearT);

        for(int i = 0; i < engineSources.Count; i++)
        {
            AudioSource currentAudioSource = engineSources[i];
            EngineSoundSample currentSample = engineSamples[i];

            // These locals shadow the fields of the same name; the fields are applied through
            // this. below. Out of range, the source keeps its current pitch.
            float volumeFactor = 0;
            float pitchFactor = currentAudioSource.pitch;

            if(rpm >= currentSample.rpmStart && rpm < currentSample.rpmEnd)
            {
                float rpmScale = rpm - currentSample.rpm;
                
                // The base volume runs from 0.4 at gearT 0 to 1.0 at gearT 1.
                float factorTarget = 0.4f + gearT * 0.6f;
                float toptierAdditionRPM = 1000;
                // Samples after the first fade in over the first 1000 RPM of their range: with
                // rpmStart 3000 and rpm 3500, the volume is half of factorTarget.
                if(rpm < currentSample.rpmStart + toptierAdditionRPM && i > 0)
                {
                    factorTarget = Mathf.Lerp(0,factorTarget, ( rpm - currentSample.rpmStart ) / toptierAdditionRPM);
                }
                // In the last 250 RPM of any sample but the last: with rpmEnd 5000 and rpm 4900, t
                // is 0.4, so a rising RPM gives 0.6 of factorTarget and a falling RPM gives 0.4.
                if(rpm > currentSample.rpmEnd - toptierAdditionRPM * 0.25f && i < engineSamples.Count - 1)
                {
                    if(rising)
                        factorTarget = Mathf.Lerp(factorTarget,0, ( currentSample.rpmEnd - rpm ) / (toptierAdditionRPM*0.25f));
                    else
                        factorTarget = Mathf.Lerp(0, factorTarget, ( currentSample.rpmEnd - rpm ) / (toptierAdditionRPM*0.25f));
                }
                // Example: sample rpm 3000, ratio 1.5, range 1500 and rpm 3750 give a pitch of
                // 1.25 before the wobble and the factor are applied; an RPM below the sample's rpm
                // gives a pitch under 1.
                pitchFactor = Mathf.LerpUnclamped ( 1, currentSample.ratio, rpmScale / currentSample.range ) * rpmRandom * this.pitchFactor;
                volumeFactor = Mathf.Clamp01 ( factorTarget ) * this.volumeFactor;
            }

            // Pitch and volume are written only when they move more than 0.05 from the last
            // written value; smaller changes are held back.
            if(Mathf.Abs( currentSample.oldPitch - pitchFactor ) > 0.05f)
            {
                currentSample.oldPitch = pitchFactor;
                currentAudioSource.pitch = pitchFactor;
            }
            if(Mathf.Abs( currentSample.oldVolume - volumeFactor ) > 0.05f)
            {
                currentSample.oldVolume = volumeFactor;
                currentAudioSource.volume = volumeFactor;
            }
            else if( currentSample.oldVolume > volumeFactor && volumeFactor < 0.05f && currentAudioSource.volume > 0 )
            {
                currentSample.oldVolume = 0;
                currentAudioSource.volume = 0;
            }
            if ( currentAudioSource != null && currentAudioSource.mute != m_bMuteFlag ) {

                currentAudioSource.mute = m_bMuteFlag;
            }


            // A source is started only when it is active and above volume 0; this code never stops
            // a source, it only sets its volume to 0.
            if(!currentAudioSource.isPlaying && currentAudioSource.gameObject.activeInHierarchy && currentAudioSource.volume > 0)
                currentAudioSource.Play();
        }

    }
    
}
