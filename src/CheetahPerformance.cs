/*
 * Collects network performance events, keyed by a numeric protocol code, and uploads them in
 * batches to a report URL. The handlers subscribed in Awake turn connection results, drops,
 * disconnects, completed HTTP requests to selected endpoints, race ping and matchmaking start into
 * Event calls. Update calls Send every 30 seconds while the main menu is showing. Send builds one
 * signed request body per protocol code, and SendLoop sends these one at a time, each completion
 * starting the next. The pending events live in static collections shared by every instance of the
 * component.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Security.Cryptography;
using System.Text;

public class CheetahPerformance : MonoBehaviour
{
    const bool UseTestServer = false;
    const string AppId = "YOUR_APP_ID";
    const string LiveServerUrl = "http://sknet.game.example/agent/report";
    const string TestServerUrl = "http://203.0.113.10/agent/report";

    public static string ServerUrl
    {
        get
        {
            return LiveServerUrl;
        }
    }

    /// <summary>
    /// Pending events per protocol code. Events are removed only after an upload that carried them
    /// succeeds, so a failed upload is sent again with any events added later.
    /// </summary>
    static Dictionary<int, List<SimpleJson.JsonObject>> events = new Dictionary<int, List<SimpleJson.JsonObject>>();

    /// <summary>
    /// Holds the requests built by the most recent Send. Each Send clears and rebuilds it.
    /// </summary>
    static Queue<Request> requests = new Queue<Request>();

    /// <summary>
    /// Builds "k1=v1&amp;k2=v2" in the dictionary's enumeration order. Send hashes this exact
    /// string, so the signed text and the sent text match.
    /// </summary>
    static string GetUrlParams(Dictionary<string, string> dict)
    {
        List<string> pairs = new List<string>();

        foreach (var p in dict)
        {
            pairs.Add(p.Key + "=" + p.Value);
        }

        return string.Join("&", pairs.ToArray());
    }

    /// <summary>
    /// Appends one record to the list for protocolCode, creating the list on first use. The record
    /// holds a millisecond timestamp, the delay and the state (both as strings), the current
    /// network type, and metadata when given.
    /// </summary>
    public static void Event(int protocolCode, float ping, string responseCode, SimpleJson.JsonObject metadata = null)
    {
        if(!events.ContainsKey(protocolCode))
        {
            events[protocolCode] = new List<SimpleJson.JsonObject>();
        }

        var json = new SimpleJson.JsonObject();
        json["time"] = Utils.TimestampMillis().ToString();
        json["delay"] = ping.ToString();

        switch (Application.internetReachability)
        {
            case NetworkReachability.NotReachable:
                json["net"] = "offline";
                break;
            case NetworkReachability.ReachableViaCarrierDataNetwork:
                json["net"] = "mobiledata";
                break;
            case NetworkReachability.ReachableViaLocalAreaNetwork:
                json["net"] = "wifi";
                break;
        }

        json["state"] = responseCode;

        if(metadata != null)
        {
            json["metadata"] = metadata;
        }

        events[protocolCode].Add(json);
    }

    public static void Send()
    {
        // Drops any requests a previous loop had not sent yet. Their events are still in events,
        // so they go into the rebuilt bodies below.
        requests.Clear();

        var protocols = new List<int>(events.Keys);

        foreach(var p in protocols)
        {
            var json = new SimpleJson.JsonObject();
            json["model"] = SystemInfo.deviceModel;
            // The list is serialized into the content string a few lines down, so events added
            // after this point are not in this body.
            json["list"] = events[p];

            var dict = new Dictionary<string, string>
            {
                { "appId", AppId },
                { "protocolVer", p.ToString() },
                { "hardid", Backend.Instance.myDevice },
                { "version", Application.version },
                { "content", json.ToString() },
            };

            var urlContent = GetUrlParams(dict);
            // Appends Sign, the upper-cased Utils.MD5 result over the full parameter string, to
            // the body.
            var hash = Utils.MD5(urlContent).ToUpper();
            var content = urlContent + "&Sign=" + hash;

            // Copies the list so the request remembers exactly which events it carried. The
            // success callback removes only those.
            var req = new Request() {content = content, protocol =  p, list = new List<SimpleJson.JsonObject>(events[p])};
            requests.Enqueue(req);
        }

        SendLoop();
    }

    public static void SendLoop()
    {
        // Stops the chain outside the main menu. Queued requests stay put until the next Send
        // rebuilds the queue.
        if(!Utils.IsMainMenu())
        {
            // Just do this in mainmenu
            return;
        }

        if(requests.Count > 0)
        {
            var req = requests.Dequeue();

            Debug.Log("Sending performance stats to protocol " + req.protocol + ", TestServer: " + UseTestServer);

            var content = Encoding.UTF8.GetBytes(req.content);

            // The callback calls SendLoop whether or not the upload succeeded, so requests go out
            // one after another. A failed request keeps its events for the next Send.
            HttpHelper.Instance.Request(ServerUrl, content, null, (r) =>
            {
                if(r.Success)
                {
                    Debug.Log("Performance API HTTP send ok!");
                    // Only the events this request carried; those added while it was on its way stay.
                    if (events.ContainsKey(req.protocol))
                    {
                        events[req.protocol].RemoveAll(req.list.Contains);
                        // Removes empty codes so the next Send builds no request for them.
                        if (events[req.protocol].Count == 0) events.Remove(req.protocol);
                    }
                }

                SendLoop();
            });
        }
    }

    void Awake()
    {
        // Subscribes to static events. OnDestroy removes the same handlers so a destroyed
        // component is not called.
        HttpHelper.OnRequestCompleted += WebRequestCompleted;
        NetHandler.OnConnected += OnCheetahConnected;
        NetHandler.OnConnectionFailed += OnCheetahConnectionFailed;
        NetHandler.OnConnectionDropped += OnConnectionDropped;
        NetHandler.OnDisconnected += OnDisconnected;
        Race.OnRaceEnd += OnRaceEnd;
        MatchmakingHelper.OnMatchmakingStart += OnMatchmakingStart;
    }

    void OnDestroy()
    {
        HttpHelper.OnRequestCompleted -= WebRequestCompleted;
        NetHandler.OnConnected -= OnCheetahConnected;
        NetHandler.OnConnectionFailed -= OnCheetahConnectionFailed;
        NetHandler.OnConnectionDropped -= OnConnectionDropped;
        NetHandler.OnDisconnected -= OnDisconnected;
        Race.OnRaceEnd -= OnRaceEnd;
        MatchmakingHelper.OnMatchmakingStart -= OnMatchmakingStart;
    }

    void OnCheetahConnectionFailed(string taskLoopName, float time)
    {
        OnCheetahConnection(false, taskLoopName, time);
    }

    void OnCheetahConnected(string taskLoopName, float time)
    {
        // Only the game websocket connection is also reported to InfocManager.
        if(taskLoopName == GameConfig.WS_Skidstorm_Game)
        {
            Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Connection, 3, 1);
        }

        OnCheetahConnection(true, taskLoopName, time);
    }

    void OnDisconnected(string taskLoopName)
    {
        CustomConsole.Log("Disconnected: " + taskLoopName);

        var data = new SimpleJson.JsonObject();
        data["connection"] = taskLoopName;
        data["myRegion"] = RegionSelector.ClosestRegion;
        data["gameRegion"] = MultiplayerHelper.CurrentRegion;

        SingletonMono<VallaNex.Analytics>.Instance.Event(VallaNex.Analytics.EventType.ERROR, "Disconnect", data);

        // Disconnects map to codes 1400–1403 by connection name. An unknown name still goes to
        // analytics but records no performance event.
        int protocolCode = 0;

        switch (taskLoopName)
        {
            case GameConfig.UDP_Skidstorm:
                protocolCode = 1400;
                break;
            case GameConfig.Http_Skidstorm:
                protocolCode = 1401;
                break;
            case GameConfig.WS_Skidstorm_Game:
                protocolCode = 1402;
                break;
            case GameConfig.WS_Skidstorm_OutSide:
                protocolCode = 1403;
                break;
        }

        if(protocolCode != 0)
        {
            Event(protocolCode, 0, "ok", data);
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (!Utils.IsMainMenu())
        {
            return;
        }

        // The timer advances only while the main menu is showing, so time spent elsewhere does not
        // count toward the 30-second interval.
        timer += Time.deltaTime;

        if(timer >= UploadInterval)
        {
            timer = 0;
            Send();
        }
    }

    const float UploadInterval = 30;
    float timer = 0;

    void WebRequestCompleted(WebRequest req)
    {
        // Gets every request completed through HttpHelper. Only endpoints that GetProtocolCode
        // maps are recorded, using the request's delay and its HTTP status as the state.
        int protocolCode = GetProtocolCode(req.Url);

        if(protocolCode != 0)
        {
            Event(protocolCode, req.Delay, req.HttpStatus.ToString());
        }
    }

    private void OnCheetahConnection(bool success, string taskLoopName, float time)
    {
        CustomConsole.Log("Connected: " + taskLoopName + ": " + success + " in " + time.ToString("0.000"));

        var data = new SimpleJson.JsonObject();
        data["connection"] = taskLoopName;
        data["delay"] = time;
        data["myRegion"] = RegionSelector.ClosestRegion;
        data["gameRegion"] = MultiplayerHelper.CurrentRegion;

        SingletonMono<VallaNex.Analytics>.Instance.Event(VallaNex.Analytics.EventType.ERROR, "Connection:" + (success ? "Success" : "Failed"), data);

        // Connection results map to codes 1100–1103, with the state "ok" or "error".
        int protocolCode = 0;

        switch(taskLoopName)
        {
            case GameConfig.UDP_Skidstorm:
                protocolCode = 1100;
                break;
            case GameConfig.Http_Skidstorm:
                protocolCode = 1101;
                break;
            case GameConfig.WS_Skidstorm_Game:
                protocolCode = 1102;
                break;
            case GameConfig.WS_Skidstorm_OutSide:
                protocolCode = 1103;
                break;
        }

        if (protocolCode != 0)
        {
            Event(protocolCode, time, success ? "ok" : "error", data);
        }
    }

    private void OnConnectionDropped(string taskLoopName, string reason)
    {
        if(taskLoopName == GameConfig.WS_Skidstorm_Game)
        {
            if(reason == "timeout")
            {
                Singleton<InfocManager>.Instance.InfocUpLoad(InfocType.Connection, 3, 2);
            }
        }

        CustomConsole.Log("Dropped connection " + taskLoopName + " because " + reason);

        var data = new SimpleJson.JsonObject();
        data["connection"] = taskLoopName;
        data["reason"] = reason;
        data["myRegion"] = RegionSelector.ClosestRegion;
        data["gameRegion"] = MultiplayerHelper.CurrentRegion;

        SingletonMono<VallaNex.Analytics>.Instance.Event(VallaNex.Analytics.EventType.ERROR, "Connection:Dropped", data);

        // Dropped connections map to codes 1200–1203, with the drop reason as the state.
        int protocolCode = 0;

        switch (taskLoopName)
        {
            case GameConfig.UDP_Skidstorm:
                protocolCode = 1200;
                break;
            case GameConfig.Http_Skidstorm:
                protocolCode = 1201;
                break;
            case GameConfig.WS_Skidstorm_Game:
                protocolCode = 1202;
                break;
            case GameConfig.WS_Skidstorm_OutSide:
                protocolCode = 1203;
                break;
        }

        if (protocolCode != 0)
        {
            Event(protocolCode, 0, reason, data);
        }
    }

    private int GetProtocolCode(string url)
    {
        // Strips the backend base URL, then collapses list endpoints that have suffixes. For
        // example, "<server>/rank/list?page=2" becomes "/rank/list" and then code 1004. Unmatched
        // paths give 0, which callers skip.
        url = url.Replace(Backend.Instance.ServerUrl, string.Empty);

        if(url.StartsWith("/rank/list"))
        {
            url = "/rank/list";
        }
        else if (url.StartsWith("/highscores/list"))
        {
            url = "/highscores/list";
        }

      switch (url)
      {
            case "/login":
                return 1001;
            case "/economy/purchase":
                return 1002;
            case "/matchmaking":
                return 1003;
            case "/rank/list":
                return 1004;
            case "/highscores/list":
                return 1005;
      }

        return 0;
   
    }
    
    /// <summary>
    /// Records only multiplayer races that are still in a room. The average ping is divided by 1000
    /// for the delay, so 85 gives 0.085.
    /// </summary>
    private void OnRaceEnd()
    {
        if (GameManager.GlobalSettings.IsMultiplayer && MultiplayerHelper.IsInRoom)
        {
            var avgPing = MultiplayerHelper.GetAveragePingMs();
            Debug.Log("Average ping for race: " + avgPing.ToString());
            Event(1300, avgPing.avg / 1000.0f, "ok");

            var data = new SimpleJson.JsonObject();
            data["myRegion"] = RegionSelector.ClosestRegion;
            data["gameRegion"] = MultiplayerHelper.CurrentRegion;
            data["avg"] = avgPing.avg;
            data["min"] = avgPing.min;
            data["max"] = avgPing.max;

            SingletonMono<VallaNex.Analytics>.Instance.Event(VallaNex.Analytics.EventType.ERROR, "Connection:Ping", data);
        }
    }

    private void OnMatchmakingStart()
    {
        Event(1006, 0.0f, "ok");
    }

    /// <summary>
    /// One queued upload: its protocol code, its signed body, and a copy of the events it carries.
    /// </summary>
    class Request
    {
        public int protocol;
        public string content;
        public List<SimpleJson.JsonObject> list;
    }
}
