using System;
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

/// <summary>Backend and account jobs (B1-B9) against the stand-in game server.</summary>
public class AccountTests : ServerTest
{
    public AccountTests()
    {
        PlayerPrefs.DeleteAll();
        AccountHelper.OnRealLogin = true;
        AccountHelper.NewLoggedInType = AccountHelper.LoginType.GUEST;
        AccountHelper.CurLoggedID = string.Empty;
        Backend.AccountStates = AccountState.Normal;
        Facebook.Unity.FBStandIn.Reset();
        UnityEngine.SocialPlatforms.SocialStandIn.Reset();
        // Replies come over real HTTP: frames are paced in real time while waiting for them.
        EngineLoop.RealTime = true;
    }

    public override void Dispose()
    {
        EngineLoop.RealTime = false;
        base.Dispose();
    }

    /// <summary>What the init scene's persistent objects give the backend: Backend pointed at the server, and its helpers.</summary>
    protected Backend Host()
    {
        GameObject go = new GameObject("Backend");
        go.SetActive(false);
        go.AddComponent<UnityThreadDispatcher>();
        go.AddComponent<LocalDataManager>();
        go.AddComponent<ExperienceManager>();
        go.AddComponent<LevelManager>().careerCup = ScriptableObject.CreateInstance<CupDef>();
        go.AddComponent<PopupController>();
        go.AddComponent<Backend>().ServerUrl = Server.Url;
        go.SetActive(true);
        return Backend.Instance;
    }

    protected bool LogIn(Backend backend)
    {
        bool? result = null;
        backend.Login(ok => result = ok);
        Assert.True(EngineLoop.RunUntil(() => result != null, 10f));
        return result.Value;
    }

    [Fact]
    public void LoginSignsCredentialsAndSetsTokenServerTimeProfileAndEconomy()
    {
        Backend backend = Host();
        bool? raised = null;
        Action<bool> onLogin = ok => raised = ok;
        Backend.OnLogin += onLogin;
        try
        {
            Assert.True(LogIn(backend));
        }
        finally
        {
            Backend.OnLogin -= onLogin;
        }

        PlayerRecord player = Server.Players.Values.Single();
        Assert.Equal(backend.myDevice, player.Device);
        Assert.Equal(player.Token, backend.Token);
        Assert.Equal(backend.SessionToken, player.Session);
        Assert.Equal(16, backend.SessionToken.Length);
        Assert.True(raised);
        Assert.True(Backend.HasLoggedIn);
        Assert.Equal(player.Number, MyPlayer.Me.ID);
        Assert.Equal(player.Number, Profile.GetProfile().GetId());
        Assert.Equal(player.Id, PlayerPrefs.GetString("backend_password", ""));
        Assert.InRange(backend.ServerTimeDifference, -2, 2);
        Assert.Equal(1, EconomyHelper.LatestResponse.GetJson("xp").GetInt("level", 0));
        // The reply is kept on the device as the offline save.
        Assert.Equal(player.Number, Singleton<NetCacheDataManager>.Instance.getCacheJson().GetJson("player").GetInt("id", 0));
    }
}
