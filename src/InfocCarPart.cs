/// <summary>
/// Resource-event table with four positional keys. On top of the base defaults, each SetDefaultData
/// call also stamps the player's wins, total play time, rank, id and level. These sit outside the
/// key list, so SetInfocDatas never overwrites them. GetCarPartsInfocDatas returns its parameters
/// in key order; they hide the static fields of the same names.
/// </summary>
public class InfocCarPart : InfocBase
{
    public static int resource_name = 0;
    public static int non_repeat = 0;
    public static string car_name = string.Empty;
    public static int resource_reason = 0;

    public InfocCarPart() { }

    public static object[] GetCarPartsInfocDatas(int resource_name, int non_repeat, string car_name, int resource_reason)
    {
        return new object[] { resource_name, non_repeat, car_name, resource_reason };
    }

    protected override void SetTableName()
    {
        _androidTableName = "skidstorm_resource";
        _iosTableName = "skidstormios_resource";
    }

    protected override void SetInfocKeys()
    {
        _infocKeys = new System.Collections.Generic.List<string> { "resource_name", "non_repeat", "car_name", "resource_reason" };
    }

    protected override void SetDefaultData()
    {
        base.SetDefaultData();
        _infocDatas["victory_number"] = Singleton<NetCacheDataManager>.Instance.playerInfo._wins;
        // Play time is read from the profile's "timePlayed" entry, and is 0 when that entry is
        // absent.
        _infocDatas["total_time"] = Profile.GetProfile().profile.GetInt("timePlayed", 0);
        _infocDatas["Player_rank"] = Singleton<NetCacheDataManager>.Instance.getRank();
        _infocDatas["player_id"] = Singleton<NetCacheDataManager>.Instance.playerInfo._id;
        _infocDatas["player_level"] = Singleton<NetCacheDataManager>.Instance.getLevel();
    }
}
