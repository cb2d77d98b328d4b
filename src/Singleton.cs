/*
 * Keeps one Singleton object alive across scene loads, holds the scene names that Utils and
 * ChatClient compare against, and times how long the app stayed paused.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class Singleton : ActionBehaviour
{
    public static Singleton Instance;

#region SceneNames
    public static string mainmenuScene = "mainmenuNew";
    public static string splashScene = "splash";
    public static string initScene = "init";
#endregion
    
    private bool reloadEconomy = false;
    
    private float pauseTime = 0;
    private bool wasPaused = false;
    
    void Awake()
    {
        // The first instance survives scene loads; any later copy destroys its own game object at
        // once.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            Debug.Log("Singletons gameobject already exists, destroying this one");
            DestroyImmediate(gameObject);
        }
    }
    
    void Update()
    {


        if (reloadEconomy)
        {
            reloadEconomy = false;
        }
        
    }
    
    
    /// <summary>
    /// Pause timing runs only when no GameManager exists. A resume after 30 seconds or more sets
    /// reloadEconomy, which Update clears on the next frame.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (GameManager.Instance == null)
        {
            if (pauseStatus)
            {
                wasPaused = true;
                pauseTime = Time.realtimeSinceStartup;
            }
            else if (wasPaused)
            {
                float secs = Time.realtimeSinceStartup - pauseTime;
                Debug.Log("Resumed after " + secs.ToString("0.00") + " secs");
                if (secs >= 30.0f)
                {
                    reloadEconomy = true;
                }
                else
                {
                    reloadEconomy = false;
                }
                wasPaused = false;
            }
        }
    }
    
    
}
