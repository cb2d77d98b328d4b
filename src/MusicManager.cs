/*
 * Plays background music as named tracks, each an optional intro clip followed by a looping clip,
 * and mutes or restores all game audio when the app leaves or returns to the foreground. PlayMusic
 * picks a track and either starts its intro or stops the source. Update then notices the source is
 * idle and switches to the track's loop clip with looping on. The background and foreground
 * handlers walk the player car, the race cars and the ghost cars, then handle the music source,
 * SoundManager and the race audio listener, in the same order each way.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;

public class MusicManager : MonoBehaviour
{
  /// <summary>
  /// Set by the first instance to run Awake; later instances leave it pointing at the first.
  /// </summary>
  public static MusicManager Instance = null;
  public AudioSource musicSource;
  /// <summary>
  /// Track chosen by PlayMusic. While it is set, Update restarts its loop clip whenever the source
  /// stops, so any Stop call is undone on the next frame.
  /// </summary>
  private MusicManager.MusicTrackDef currentTrack;
  public AudioListener CarEngineInRace;
  public List<MusicManager.MusicTrackDef> music = new List<MusicManager.MusicTrackDef>();

  /// <summary>
  /// Also unmutes, so setting a volume undoes a mute from OnMusicWillEnterBackground.
  /// </summary>
  public void SetVolume(float volume)
  {
    this.musicSource.mute = false;
    this.musicSource.volume = volume;
  }

  public float GetVolume()
  {
    return this.musicSource.volume;
  }

  public void OnMusicWillEnterForeground()
  {
    Debug.Log("alex : OnMusicWillEnterForeground");
    if (GameManager.Instance != null)
    {
      ArcadeCarController playerCar = GameManager.Instance.PlayerCar;
      if (playerCar != null && playerCar.carSounds != null)
        playerCar.carSounds.recoverSound();
      if (GameManager.Instance.Cars != null)
      {
        for (int index = 0; index < GameManager.Instance.Cars.Count; ++index)
        {
          ArcadeCarController car = GameManager.Instance.Cars[index];
          if (car != null && car.carSounds != null)
            car.carSounds.recoverSound();
        }
      }
      else
        Debug.Log("alex : OnMusicWillEnterForeground GameManager.Instance.Cars == null");
      if (GameManager.Instance.ghostCars != null)
      {
        for (int index = 0; index < GameManager.Instance.ghostCars.Count; ++index)
        {
          ArcadeCarController ghostCar = GameManager.Instance.ghostCars[index];
          if (ghostCar != null && ghostCar.carSounds != null)
            ghostCar.carSounds.recoverSound();
        }
      }
      else
        Debug.Log("alex : OnMusicWillEnterForeground GameManager.Instance.ghostCars == null");
    }
    if (this.musicSource != null)
      this.musicSource.mute = false;
    SoundManager.Instance.OnSoundWillEnterForeground();
    // A listener exists only after SetAudioListenerInRace has been called; without one, only the
    // sounds are restored.
    if (this.CarEngineInRace == null)
      return;
    Debug.Log("alex : CarEngineInRace != null");
    this.CarEngineInRace.enabled = true;
  }

  public void OnMusicWillEnterBackground()
  {
    Debug.Log("alex : OnMusicWillEnterBackground");
    if (GameManager.Instance != null)
    {
      ArcadeCarController playerCar = GameManager.Instance.PlayerCar;
      if (playerCar != null && playerCar.carSounds != null)
        playerCar.carSounds.mute();
      if (GameManager.Instance.Cars != null)
      {
        for (int index = 0; index < GameManager.Instance.Cars.Count; ++index)
        {
          ArcadeCarController car = GameManager.Instance.Cars[index];
          if (car != null && car.carSounds != null)
            car.carSounds.mute();
        }
      }
      else
        Debug.Log("alex : GameManager.Instance.Cars == null");
      if (GameManager.Instance.ghostCars != null)
      {
        for (int index = 0; index < GameManager.Instance.ghostCars.Count; ++index)
        {
          ArcadeCarController ghostCar = GameManager.Instance.ghostCars[index];
          if (ghostCar != null && ghostCar.carSounds != null)
            ghostCar.carSounds.mute();
        }
      }
      else
        Debug.Log("alex : GameManager.Instance.ghostCars == null");
    }
    if (this.musicSource != null)
      this.musicSource.mute = true;
    SoundManager.Instance.OnSoundWillEnterBackground();
    if (this.CarEngineInRace == null)
      return;
    Debug.Log("alex : CarEngineInRace != null + CarEngineInRace.enabled = " + this.CarEngineInRace.enabled.ToString());
    this.CarEngineInRace.enabled = false;
  }

  public void SetAudioListenerInRace(AudioListener Listener)
  {
    this.CarEngineInRace = Listener;
  }

  public void Awake()
  {
    if (MusicManager.Instance != null)
      return;
    MusicManager.Instance = this;
  }

  private void Start()
  {
  }

  /// <summary>
  /// Also the second half of playback: once an intro clip ends, isPlaying turns false and the loop
  /// clip takes over, with the volume read from settings again.
  /// </summary>
  private void Update()
  {
    if (this.currentTrack == null || this.musicSource == null || this.musicSource.isPlaying)
      return;
    this.musicSource.volume = SettingsManager.GetFloat("music_volume");
    this.musicSource.clip = this.currentTrack.loop;
    this.musicSource.loop = true;
    this.musicSource.Play();
  }

  public void PlayMusic(string name)
  {
    for (int index = 0; index < this.music.Count; ++index)
    {
      MusicManager.MusicTrackDef musicTrackDef = this.music[index];
      // The first track with a matching ID is taken. Asking for the track that is already current
      // does nothing, so its playback is not restarted.
      if (musicTrackDef.ID == name && this.currentTrack != musicTrackDef)
      {
        this.currentTrack = musicTrackDef;
        if (this.currentTrack.intro != null)
        {
          this.musicSource.volume = SettingsManager.GetFloat("music_volume");
          this.musicSource.clip = this.currentTrack.intro;
          this.musicSource.Play();
          this.musicSource.loop = false;
          break;
        }
        // A track without an intro stops the source, so Update starts its loop clip on the next
        // frame.
        this.musicSource.Stop();
        break;
      }
    }
  }

  public void PlayRandomRaceMusic()
  {
    // The integer overload of Random.Range excludes its maximum. With five entries in music the
    // result is 1 to 4, giving IDs RACE_MUSIC1 to RACE_MUSIC4. An ID with no matching entry leaves
    // the current music playing.
    int track = UnityEngine.Random.Range(1, this.music.Count);
    this.PlayMusic("RACE_MUSIC" + track);
  }

  [System.Serializable]
  public class MusicTrackDef
  {
    public string ID;
    public AudioClip intro;
    public AudioClip loop;
  }
}
