/*
 * Tracks a counter that refills by one per interval up to a cap, with extra uses and an unlimited
 * mode on top. Only lastUpdate, in seconds, and lastValue are stored. getValue derives the current
 * count from the time elapsed since lastUpdate, tryUse spends from it, and setValue stores a new
 * base while keeping partial progress. parse restores the state from JSON and getResponseData
 * writes it back under the same keys.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using SimpleJson;
using System;
using ALRALOR;
using UnityEngine;

public class IntervalHandler
{
    /// <summary>
    /// Left at 0, so the kinds run 0 to 4, matching the constructor's cases.
    /// </summary>
    public static int FreeDisconnect;

    public static int ChestBoost = 1;
    public static int FreeDiamonds = 2;
    public static int BonusChest = 3;
    public static int OpenChestVideos = 4;
    
    public static int FreeDisconnectMaxValue = 3;
    public static int ChestBoostMaxValue = 5;
    public static int FreeDiamondsMaxValue = 3;
    public static int BonusChestMaxValue = 3;
    public static int OpenChestVideosMaxValue = 5;

    public static int FreeDisconnectIntervalSeconds = 60 * 60 * 24 * 7;
    public static int ChestBoostIntervalSeconds = 90 * 60;
    public static int FreeDiamondsIntervalSeconds = 60 * 60 * 8;
    public static int BonusChestIntervalSeconds = 60 * 60 * 8;
    public static int OpenChestVideosIntervalSeconds = 60 * 60 * 5;

    public long intervalSeconds;
    public long lastUpdate;
    public long lastValue;
    public long maxValue;
    public long timeSpent;
    public bool didChange;

    public bool infiniteValue;
    /// <summary>
    /// Kept in raw TimeUtils.GetTimeStamp() units, not the seconds the class uses elsewhere; 0
    /// means the mode has no end.
    /// </summary>
    public long infiniteValueEnds;
    public long infiniteTimeLeft;
    public int extraValue;

    /// <summary>
    /// A kind outside 0 to 4 leaves both the interval and the cap at 0; every handler starts full.
    /// </summary>
    public IntervalHandler(int kind) 
    {
        switch (kind)
        {
            case 0:
                intervalSeconds = FreeDisconnectIntervalSeconds;
                maxValue = FreeDisconnectMaxValue;
                break;
            case 1:
                intervalSeconds = ChestBoostIntervalSeconds;
                maxValue = ChestBoostMaxValue;
                break;
            case 2:
                intervalSeconds = FreeDiamondsIntervalSeconds;
                maxValue = FreeDiamondsMaxValue;
                break;
            case 3:
                intervalSeconds = BonusChestIntervalSeconds;
                maxValue = BonusChestMaxValue;
                break;
            case 4:
                intervalSeconds = OpenChestVideosIntervalSeconds;
                maxValue = OpenChestVideosMaxValue;
                break;
            default:
                break;
        }
        lastUpdate = getTimestamp();
        lastValue = maxValue;
        timeSpent = getTimeSpent();
    }

    /// <summary>
    /// True only below the cap, with no extra uses and no unlimited mode, and only after setValue
    /// has run.
    /// </summary>
    public bool canUseNotification()
    {
        if (extraValue > 0 || infiniteValue)
            return false;

        if (getValue() >= maxValue)
            return false;

        return didChange;
    }

    private long getTimestamp()
    {
        return TimeUtils.GetTimeStamp() / 1000;
    }

    /// <summary>
    /// Example: an interval of 5400 s with 6000 s spent leaves 6000 % 5400 = 600, so the next step
    /// is 4800 s away.
    /// </summary>
    public long getNextUpdate()
    {
        return getTimestamp() + (intervalSeconds - (getTimeSpent() % intervalSeconds));
    }

    public long getTimeLeft()
    {
        return getNextUpdate() - getTimestamp();
    }

    public long getTimeSpent()
    {
        return getTimestamp() - lastUpdate;
    }

    public void parse(JsonObject json)
    {
        // Changes the static cap for handlers built later; this instance's maxValue comes from the
        // JSON below.
        BonusChestMaxValue = PriviFenSDKUtils.Instance.getBonusTimesEveryday();
        Debug.Log("zhongqiu : 云端下发 神秘礼盒次数" + BonusChestMaxValue);

        lastUpdate = json.GetLong("lastUpdate", 0);
        // A saved time in the future would give a negative time spent and a wait longer than one
        // interval.
        if (lastUpdate > getTimestamp()) {
            lastUpdate = getTimestamp();
        }
            
        lastValue = json.GetLong("lastValue", 0);
        maxValue = json.GetLong("maxValue", 0);
        timeSpent = getTimeSpent();

        infiniteValue = json.GetBool("infiniteValue");

        if (json.ContainsKey("infiniteValueEnds"))
            infiniteValueEnds = json.GetLong("infiniteValueEnds");
        else
            infiniteValueEnds = 0;

        checkInfiniteValue();

        extraValue = json.GetInt("extraValue");

        infiniteTimeLeft = getInfiniteTimeLeft();
    }

    public void setInfiniteValue(int minutes)
    {
        // Allow infiniteValueEnds to accumulate only if
        // infinite value is defined without a specified
        // time limit. In case of infinite value defined
        // with a time limit, just extend plugin for specified
        // amount of time, regardless of current infiniteValueEnds.
        if (infiniteValue && infiniteValueEnds == 0)
            return;

        long milliseconds = minutes * 60 * 1000L;
        infiniteValue = true;
        if (minutes != 0)
        {
            // Example: 30 minutes adds 1,800,000 units to an end that is still ahead, or else sets
            // the end that far from now.
            if (infiniteValueEnds > TimeUtils.GetTimeStamp())
                infiniteValueEnds += milliseconds;
            else
                infiniteValueEnds = TimeUtils.GetTimeStamp() + milliseconds;
        } else
            infiniteValueEnds = 0;

        // Entering the mode also refills the counter to its cap.
        lastValue = maxValue;
        infiniteTimeLeft = getInfiniteTimeLeft();
    }

    /// <summary>
    /// Long division truncates before the floor, so a difference of 1500 gives 1 and -1500 gives
    /// -1. The result is negative after the end, or when no end is set.
    /// </summary>
    public long getInfiniteTimeLeft()
    {
        double seconds = (infiniteValueEnds - TimeUtils.GetTimeStamp()) / 1000;
        return (long) Math.Floor(seconds);
    }

    public void checkInfiniteValue()
    {
        if (infiniteValue && infiniteValueEnds != 0 && TimeUtils.GetTimeStamp() > infiniteValueEnds)
            infiniteValue = false;
    }

    public long getValue() 
    {
        long toSpend = getTimeSpent();        
        // Long division counts whole intervals only. Example: lastValue 1, interval 28800 s, 60000
        // s spent gives 1 + 2 = 3, capped at maxValue; extraValue comes on top of the cap, as the
        // client's EconomyHelper.IntervalHelper counts it.
        double delta = toSpend / intervalSeconds;

        long gotten = lastValue + (long)Math.Floor(delta);
        return Math.Min(gotten, maxValue) + extraValue;
    }

    public void setValue(long value)
    {
        if (getValue() >= maxValue || value >= maxValue)
            lastUpdate = getTimestamp();
        else if (getTimeSpent() >= intervalSeconds)
            lastUpdate = getTimestamp() - (intervalSeconds - getTimeLeft());
        else if (lastUpdate > getTimestamp()) {
            lastUpdate = getTimestamp();
        }

        lastValue = value;
        timeSpent = getTimeSpent();
        didChange = true;
    }

    /// <summary>
    /// One extra use is spent whatever count is, before the timed counter is checked.
    /// </summary>
    public bool tryUse(long count)
    {
        if (infiniteValue)
            return true;

        if (extraValue > 0)
        {
            extraValue--;
            return true;
        }

        var got = getValue();
        if (got >= count)
        {
            setValue(got - count);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Finds when the counter reaches its cap: the rest of this interval plus one interval per
    /// further missing step. Example: cap 3, value 1, 100 s left and interval 28800 give now +
    /// 28900. At or above the cap it returns now.
    /// </summary>
    public long getFullTime()
    {
        long result = getTimestamp();
        long value = getValue();

        if (value < maxValue)
            result += getTimeLeft();

        long countToFull = Math.Max((maxValue - value) - 1, 0);
        result += countToFull * intervalSeconds;

        return result;
    }

    /// <summary>
    /// timeSpent and infiniteTimeLeft are recomputed here, not read from the cached fields.
    /// </summary>
    public JsonObject getResponseData()
    {
        return new JsonObject
        {
            { "intervalSeconds", intervalSeconds },
            { "lastUpdate", lastUpdate },
            { "lastValue", lastValue },
            { "maxValue", maxValue },
            { "timeSpent", getTimeSpent() },
            { "didChange", didChange },
            { "infiniteValue", infiniteValue },
            { "infiniteValueEnds", infiniteValueEnds },
            { "infiniteTimeLeft", getInfiniteTimeLeft() },
            { "extraValue", extraValue }
        };
    }
}
