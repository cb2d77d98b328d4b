using System;
using UnityEngine;

/// <summary>Surface kinds of the tracks; the value indexes TrackProperties' table.</summary>
public enum TrackType
{
    NONE,
    ROAD,
    GRAVEL,
    SNOW_OFFROAD,
    RESET
}

/// <summary>How a surface changes grip, top speed and acceleration (multipliers).</summary>
[Serializable]
public class TrackData
{
    public TrackType type;
    public float friction = 1f;
    public float speed = 1f;
    public float acceleration = 1f;
}

/// <summary>
/// The surface table shared by all cars. Shared is the "TrackProperties" resource when there is
/// one, otherwise the default table below.
/// </summary>
public class TrackProperties : ScriptableObject
{
    private static TrackProperties shared;

    public TrackType defaultRoadType = TrackType.ROAD;

    public TrackData[] trackDatas =
    {
        new TrackData { type = TrackType.NONE, friction = 0.5f, speed = 0.6f, acceleration = 0.6f },
        new TrackData { type = TrackType.ROAD, friction = 1f, speed = 1f, acceleration = 1f },
        new TrackData { type = TrackType.GRAVEL, friction = 0.8f, speed = 1f, acceleration = 0.9f },
        new TrackData { type = TrackType.SNOW_OFFROAD, friction = 0.4f, speed = 0.6f, acceleration = 0.6f },
        new TrackData { type = TrackType.RESET, friction = 1f, speed = 1f, acceleration = 1f },
    };

    public static TrackProperties Shared
    {
        get
        {
            if (shared == null)
            {
                shared = Resources.Load<TrackProperties>("TrackProperties");
                if (shared == null)
                {
                    shared = ScriptableObject.CreateInstance<TrackProperties>();
                }
            }
            return shared;
        }
    }

    /// <summary>The entry for a TrackType value; an unknown value reads NONE.</summary>
    public TrackData GetTrackData(int type)
    {
        foreach (TrackData data in trackDatas)
        {
            if ((int)data.type == type)
            {
                return data;
            }
        }
        return trackDatas[0];
    }
}
