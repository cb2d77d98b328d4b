/*
 * Describes the race room report for InfocBase. It sets per-platform table names and two keys, and
 * adds defaults for play time, player id, rank and level.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfocRoom : InfocBase
{
    public InfocRoom() {}

    protected override void SetTableName()
    {
        _androidTableName   = "skidstorm_raceroom";
        _iosTableName       = "skidstormios_raceroom";
    }

    protected override void SetInfocKeys()
    {
        _infocKeys = new List<string>() {"raceroom_in", "room_related"};
    }

    protected override void SetDefaultData()
    {
        base.SetDefaultData();

        // Play time falls back to 0 when the profile has no timePlayed. The other fields need a
        // NetCacheDataManager instance.
        _infocDatas["total_time"] = MyExtensions.GetInt( Profile.GetProfile().profile, "timePlayed", 0 );
        _infocDatas["player_id"]    = Singleton<NetCacheDataManager>.Instance.playerInfo._id;
        _infocDatas["Player_rank"] = Singleton<NetCacheDataManager>.Instance.getRank();
        _infocDatas["player_level"] = Singleton<NetCacheDataManager>.Instance.getLevel();
    }
}
