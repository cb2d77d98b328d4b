/*
 * Describes the daily sign-in report for InfocBase. It sets per-platform table names and two keys,
 * and adds defaults for local time, play time, rank, id and level.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class InfocSignIn : InfocBase
{
    public enum SignInAction
    {
        SignInAction_Show           = 1,
        SignInAction_NormalClick    = 2,
        SignInAction_VideoClick     = 3,
        SignInAction_Success        = 4,
        SignInAction_Fail           = 5,
    }

    public InfocSignIn() {}

    public static object[] GetSignInInfocDatas(int curday, int action)
    {
        // Converts the zero-based day to one-based: curday 0 gives 1, so with action 4 the array
        // is {1, 4}, one entry for each of the two keys.
        return  new object[]{
                curday + 1,                 //1. current day
                action,                     //2. action
        };
    }

    protected override void SetTableName()
    {
        _androidTableName   = "skidstorm_daysigned";
        _iosTableName       = "skidstormios_daysigned";
    }

    protected override void SetInfocKeys()
    {
        _infocKeys = new List<string>() {"daysigned_name", "signed_action"};
    }

    protected override void SetDefaultData()
    {
        base.SetDefaultData();

         // This format has spaces around the dashes. The three player keys below begin with a
         // capital P, exactly as written.
         _infocDatas["local_time1"] = DateTime.Now.ToString("yyyy - MM - dd HH:mm:ss"); //local time
         _infocDatas["total_time"] = Profile.GetProfile().profile.GetInt("timePlayed", 0);
         _infocDatas["Player_rank"] = Singleton<NetCacheDataManager>.Instance.getRank() ;
         _infocDatas["Player_id"] = Singleton<NetCacheDataManager>.Instance.playerInfo._id;
         _infocDatas["Player_level"] = Singleton<NetCacheDataManager>.Instance.getLevel();
    }
}
