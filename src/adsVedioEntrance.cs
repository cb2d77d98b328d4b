/// <summary>
/// Rewarded-video entrances, reported as int.
/// </summary>
public enum adsVedioEntrance
{
    Entrance_ShopFreeDiamond = 1,
    Entrance_GarageCarDiamond = 2,
    Entrance_ResultFreeDiamond = 3,
    Entrance_ShenMiBox = 4,
    Entrance_PaiWeiBox = 5,
    Entrance_CareerDouble = 6,
    Entrance_DayFightDouble = 7,
    Entrance_LevelUpDouble = 8,
    Entrance_LeagueUpDouble = 9,
    Entrance_Sign = 10
}

/// <summary>
/// What happened at an entrance; the same numbers as InfocActivity's EntranceAction constants.
/// </summary>
public enum adsVedioEntranceAction
{
    EntranceAction_None = 0,
    EntranceAction_Show = 1,
    EntranceAction_Click = 2
}

/// <summary>
/// Where a rewarded video was offered; Offer_None (the default) means nothing is pending.
/// </summary>
public enum adsVedioOffPlace
{
    Offer_None = 0,
    Offer_ShopDiamond = 1,
    Offer_GarageReward = 2,
    Offer_ResultReward = 3,
    Offer_MySteryBox = 4,
    Offer_RewardBox = 5,
    Offer_CareerDouble = 6,
    Offer_DayFightDouble = 7,
    Offer_LevelUpDouble = 8,
    Offer_LeagueUpDouble = 9,
    Offer_Sign = 10
}

/// <summary>
/// Which ad channel served a rewarded video, reported as int.
/// </summary>
public enum adsVedioOffSource
{
    Offer_Source_Init = 0,
    Offer_Source_Business = 1,
    Offer_Source_Promotion = 2
}

/// <summary>
/// Steps of a rewarded video, reported as int.
/// </summary>
public enum adsVedioOffStatus
{
    Offer_Source_Request = 1,
    Offer_Source_BackSucc = 2,
    Offer_Source_BackFail = 3,
    Offer_Source_VedioSucc = 4
}
