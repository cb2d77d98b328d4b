/*
 * Drives the game's start-up through the engine test loop and checks what the boot leaves behind.
 * Each test registers and loads the init scene and steps the engine once, then inspects the
 * results: the splash image's fade, the scenes loaded and unloaded, crash reporting and analytics
 * as gated by the consent flags, the persistent root object and the generic singletons. The
 * constructor resets the crash reporter's extra data, the analytics state and both consent flags,
 * so each test starts from an enforced-consent country with no agreement. A test that needs other
 * consent flags sets them before calling Boot.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class BootTests : EngineTest
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this reset runs before every test. The
    /// default it leaves, enforced and not agreed, is the case in which the theory below expects
    /// nothing to start.
    /// </summary>
    public BootTests()
    {
        Crasheye.CleanExtraData();
        Umeng.UMCommon.Reset();
        CMPGDPRUtilsHelp.SetEnforcedCountry(true);
        CMPGDPRUtilsHelp.SetAgreed(false);
    }

    /// <summary>
    /// Stepping once lets the init scene's objects come into being before the object named "Splash"
    /// is looked up. Its Image is returned so that callers can watch its alpha as the fade runs.
    /// </summary>
    private static Image Boot()
    {
        InitScene.Register();
        InitScene.Load();
        EngineLoop.Step();
        return GameObject.Find("Splash").GetComponent<Image>();
    }

    [Fact]
    public void InitSceneFadesTheSplashLoadsSplashAndUnloadsInit()
    {
        // Consent is given before the boot, so that the crash reporter's "init" entry and the
        // analytics start can be checked once init has unloaded.
        CMPGDPRUtilsHelp.SetAgreed(true);
        Image splash = Boot();

        // At 0.35 s the fade is under way, with alpha strictly between 0.01 and 0.99. The splash
        // scene is already loaded, but initFade is not set yet.
        EngineLoop.RunFor(0.35f);
        Assert.InRange(splash.color.a, 0.01f, 0.99f);
        Assert.True(SceneManager.GetSceneByName("splash").isLoaded);
        Assert.False(SplashMenuController.initFade);

        // Init must unload within 2 s. By then the alpha is exactly 0 and initFade has flipped to
        // true.
        Assert.True(EngineLoop.RunUntil(() => !SceneManager.GetSceneByName("init").isLoaded, 2f));
        Assert.Equal(0f, splash.color.a);
        Assert.True(SplashMenuController.initFade);
        Assert.NotNull(Object.FindObjectOfType<SplashMenuController>());
        Assert.Equal("ok", Crasheye.ExtraData["init"]);
        Assert.True(Umeng.Analytics.Started);

        // An unload of a scene that isn't loaded leaves the queue; the load after it still runs.
        var scenes = new GameObject("Scenes").AddComponent<AsyncSceneManager>();
        // The queue counts as drained once ItemCount reaches zero within 1 s. The race scene being
        // loaded afterwards shows that the failed unload did not hold up the load behind it.
        scenes.AsyncLoad("race", AsyncSceneManager.ActionType.UNLOAD);
        scenes.AsyncLoad("race", AsyncSceneManager.ActionType.LOAD);
        Assert.True(EngineLoop.RunUntil(() => scenes.ItemCount() == 0, 1f));
        Assert.True(SceneManager.GetSceneByName("race").isLoaded);
    }

    [Theory]
    [InlineData(true, false, false)]
    [InlineData(false, false, true)]
    [InlineData(true, true, true)]
    public void CrashReportingAndAnalyticsStartOnlyOutsideGdprOrWithConsent(bool enforced, bool agreed, bool started)
    {
        // Traced through the three rows: enforced without agreement starts nothing. Not enforced,
        // or enforced with agreement, starts all three: the crash reporter's "init" entry, the
        // analytics initialisation and the analytics start.
        CMPGDPRUtilsHelp.SetEnforcedCountry(enforced);
        CMPGDPRUtilsHelp.SetAgreed(agreed);
        Boot();
        Assert.Equal(started, Crasheye.ExtraData.ContainsKey("init"));
        Assert.Equal(started, Umeng.UMCommon.Initialized);
        Assert.Equal(started, Umeng.Analytics.Started);
    }

    [Fact]
    public void PersistentRootsAreSpawnedOnceAndOutliveSceneLoads()
    {
        Boot();
        // The root sits in the DontDestroyOnLoad scene, which is what keeps it alive through the
        // single-mode scene load below.
        Singleton root = Singleton.Instance;
        Assert.NotNull(root);
        Assert.Equal("DontDestroyOnLoad", root.gameObject.scene.name);

        // The init scene again (as a return to it would): its controller spawns nothing and goes away.
        SceneManager.LoadScene(Singleton.initScene);
        EngineLoop.Step();
        Assert.Single(Object.FindObjectsOfType<Singleton>());
        Assert.Same(root, Singleton.Instance);
        Assert.Null(Object.FindObjectOfType<SingletonInstanceController>());

        // A copy of the root destroys itself at once.
        GameObject copy = Object.Instantiate(root.gameObject);
        Assert.True(copy == null);
        Assert.Same(root, Singleton.Instance);
    }

    [Fact]
    public void PauseOfThirtySecondsOrMoreSetsReloadEconomy()
    {
        Boot();
        // reloadEconomy is a private instance field, so it is read through reflection on the live
        // Singleton.
        FieldInfo reload = typeof(Singleton).GetField("reloadEconomy", BindingFlags.NonPublic | BindingFlags.Instance);

        // A 29 s pause stays under the threshold and leaves the flag false. A 30.5 s pause sets
        // it, and the very next step clears it again.
        EngineLoop.SendApplicationPause(true);
        EngineLoop.RunFor(29f);
        EngineLoop.SendApplicationPause(false);
        Assert.False((bool)reload.GetValue(Singleton.Instance));

        EngineLoop.SendApplicationPause(true);
        EngineLoop.RunFor(30.5f);
        EngineLoop.SendApplicationPause(false);
        Assert.True((bool)reload.GetValue(Singleton.Instance));
        EngineLoop.Step();
        Assert.False((bool)reload.GetValue(Singleton.Instance));
    }

    [Fact]
    public void GenericSingletonsAreCreatedLazilyOnceAndInitialised()
    {
        // As in a new process, where no test has made the singleton yet.
        typeof(Singleton<NativeHelper>).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // Counts log lines carrying NativeHelper's memory message; the test takes each such line
        // as one initialisation.
        int inits = 0;
        EngineLoop.OnLog += Count;
        // The handler is detached in finally, so a failing assertion does not leave it on the
        // engine log for later tests.
        try
        {
            NativeHelper first = NativeHelper.Instance;
            Assert.Same(first, NativeHelper.Instance);
            Assert.Equal(1, inits);
        }
        finally
        {
            EngineLoop.OnLog -= Count;
        }

        // Destroying the dispatcher's object immediately makes the next access build a fresh,
        // different instance instead of handing back the destroyed one.
        UnityThreadDispatcher dispatcher = UnityThreadDispatcher.Instance;
        Assert.Equal("DontDestroyOnLoad", dispatcher.gameObject.scene.name);
        Assert.Same(dispatcher, UnityThreadDispatcher.Instance);
        Object.DestroyImmediate(dispatcher.gameObject);
        Assert.NotNull(UnityThreadDispatcher.Instance);
        Assert.NotSame(dispatcher, UnityThreadDispatcher.Instance);

        void Count(string line)
        {
            if (line.Contains("NativeHelper-------totalMemory")) inits++;
        }
    }
}
