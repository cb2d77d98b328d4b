/*
 * Holds the player's economy as plain fields and moves it to and from a JSON object.
 * initWithJsonObject reads a reply's object in and leaves any field whose key is absent untouched,
 * while writeToJson writes every field back under the same keys. Lists are rebuilt whole from
 * arrays by ReadList and written back by ToArray. Chests go through chestinfo's own read and
 * write, whereas server messages are read field by field here but written by
 * serverMessage.parseToJson. The five timed counters are IntervalHandler objects built once with
 * their kinds and, in this code, only updated in place through parse.
 */
using System;
using System.Collections.Generic;
using SimpleJson;

/// <summary>
/// The player's economy as the local server keeps it: currencies, experience, chests, server
/// messages, career results, chest-roll state and the timed counters. It reads and writes the
/// "economy" object of a login reply, the form EconomyHelper.LatestResponse reads.
/// </summary>
public class economy
{
    public int coins;
    public int diamond;
    /// <summary>The "xp" object: currentXP, level, requiredXP, totalXP, lastGivenXP, gainedLevel.</summary>
    public JsonObject xp = new JsonObject { { "currentXP", 0 }, { "level", 1 }, { "requiredXP", 0 }, { "totalXP", 0 }, { "lastGivenXP", 0 }, { "gainedLevel", false } };
    public List<string> purchases = new List<string>();
    public bool adsRemoved;
    public bool dailyChallengeCompleted;

    public List<chestinfo> chests = new List<chestinfo>();
    public List<serverMessage> messages = new List<serverMessage>();

    /// <summary>Stars per career track index.</summary>
    public List<int> careerLevelInfo = new List<int>();
    /// <summary>Ratings per track id.</summary>
    public List<int> levelRatings = new List<int>();
    /// <summary>Position in each chance bitmap; eight of them.</summary>
    public List<int> chestIndex = new List<int>(new int[8]);
    public int currentPityTimer;
    public int latestLeagueUpReward;

    public IntervalHandler freeDisconnectsHandler = new IntervalHandler(IntervalHandler.FreeDisconnect);
    public IntervalHandler chestBoostHandler = new IntervalHandler(IntervalHandler.ChestBoost);
    public IntervalHandler freeDiamondsHandler = new IntervalHandler(IntervalHandler.FreeDiamonds);
    public IntervalHandler bonusChestsHandler = new IntervalHandler(IntervalHandler.BonusChest);
    public IntervalHandler openChestVideosHandler = new IntervalHandler(IntervalHandler.OpenChestVideos);

    public economy()
    {
    }

    /// <summary>Missing keys keep their current values.</summary>
    public void initWithJsonObject(JsonObject obj)
    {
        if (obj == null) return;
        coins = obj.GetInt("coins", coins);
        // The JSON key is "diamonds", plural, while the field is diamond; writeToJson uses the
        // same key, so a round trip keeps the value.
        diamond = obj.GetInt("diamonds", diamond);
        // An "xp" value that is not an object leaves the old xp in place; an object is kept as
        // given, not copied, so later changes to it show in both.
        if (obj.ContainsKey("xp") && obj["xp"] is JsonObject x) xp = x;
        // A present key whose value is not an array empties the list, because ReadList then
        // returns an empty one; each entry becomes its ToString text.
        if (obj.ContainsKey("purchases")) purchases = ReadList(obj, "purchases", v => v.ToString());
        adsRemoved = obj.GetBool("adsRemoved", adsRemoved);
        dailyChallengeCompleted = obj.GetBool("dailyChallengeCompleted", dailyChallengeCompleted);

        if (obj.ContainsKey("chests"))
        {
            chests = ReadList(obj, "chests", v =>
            {
                var chest = new chestinfo();
                // An entry that is not a JSON object makes this cast throw, ending the read with
                // the fields above already updated and the rest unchanged.
                chest.initWithJsonObject((JsonObject)v);
                return chest;
            });
        }
        if (obj.ContainsKey("messages"))
        {
            messages = ReadList(obj, "messages", v =>
            {
                var json = (JsonObject)v;
                var message = new serverMessage();
                // Absent message fields become empty strings or 0 rather than keeping anything,
                // since each message is built new.
                message._id = json.GetString("id", string.Empty);
                message._type = json.GetString("type", string.Empty);
                message._amount = json.GetInt("amount", 0);
                message._source = json.GetString("source", string.Empty);
                message._msg = json.GetString("message", string.Empty);
                return message;
            });
        }
        // Convert.ToInt32 takes the boxed numbers the parser gives, rounds a fraction to the
        // nearest even int (2.5 gives 2) and throws OverflowException beyond int range.
        if (obj.ContainsKey("careerLevelInfo")) careerLevelInfo = ReadList(obj, "careerLevelInfo", v => Convert.ToInt32(v));
        if (obj.ContainsKey("levelRatings")) levelRatings = ReadList(obj, "levelRatings", v => Convert.ToInt32(v));
        if (obj.ContainsKey("chestIndex"))
        {
            // Padding keeps the eight slots the field starts with: [3, 1] becomes [3, 1, 0, 0, 0,
            // 0, 0, 0], while a longer list is kept as it is.
            chestIndex = ReadList(obj, "chestIndex", v => Convert.ToInt32(v));
            while (chestIndex.Count < 8) chestIndex.Add(0);
        }
        currentPityTimer = obj.GetInt("currentPityTimer", currentPityTimer);
        latestLeagueUpReward = obj.GetInt("latestLeagueUpReward", latestLeagueUpReward);

        // Unlike the lists, a counter whose value is not an object keeps its state instead of
        // being reset.
        ReadInterval(obj, "freeDisconnects", freeDisconnectsHandler);
        ReadInterval(obj, "chestBoost", chestBoostHandler);
        ReadInterval(obj, "freeDiamonds", freeDiamondsHandler);
        ReadInterval(obj, "bonusChests", bonusChestsHandler);
        ReadInterval(obj, "openChestVideos", openChestVideosHandler);
    }

    /// <summary>Writes every field into obj, replacing keys it already has.</summary>
    public void writeToJson(JsonObject obj)
    {
        obj["coins"] = coins;
        obj["diamonds"] = diamond;
        // The same xp object is stored, so obj and this economy share it after the call.
        obj["xp"] = xp;
        obj["purchases"] = ToArray(purchases, p => p);
        obj["adsRemoved"] = adsRemoved;
        obj["dailyChallengeCompleted"] = dailyChallengeCompleted;
        obj["chests"] = ToArray(chests, c =>
        {
            var json = new JsonObject();
            c.writeToJson(json);
            return json;
        });
        obj["messages"] = ToArray(messages, m =>
        {
            var json = new JsonObject();
            m.parseToJson(json);
            return json;
        });
        obj["careerLevelInfo"] = ToArray(careerLevelInfo, v => v);
        obj["levelRatings"] = ToArray(levelRatings, v => v);
        obj["chestIndex"] = ToArray(chestIndex, v => v);
        obj["currentPityTimer"] = currentPityTimer;
        obj["latestLeagueUpReward"] = latestLeagueUpReward;
        // Each handler supplies its own object through getResponseData, the form ReadInterval
        // later hands back to parse.
        obj["freeDisconnects"] = freeDisconnectsHandler.getResponseData();
        obj["chestBoost"] = chestBoostHandler.getResponseData();
        obj["freeDiamonds"] = freeDiamondsHandler.getResponseData();
        obj["bonusChests"] = bonusChestsHandler.getResponseData();
        obj["openChestVideos"] = openChestVideosHandler.getResponseData();
    }

    /// <summary>
    /// Returns a fresh list; a value that is not a JsonArray, null included, gives an empty one,
    /// and callers test ContainsKey first.
    /// </summary>
    private static List<T> ReadList<T>(JsonObject obj, string key, Func<object, T> read)
    {
        var list = new List<T>();
        if (obj[key] is JsonArray array)
        {
            foreach (var item in array) list.Add(read(item));
        }
        return list;
    }

    private static JsonArray ToArray<T>(List<T> list, Func<T, object> write)
    {
        var array = new JsonArray();
        foreach (var item in list) array.Add(write(item));
        return array;
    }

    private static void ReadInterval(JsonObject obj, string key, IntervalHandler handler)
    {
        if (obj.ContainsKey(key) && obj[key] is JsonObject json)
        {
            handler.parse(json);
        }
    }
}
