using GameServer;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class AnalyticsTests : ServerTest
{
    public AnalyticsTests()
    {
        lock (JavaStandIns.InfocRows) JavaStandIns.InfocRows.Clear();
    }

    private static (string table, string content)[] Rows()
    {
        lock (JavaStandIns.InfocRows) return JavaStandIns.InfocRows.ToArray();
    }

    private static InfocNativeUtil ActiveInfoC()
    {
        return new GameObject("InfoC").AddComponent<InfocNativeUtil>();
    }

    [Fact]
    public void TableRowsAreReportedOnlyOnceTheAnalyticsObjectIsActive()
    {
        object[] row = InfocEconomy.GetEconomyInfocDatas(2, 15, "car", 0, "coinConversion", (int)InfocEconomyAction.TRANSACTION_CURRENCY);
        InfocManager.Instance.InfocUpLoad(InfocType.Economy, row);
        Assert.Empty(Rows());

        ActiveInfoC();
        InfocManager.Instance.InfocUpLoad(InfocType.Economy, row);
        InfocAdsVedio.Instance.entranceUpLoad(adsVedioEntrance.Entrance_Sign, adsVedioEntranceAction.EntranceAction_Click);
        InfocInterstitialAds.Instance.interstitialAdsUpLoad(AdsInterstSource.Offer_Source_Business, AdsInterstStatus.AdsInterStatus_Succ);

        var rows = Rows().Where(r => !r.table.EndsWith("_games_racedata")).ToArray();
        Assert.Equal(3, rows.Length);
        Assert.Equal(new InfocEconomy().TableName, rows[0].table);
        Assert.Contains("currency_number=15", rows[0].content);
        Assert.Contains("purchase_item=coinConversion", rows[0].content);
        Assert.Contains("entrance_action=2", rows[1].content);
        Assert.Contains("network=3", rows[2].content);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, false)]
    public void AfterTheStartsLoginTheSharedConfigTurnsAnalyticsOnUnlessDisabled(int disabled, bool active)
    {
        Server.SharedSave = CLZF2.Compress(System.Text.Encoding.UTF8.GetBytes("{\"DisableInfoc\":" + disabled + "}"));
        InitScene.ServerUrl = Server.Url;
        InitScene.Register();
        InitScene.Load();
        bool loaded = false;
        Action<CloudPlayerPrefs> onLoaded = prefs => loaded |= prefs.IsShared;
        CloudPlayerPrefs.OnLoaded += onLoaded;
        try
        {
            Assert.True(EngineLoop.RunUntil(() => loaded, 10f));
        }
        finally
        {
            CloudPlayerPrefs.OnLoaded -= onLoaded;
            InitScene.ServerUrl = null;
        }
        Assert.Equal(active, GameObject.Find("InfoC") != null);
        InfocManager.Instance.InfocUpLoad(InfocType.Connection, 3, 1);
        Assert.Equal(active, Rows().Any(r => r.table == new InfocConnection().TableName));
    }

    [Fact]
    public void PauseMenuExitAndNetSdkStatsAreReported()
    {
        ActiveInfoC();
        new GameObject("Pause").AddComponent<PauseMenu>().Exit();
        NetHandler.Instance.OnStatRecieveData("net_stats", "rtt=40");

        var rows = Rows();
        Assert.Contains(rows, r => r.table.EndsWith("_games_racedata") && r.content.Contains("race_status=4"));
        Assert.Contains(rows, r => r.table == "net_stats" && r.content.StartsWith("rtt=40&network=3&openudid="));
    }

    [Fact]
    public void PerformanceReportIsSignedAndItsEventsClearedOnceSent()
    {
        Environment.SetEnvironmentVariable("http_proxy", Server.Url);
        EngineLoop.RegisterScene(Singleton.mainmenuScene, () =>
        {
            new GameObject("Backend").AddComponent<Backend>().ServerUrl = Server.Url;
            new GameObject("Performance").AddComponent<CheetahPerformance>();
        });
        SceneManager.LoadScene(Singleton.mainmenuScene);
        EngineLoop.Step();

        // A finished backend request is timed under its protocol code.
        bool done = false;
        HttpHelper.Instance.Request(Server.Url + "/highscores/list?track=1", null, null, r => done = true);
        Assert.True(EngineLoop.RunUntil(() => done, 5f));

        // Every protocol with events goes out once (earlier tests' connections may have left some).
        CheetahPerformance.Send();
        Func<PerformanceReport[]> timed = () => Server.PerformanceReports.Where(r => r.Fields["protocolVer"] == "1005").ToArray();
        Assert.True(EngineLoop.RunUntil(() => timed().Length == 1, 5f));
        PerformanceReport report = timed()[0];
        Assert.Equal(Backend.Instance.myDevice, report.Fields["hardid"]);
        Assert.Single(report.Content["list"].AsArray());

        EngineLoop.Run(30);
        CheetahPerformance.Send();
        EngineLoop.Run(30);
        Assert.Single(timed());
    }
}
