/// <summary>
/// Describes the activity-event table and builds value arrays in the same order as its five keys,
/// so SetInfocDatas pairs each value with its key by position. Each helper fills one kind of event
/// and puts CommonNone or EntranceAction_None, both 0, in the other slots.
/// </summary>
public class InfocActivity : InfocBase
{
    public const int CommonNone = 0;
    public const byte EntranceAction_None = 0;
    public const byte EntranceAction_Show = 1;
    public const byte EntranceAction_Click = 2;

    protected override void SetTableName()
    {
        _androidTableName = "skidstorm_activity";
        _iosTableName = "skidstormios_activity";
    }
    protected override void SetInfocKeys()
    {
        _infocKeys = new System.Collections.Generic.List<string> { "event_id", "entrance", "entrance_action", "activity_page_action", "activity_status" };
    }

    public static object[] GetEntranceInfocDatas(int activityId, int entrance, byte entranceAction)
    {
        // For example, activityId 7, entrance 3 and EntranceAction_Click give {7, 3, 2, 0, 0}.
        return new object[] { activityId, entrance, entranceAction, CommonNone, CommonNone };
    }
    public static object[] GetPageActionInfocDatas(int activityId, int pageAction)
    {
        return new object[] { activityId, CommonNone, EntranceAction_None, pageAction, CommonNone };
    }
    public static object[] GetStatusInfocDatas(int activityId, int activityStatus)
    {
        return new object[] { activityId, CommonNone, EntranceAction_None, CommonNone, activityStatus };
    }

}
