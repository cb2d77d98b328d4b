/*
 * Tests for the utility layer used by game and network code: reading JSON replies and mapping them
 * onto plain objects, time stamps, request signing, byte packing, gzip, day checks, encrypted
 * number types and small helpers. The class derives from EngineTest, and EngineLoop.RunFor moves
 * the engine clock that the timestamp checks depend on. The object, timer and text-loading checks
 * create GameObjects and components in the test engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ALRALOR;
using SimpleJson;
using UnityEngine;
using Xunit;

public class UtilityTests : EngineTest
{
    public class Limits { public int maxSpeed; }

    public class RaceConfig
    {
        public int laps;
        public float boost;
        public string track;
        public bool ghosts;
        public long seed;
        public double factor;
        public Limits limits = new Limits();
        public Limits unset;
        public Vector3 start;
    }

    /// <summary>
    /// The reply mixes keys read through the getters with keys matching RaceConfig fields, so one
    /// parse feeds both halves of the next test.
    /// </summary>
    const string Reply = "{\"name\":\"\",\"coins\":2.5,\"gems\":7,\"ids\":[1,2,3],\"tags\":[\"a\",1],\"vip\":true,\"none\":null,"
        + "\"laps\":3,\"boost\":1.5,\"track\":\"city\",\"ghosts\":true,\"seed\":12345678901,\"factor\":0.75,"
        + "\"limits\":{\"maxSpeed\":120},\"unset\":{\"maxSpeed\":1},\"start\":{\"x\":1,\"y\":2,\"z\":3}}";

    [Fact]
    public void JsonGettersAndParseFromJsonReadAServerReply()
    {
        JsonObject reply = Reply.ToJson();
        Assert.Equal("guest", reply.GetString("name", "guest"));
        // coins holds 2.5, and GetInt is expected to truncate it to 2.
        Assert.Equal(2, reply.GetInt("coins"));
        Assert.Equal(new[] { 1, 2, 3 }, reply.GetArray<int>("ids"));
        Assert.Equal(new[] { 1L, 2L, 3L }, reply.GetArray<long>("ids"));
        // Mixed elements come back as strings, so the number 1 becomes "1".
        Assert.Equal(new[] { "a", "1" }, reply.GetStringArray("tags"));
        Assert.True(reply.GetBool("vip") && reply.IsNull("none") && !reply.IsNull("missing"));
        // gems is held as a long, so comparing against the int 7 does not match.
        Assert.True(reply.IsSameValue("gems", 7L) && !reply.IsSameValue("gems", 7));
        // The missing key yields a new object that is stored in the reply, as the serialized text
        // on the next line shows.
        reply.GetJson("inventory")["keys"] = 2;
        Assert.Contains("\"inventory\":{\"keys\":2}", reply.ToString());
        // Text that is not JSON gives an empty object rather than an exception.
        Assert.Empty("not json".ToJson().Keys);

        RaceConfig config = new RaceConfig();
        config.ParseFromJson(reply);
        Assert.Equal((3, 1.5f, "city", true, 12345678901L, 0.75), (config.laps, config.boost, config.track, config.ghosts, config.seed, config.factor));
        Assert.Equal(120, config.limits.maxSpeed);
        // The field starts null, and it stays null even though the reply has an object under that
        // key.
        Assert.Null(config.unset);
        Assert.Equal(new Vector3(1f, 2f, 3f), config.start);
    }

    [Fact]
    public void TimestampsFollowThePlayerClockAndRequestsAreSignedWithLowerCaseMd5()
    {
        long start = Utils.TimestampMillis();
        // Allows a minute of drift from wall-clock UTC.
        Assert.InRange(start - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -60000, 60000);
        EngineLoop.RunFor(2f);
        // Two seconds of engine time must move the stamp by 2000 ms, give or take 10.
        Assert.InRange(Utils.TimestampMillis() - start, 1990, 2010);
        // Timestamp is the millisecond stamp divided down to whole seconds.
        Assert.Equal(Utils.TimestampMillis() / 1000, Utils.Timestamp());

        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utils.MD5("abc"));
        Assert.Equal(16, Utils.GetRandomString(16).Length);
        // With 4000 characters, an alphabet that includes 'N' is all but certain to produce one.
        Assert.Contains('N', Utils.GetRandomString(4000));
        // 0.7 s gives minutes, seconds and hundredths; 3725 s is 1 h 2 min 5 s.
        Assert.Equal("00:00.70", Utils.HumanTime(0.7f, true));
        Assert.Equal("01:02:05", Utils.HumanTime(3725f, false));
        Assert.Equal("<color=#00FF00FF>[VX]</color> bob", Utils.UsernameWithClanTag("bob", "VX"));
        Assert.Equal("/api/ban/1", Utils.GetUrlPath("https://host.example/api/ban/1"));

        // IntToBytes writes the low byte first, so 0x01020304 becomes 4, 3, 2, 1.
        byte[] bytes = Utils.IntToBytes(0x01020304).Concat(Utils.IntToBytes(-2)).ToArray();
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, bytes.Take(4));
        int offset = 0;
        // Each read advances the offset by 4, ending at 8, and the negative value survives the
        // round trip.
        Assert.Equal((0x01020304, -2, 8), (Utils.BytesToInt(bytes, ref offset), Utils.BytesToInt(bytes, ref offset), offset));
    }

    [Fact]
    public void GzipRoundTrip()
    {
        // 200 copies of a 20-byte phrase give 4000 bytes, so the packed form must be under 400.
        byte[] data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("lap 1 checkpoint 3; ", 200)));
        byte[] packed = Utils.CompressGzip(data);
        // Output starts with the gzip magic bytes.
        Assert.Equal(new byte[] { 0x1f, 0x8b }, packed.Take(2));
        Assert.True(packed.Length < data.Length / 10);
        Assert.Equal(data, Utils.DeCompressGzip(packed));
    }

    [Fact]
    public void TimeUtilsDayChecks()
    {
        Assert.Equal(0, TimeUtils.IsToday(DateTime.Now));
        Assert.Equal(0, TimeUtils.IsToday(TimeUtils.ConvertDateTimeToInt(DateTime.Now)));
        // 30 hours after today's midnight is expected to give 30 × 3600 × 1000 = 108000000 ms.
        Assert.Equal(108000000, TimeUtils.IsToday(DateTime.Today.AddHours(30)));
        Assert.True(TimeUtils.IsToday(DateTime.Today.AddMinutes(-1)) < 0);
        // The stamp 0 lies before today, so the result is negative.
        Assert.True(TimeUtils.IsToday(0L) < 0);
        Assert.Equal(TimeUtils.ConvertDateTimeToInt(DateTime.Today), TimeUtils.GetDawnTimeLong());
        Assert.Equal(DateTime.Today.AddDays(1), TimeUtils.ConvertLongToDateTime(TimeUtils.GetNextDayDawnTimeLong()));
        // Stamps are in milliseconds: 5000 ahead leaves 4000 to 5000 once a little time has
        // passed.
        Assert.InRange(TimeUtils.GetTimeLeft(TimeUtils.GetTimeStamp() + 5000), 4000, 5000);
        // The UTC stamp is in ticks, so one hour of ticks ahead is about 60 minutes.
        Assert.InRange(TimeUtils.GetTimeSpan(TimeUtils.GetUtcTimeStamp() + TimeSpan.TicksPerHour).TotalMinutes, 59, 60);
        // The lists hold the same items in a different order, and they are expected to count as
        // equal.
        Assert.True(ALRALOR.Utils.ListEqules(new List<int> { 1, 2 }, new List<int> { 2, 1 }));
    }

    [Fact]
    public void EncryptedValuesRoundTrip()
    {
        // Built from an int by implicit conversion, then incremented in place to 42.
        EncryptInt count = 41;
        count++;
        EncryptInt copy = (EncryptInt)count.Clone();
        Assert.True(copy == count && copy == 42 && count != null);
        Assert.Equal(0, new EncryptInt().Get());
        Assert.Equal(1.25f, (float)(EncryptFloat)1.25f);
        Assert.Equal(Math.PI, (double)(EncryptDouble)Math.PI);
        // The most negative long must round trip unchanged.
        Assert.Equal(long.MinValue, (long)(EncryptLong)long.MinValue);
    }

    public class Row { [FieldAlias("名称")] public string name; }

    [Fact]
    public void FixedQueueAveragesTheLastFiveAndSmallHelpersFindWhatTheyAreAskedFor()
    {
        FixedFloatQueue queue = new FixedFloatQueue();
        Assert.Throws<InvalidOperationException>(() => queue.Average());
        foreach (float v in new[] { 100f, 3f, 4f, 5f, 6f, 7f })
            queue.Enqueue(v);
        // Only the last five values count: 100 drops out, and (3+4+5+6+7)/5 = 5.
        Assert.Equal(5f, queue.Average());

        Assert.Equal(2, new StringBuilder("ab,c").IndexOf(','));
        Assert.Equal("name", FieldAliasAttribute.GetFieldInfoByAliasName(new Row(), "名称").Name);
        // Lookup goes by alias only, so the field's own name finds nothing.
        Assert.Null(FieldAliasAttribute.GetFieldInfoByAliasName(new Row(), "name"));

        GameObject root = new GameObject("Car");
        GameObject lights = new GameObject("Lights");
        lights.transform.SetParent(root.transform);
        lights.SetActive(false);
        // The inactive child must get the layer as well.
        ALRALOR.Utils.SetAllChildrenLayer(root, 9);
        Assert.Equal((9, 9), (root.layer, lights.layer));

        // A delegate that removes itself while called leaves the later ones to be called.
        var calls = new List<string>();
        var actions = new TMPro.FastAction();
        Action once = null;
        once = () => { calls.Add("once"); actions.Remove(once); };
        actions.Add(once);
        actions.Add(() => calls.Add("every"));
        actions.Call();
        actions.Call();
        // The first call runs both delegates, and the second runs only the one that did not remove
        // itself.
        Assert.Equal(new[] { "once", "every", "every" }, calls);

        // The shipped whitelist has LF line ends.
        string[] lines = new GameObject("Data").AddComponent<LocalDataManager>().GetLocalTxt("whitelist");
        // The first two lines must match exactly, so no carriage return may be left on them.
        Assert.Equal(new[] { "id,encoded", "1,tester" }, lines.Take(2));
    }
}
