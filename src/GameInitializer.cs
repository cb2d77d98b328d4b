/*
 * Boots the game: keeps the screen awake, loads the splash scene, runs a fade on the splash image
 * and, through a callback chained onto that fade, unloads the init scene and sets the splash
 * menu's fade flag. Crash reporting and analytics start in Start only when the consent check
 * allows.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VallaNex;
using VallaNex.Easing;

public class GameInitializer : ActionBehaviour {

    public Image splash;

    void Awake() {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        ALRALOR.Debugger.LogFormatColor("yellow", "OperatingSystem = {0}", SystemInfo.operatingSystem);
        AsyncSceneManager.Instance.AsyncLoad(Singleton.splashScene,
                              AsyncSceneManager.ActionType.LOAD);
        actionHandler.FadeTo(splash.gameObject, 1f, 0f, 0.7f, EasingType.EASE_OUT).Func(
            gameObject, (GameObject go) => SplashMenu());
    }

    void Start() {
        Init3thSdks();
    }

    void UmengInit() {
        //初始化
        if (true) {
            string appKey = "UMENG_APP_KEY";
            string channel = "android";
            Umeng.UMCommon.Init(appKey, channel, Umeng.UMCommon.DeviceType.Phone, null);
        }
        //开启
        if (true) {
            Umeng.Analytics.Start();
        }
    }

    void CrasheyeInit() {
        // Clearing first leaves "init" as the only extra data entry.
        Crasheye.CleanExtraData();
        Crasheye.AddExtraData("init", "ok");
    }

    void Init3thSdks() {
        Boolean enableGDPR = true;
        // True outside GDPR-enforced countries or after agreement; an enforced country without
        // agreement gives false and skips both SDKs.
        enableGDPR = !CMPGDPRUtilsHelp.checkIsGDPREnforcedCountry() || CMPGDPRUtilsHelp.checkIfGDPRAgreedAdStayInformed();
        if(enableGDPR) {
            CrasheyeInit();
            UmengInit();
        }
    }

    void SplashMenu() {
        AsyncSceneManager.Instance.AsyncLoad(Singleton.initScene,
                         AsyncSceneManager.ActionType.UNLOAD);
        SplashMenuController.initFade = true;
    }
}
