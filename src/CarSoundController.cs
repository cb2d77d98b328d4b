using UnityEngine;

/// <summary>
/// The sound object of a car (engine and effects, as child AudioSources). mute silences them all;
/// recoverSound turns them back on.
/// </summary>
public class CarSoundController : MonoBehaviour
{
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
        foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true))
        {
            source.mute = value;
        }
    }
}
