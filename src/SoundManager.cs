/*
 * Finds a clip by name in the sounds list and plays it on a single source, so a new sound cuts off
 * the one already playing. The background and foreground hooks mute and unmute that source.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays the menu and race sound effects by name (the clip's name) on one AudioSource.
/// </summary>
public class SoundManager : SingletonMono<SoundManager>
{
    public List<AudioClip> sounds = new List<AudioClip>();
    public AudioSource source;

    public void PlaySound(string name)
    {
        // The first clip with a matching name wins, and null entries are skipped.
        AudioClip clip = sounds.Find(c => c != null && c.name == name);
        if (clip == null)
        {
            Debug.Log("SoundManager: no sound " + name);
            return;
        }
        if (source == null)
        {
            // A source is created on the first play if none was assigned.
            source = gameObject.AddComponent<AudioSource>();
        }
        source.clip = clip;
        source.Play();
    }

    public void OnSoundWillEnterBackground()
    {
        if (source != null)
        {
            source.mute = true;
        }
    }

    public void OnSoundWillEnterForeground()
    {
        if (source != null)
        {
            source.mute = false;
        }
    }
}
