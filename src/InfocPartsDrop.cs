/*
 * Describes the part-drop report for InfocBase. It sets the Android and iOS table names and four
 * named keys, and adds extra default fields taken from NetCacheDataManager and the saved profile.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfocPartsDrop : InfocBase
{
    public InfocPartsDrop()
    {
        
    }

    protected override void SetTableName()
    {
        _androidTableName   = "skidstorm_economy";
        _iosTableName       = "skidstormios_economy";
    }

    protected override void SetInfocKeys()
    {
        _infocKeys = new List<string>() {"part_name", "non_repeat", "car_name", "reason_resource"};
    }

    protected override void SetDefaultData()
    {
        // Base defaults are applied first. The added fields read wins, play time (0 if none is
        // saved), coins, diamonds, id and level, and they need a NetCacheDataManager instance.
        base.SetDefaultData();

        _infocDatas["victory_number"] = Singleton<NetCacheDataManager>.Instance.playerInfo._wins;
        _infocDatas["total_time"] = MyExtensions.GetInt( Profile.GetProfile().profile, "timePlayed", 0 );
        _infocDatas["golden_number"] = Singleton<NetCacheDataManager>.Instance.getCoins();
        _infocDatas["diamond_number"] = Singleton<NetCacheDataManager>.Instance.getDiamond();
        _infocDatas["player_id"]    = Singleton<NetCacheDataManager>.Instance.playerInfo._id;
        _infocDatas["player_level"] = Singleton<NetCacheDataManager>.Instance.getLevel();
    }
}
