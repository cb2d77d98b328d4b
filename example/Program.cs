using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Starts the game: loads the "init" scene as the Unity player would, then runs the player loop.
/// Arguments: --seconds N (how long to run, default 5), --no-consent (the GDPR stand-in answers
/// that the player has not agreed, so Crasheye and Umeng stay off; InfoC follows the cloud config),
/// --server (starts the stand-in game server in this process and points the game at it).
/// </summary>
public static class Program
{
    [System.Runtime.InteropServices.DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    public static int Main(string[] args)
    {
        float seconds = 5f;
        int at = Array.IndexOf(args, "--seconds");
        if (at >= 0 && at + 1 < args.Length) seconds = float.Parse(args[at + 1], System.Globalization.CultureInfo.InvariantCulture);
        CMPGDPRUtilsHelp.SetAgreed(!args.Contains("--no-consent"));

        GameServer.Server server = null;
        if (args.Contains("--server"))
        {
            // The server's state is kept beside the device's data, so a saved login is known next start.
            server = GameServer.Server.Start(0, System.IO.Path.Combine(Application.persistentDataPath, "gameserver.json"));
            InitScene.ServerUrl = server.Url;
            Environment.SetEnvironmentVariable("http_proxy", server.Url);
            setenv("http_proxy", server.Url, 1); // the native net library reads libc's copy of the environment
            Console.WriteLine("[Host] game server stand-in on " + server.Url);
        }
        Backend.OnLogin += success => Console.WriteLine("[Host] backend login " + (success ? "succeeded: player " + MyPlayer.Me.ID + ", token " + (Backend.Instance.Token ?? "") : "failed: " + Backend.Message));

        SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine("[Host] scene loaded: " + scene.name + " (" + mode + ")");
        SceneManager.sceneUnloaded += scene => Console.WriteLine("[Host] scene unloaded: " + scene.name);

        InitScene.Register();
        InitScene.Load();
        EngineLoop.RealTime = true;

        Image splash = null;
        bool fadeReported = false;
        float nextReport = 0f;
        while (Time.time < seconds && !EngineLoop.QuitRequested)
        {
            EngineLoop.Step();
            if (splash == null && GameObject.Find("Splash") != null) splash = GameObject.Find("Splash").GetComponent<Image>();
            if (splash != null && Time.time >= nextReport)
            {
                Console.WriteLine("[Host] t=" + Time.time.ToString("0.00") + " splash alpha " + splash.color.a.ToString("0.00"));
                nextReport += 0.2f;
            }
            if (SplashMenuController.initFade && !fadeReported)
            {
                fadeReported = true;
                Console.WriteLine("[Host] SplashMenuController.initFade = true at t=" + Time.time.ToString("0.00"));
            }
        }

        Scene active = SceneManager.GetActiveScene();
        Console.WriteLine("[Host] loaded scenes: " + string.Join(", ", Enumerable.Range(0, SceneManager.sceneCount).Select(i => SceneManager.GetSceneAt(i).name)));
        Console.WriteLine("[Host] persistent root: " + (Singleton.Instance != null ? Singleton.Instance.gameObject.name + " in " + Singleton.Instance.gameObject.scene.name : "none"));
        Console.WriteLine("[Host] Crasheye started: " + Crasheye.ExtraData.ContainsKey("init") + ", Umeng started: " + Umeng.Analytics.Started);
        if (Backend.HasLoggedIn) Console.WriteLine("[Host] balance shown: coins " + CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.SOFT) + ", diamonds " + CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.HARD) + ", keys " + CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.KEY));
        if (server != null) server.Dispose();
        return 0;
    }
}
