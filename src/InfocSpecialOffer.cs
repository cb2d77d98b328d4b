using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Describes the promo pack report for InfocBase. It sets per-platform table names and one key, and
/// adds defaults for coins, diamonds, local time, wins, play time, rank, id and level.
/// </summary>
public class InfocSpecialOffer : InfocBase
{
    public InfocSpecialOffer() {}

    protected override void SetTableName()
    {
        _androidTableName   = "skidstorm_promopack";
        _iosTableName       = "skidstormios_promopack";
    }

    protected override void SetInfocKeys()
    {
        _infocKeys = new List<string>() {"promopack_name"};
    }

    protected override void SetDefaultData()
    {
        base.SetDefaultData();

        _infocDatas["local_gold"] = Singleton<NetCacheDataManager>.Instance.getCoins();
        _infocDatas["local_diamond"] = Singleton<NetCacheDataManager>.Instance.getDiamond();
        // Unlike InfocSignIn, this stores the DateTime value itself rather than a formatted
        // string.
        _infocDatas["local_time1"] = DateTime.Now;
        _infocDatas["victory_number"] = Singleton<NetCacheDataManager>.Instance.playerInfo._wins;
        _infocDatas["total_time"] = MyExtensions.GetInt( Profile.GetProfile().profile, "timePlayed", 0 );
        _infocDatas["Player_rank"] = Singleton<NetCacheDataManager>.Instance.getRank() ;
        _infocDatas["player_id"]    = Singleton<NetCacheDataManager>.Instance.playerInfo._id;
        _infocDatas["player_level"] = Singleton<NetCacheDataManager>.Instance.getLevel();
    }
}
