/*
 * Exercises the game's multiplayer code end to end against servers on loopback: joining, syncing
 * and kicking in a room, room chat over TCP, refused joins, and the matchmaking bot both
 * in-process and as its own process. The constructor switches EngineLoop to real time and points
 * chat at the test server; Dispose undoes this after each test. Room tests first build the main
 * menu through LoadMainMenu, then act as the other player with RoomClient. They advance the game
 * with EngineLoop.RunUntil, which polls a condition up to a timeout in seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using SimpleJson;
using UnityEngine;
using VallaNex;
using Xunit;

/// <summary>Rooms, room chat and the soak-test bot against the stand-in servers on loopback.</summary>
public class RoomTests : ServerTest
{
    public RoomTests()
    {
        EngineLoop.RealTime = true;
        // ChatClient connections go to the test server's chat port on loopback.
        VallaNex.Server.chatHost = "127.0.0.1";
        VallaNex.Server.chatPort = Server.ChatPort;
        // The game's room hosts reach the stand-in through the proxy (the net SDK reads libc's copy).
        ProxyToServer();
    }

    public override void Dispose()
    {
        // Runs the net handler's app-quit path before the real-time flag is restored and the base
        // teardown runs.
        NetHandler.Instance.onAppQuit();
        EngineLoop.RealTime = false;
        base.Dispose();
    }

    /// <summary>The main menu as a scene holds it: the multiplayer parts, the menus, cars and leagues.</summary>
    private static void LoadMainMenu()
    {
        // The builder runs when LoadScene loads the scene. The root stays inactive while
        // components are added, so their startup runs only at SetActive(true), with cars and
        // leagues already in place.
        EngineLoop.RegisterScene(Singleton.mainmenuScene, () =>
        {
            GameObject root = new GameObject("Menu");
            root.SetActive(false);
            root.AddComponent<NetHandlerDriver>();
            root.AddComponent<MultiplayerHelper>();
            root.AddComponent<MultiplayerTransport>();
            root.AddComponent<PopupController>();
            root.AddComponent<MenuStateController>();
            AddCarsAndLeagues(root);
            root.SetActive(true);
        });
        UnityEngine.SceneManagement.SceneManager.LoadScene(Singleton.mainmenuScene);
        // One step lets the scene load and its components start before the caller acts.
        EngineLoop.Step();
    }

    /// <summary>The menu's car list (the starting car, one skin) and leagues, as the inspector sets them.</summary>
    private static void AddCarsAndLeagues(GameObject menu)
    {
        menu.AddComponent<LeagueManager>().leagues.Add(ScriptableObject.CreateInstance<LeagueDef>());
        // The car takes CarManager's starting car name, empty max values and a single skin.
        StoredCar car = ScriptableObject.CreateInstance<StoredCar>();
        car.prefabName = CarManager.startingCar;
        car.maxValues = new CarProperties.Values();
        car.Skins.Add(ScriptableObject.CreateInstance<CarSkinDef>());
        menu.AddComponent<CarManager>().Cars.Add(car);
    }

    [Fact]
    public void MultiplayerHelperJoinsOpensUdpSeesASecondPlayerSyncsMetadataKicksAndLeaves()
    {
        LoadMainMenu();
        MultiplayerHelper.JoinRoom("us", "lobby");
        // Joining an empty room makes this player its master, and the lobby menu state follows.
        Assert.True(EngineLoop.RunUntil(() => MultiplayerHelper.IsInRoom && MyPlayer.Me.IsMaster, 10f));
        Assert.Equal(MenuState.CUSTOMRACE_LOBBY, MenuStateController.Instance.CurrentMenuState);
        // The room's UDP session, at the address the room service names, reaches its UDP service.
        Assert.True(EngineLoop.RunUntil(() => { NetHandler.Instance.postUdpTask(GameConfig.UDP_Skidstorm, new byte[] { 0x10, 0x27 }, 2); lock (Server.Sync) return Server.UdpPeers.Count == 1; }, 5f));

        // Player 77 joins over HTTP and WebSocket. Its code is not checked; the wait below shows
        // the join arrived.
        RoomClient other = RoomClient.Join(Server, 77, "dev2", out int code);
        Assert.True(EngineLoop.RunUntil(() => GameRoom.CurrentRoom.FindPlayer(77) != null, 5f));
        // A code 3 frame carries player data. The username shows up on the player found by device
        // dev2.
        other.Send(3, "{\"username\":\"Second\",\"device\":\"dev2\"}");
        Assert.True(EngineLoop.RunUntil(() => GameRoom.CurrentRoom.FindPlayer("dev2")?.Username == "Second", 5f));
        // The master's room data (its grid order) and its own data reach the other player.
        EngineLoop.RunFor(1.1f);
        Assert.True(other.Received(2, "spawnOrder"));
        Assert.True(other.Received(4, "\"userId\":1,"));

        MultiplayerHelper.GetRoomList();
        Assert.True(EngineLoop.RunUntil(() => MultiplayerHelper.Rooms.Any(r => r.ID == "lobby"), 5f));

        MultiplayerHelper.KickPlayer(GameRoom.CurrentRoom.FindPlayer(77));
        // The kick reaches 77 as room data with a kicked list. Aborting its socket then removes it
        // from the players and keeps it among the disconnected ones.
        Assert.True(other.Received(2, "\"kicked\":[77]"));
        other.Abort();
        Assert.True(EngineLoop.RunUntil(() => GameRoom.CurrentRoom.FindPlayer(77) == null, 5f));
        Assert.Contains(GameRoom.CurrentRoom.DisconnectedPlayers, p => p.ID == 77);
        // A new join from device dev2 under another user id is refused with code -7, so the
        // refusal follows the device, not the user id.
        Assert.Null(RoomClient.Join(Server, 78, "dev2", out code));
        Assert.Equal(-7, code);

        MultiplayerHelper.Disconnect();
        Assert.False(MultiplayerHelper.IsInRoom);
        // Disconnecting also stops the room's UDP task loop.
        Assert.False(ALRALOR.NetDllWrapper.u2_isTaskLoopActive(GameConfig.UDP_Skidstorm));
        MultiplayerHelper.GetRoomList();
        Assert.True(EngineLoop.RunUntil(() => MultiplayerHelper.Rooms.Count == 0, 5f));
    }

    [Fact]
    public void ChatMessagesGoBothWays()
    {
        ChatClient chat = new GameObject("Chat").AddComponent<ChatClient>();
        // Joins room1 with device dev1 as the user data.
        chat.SetUserData("room1", new JsonObject { { "device", "dev1" } });
        Assert.True(EngineLoop.RunUntil(() => chat.IsPlayerOnline("room1", "dev1"), 5f));

        using TcpClient other = new TcpClient("127.0.0.1", Server.ChatPort);
        StreamReader reader = new StreamReader(other.GetStream(), Encoding.UTF8);
        other.GetStream().ReadTimeout = 5000;
        // Two newline-ended JSON frames: a PROP command naming dev2 in room1, then a text. Only
        // the text counts as a message, hence Count == 1.
        byte[] frames = Encoding.UTF8.GetBytes("{\"room\":\"room1\",\"message\":{\"command\":\"PROP\",\"device\":\"dev2\"}}\n{\"room\":\"room1\",\"message\":{\"text\":\"hi\"}}\n");
        other.GetStream().Write(frames, 0, frames.Length);
        Assert.True(EngineLoop.RunUntil(() => chat.IsPlayerOnline("room1", "dev2") && chat.GetMessages("room1").Count == 1, 5f));
        Assert.Equal("hi", chat.GetMessages("room1")[0].MessageJson.GetString("text", null));

        chat.SendChatMessage(new ChatMessage("room1", new JsonObject { { "text", "hello" } }));
        string line;
        // Skips server lines until the one carrying hello.
        while ((line = reader.ReadLine()) != null && !line.Contains("hello")) { }
        Assert.Contains("\"room\":\"room1\"", line);

        chat.LeaveRoom("room1");
        // After leaving, the next INFO line lists who is still in room1: dev2 but not dev1.
        while ((line = reader.ReadLine()) != null && !line.Contains("INFO")) { }
        Assert.DoesNotContain("dev1", line);
        Assert.Contains("dev2", line);

        // A message to the room left goes out on a new connection that joins it again.
        chat.SendChatMessage(new ChatMessage("room1", new JsonObject { { "text", "again" } }));
        Assert.True(EngineLoop.RunUntil(() => chat.GetMessages("room1").Any(m => m.MessageJson.GetString("text", null) == "again"), 5f));
        while ((line = reader.ReadLine()) != null && !line.Contains("again")) { }
        Assert.Contains("\"room\":\"room1\"", line);

        // Two connections each deliver a message split in two, one between the other's parts.
        var deliver = (Action<TcpConnection, byte[]>)typeof(TcpConnection).GetField("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        TcpConnection a = new TcpConnection(), b = new TcpConnection();
        deliver(a, Encoding.UTF8.GetBytes("{\"room\":\"room2\",\"message\":{\"text\":\"fir"));
        deliver(b, Encoding.UTF8.GetBytes("{\"room\":\"room3\",\"message\":{\"text\":\"sec"));
        deliver(a, Encoding.UTF8.GetBytes("st\"}}\n"));
        deliver(b, Encoding.UTF8.GetBytes("ond\"}}\n"));
        Assert.Equal("first", chat.GetMessages("room2").Single().MessageJson.GetString("text", null));
        Assert.Equal("second", chat.GetMessages("room3").Single().MessageJson.GetString("text", null));
    }

    /// <summary>
    /// A closed room gives reason 6. A one-player room that already holds its master gives reason
    /// 4.
    /// </summary>
    [Theory]
    [InlineData("{\"open\":false}", 8, "CANNOT_JOIN_ROOM_REASON6")]
    [InlineData("{}", 1, "CANNOT_JOIN_ROOM_REASON4")]
    public void ARefusedJoinShowsWhyAndLeavesNoRoom(string roomData, int maxPlayers, string reason)
    {
        LoadMainMenu();
        RoomClient master = RoomClient.Join(Server, 77, "dev2", out int code, maxPlayers);
        // Code 1 sets the room data. The test waits for the code 1 frame with byte 0x01 before the
        // game tries to join.
        master.Send(1, roomData);
        Assert.True(master.Received(1, "\u0001"));

        MultiplayerHelper.JoinRoom("us", "lobby");
        Assert.True(EngineLoop.RunUntil(() => PopupController.Instance.IsOpen, 10f));
        Assert.Equal(I2.Loc.ScriptLocalization.Get(reason), PopupController.Instance.Content);
        // After the refusal the game is neither in a room nor still joining.
        Assert.False(MultiplayerHelper.IsInRoom || MultiplayerHelper.IsJoiningRoom);
    }

    [Fact]
    public void TestBotLogsInAndMatchmakesIntoARace()
    {
        // The init scene logs in and matchmakes against the test server's URL.
        InitScene.ServerUrl = Server.Url;
        InitScene.Register();
        EngineLoop.RegisterScene(Singleton.mainmenuScene, () =>
        {
            GameObject menu = new GameObject("MainMenu");
            menu.SetActive(false);
            menu.AddComponent<MenuStateController>();
            AddCarsAndLeagues(menu);
            menu.SetActive(true);
        });
        // track1 has an empty builder, so the race scene loads with nothing in it.
        EngineLoop.RegisterScene("track1", () => { });
        InitScene.Load();
        EngineLoop.Step();
        // The init scene's level list holds the track.
        Level track = new Level { SceneName = "track1" };
        // The level goes into the public list and, by reflection, into the private levelsDict, so
        // lookups by scene name find it.
        LevelManager.Instance.levels.Add(track);
        ((Dictionary<string, Level>)typeof(LevelManager).GetField("levelsDict", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(LevelManager.Instance))["track1"] = track;
        // What the "testclient" argument makes CommandLineHelper start.
        UnityEngine.Object.Instantiate(UnityEngine.Object.FindObjectOfType<CommandLineHelper>().botClient);

        // Allows up to 30 seconds for login, matchmaking and the join. The bot marks itself isBot
        // and lands in the room that matchmaking named.
        Assert.True(EngineLoop.RunUntil(() => MultiplayerHelper.IsInRoom, 30f));
        Assert.True(MyPlayer.Me.Metadata.GetBool("isBot", false));
        Assert.Equal(MatchmakingHelper.Instance.GameId, GameRoom.CurrentRoom.ID);
        Assert.True(EngineLoop.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "track1", 10f));
        // The bot's race is a racing league race.
        Assert.Equal(GameManager.RaceType.RACINGLEAGUE, GameManager.GlobalSettings.raceType);
    }

    [Fact]
    public void TheTestClientArgumentStartsTheBot()
    {
        // Runs the built program as its own process with testclient and a one-second run, and
        // reads its output until exit. The two lines show the bot switched the backend to the test
        // device id.
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", "Example.dll testclient --seconds 1") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        using var process = System.Diagnostics.Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Contains("MultiplayerTestClient: set Backend.UseTestDeviceID = true", output);
        Assert.Contains("Using test device id!", output);
    }
}
