/*
 * Economy-event table. GetEconomyInfocDatas packs currency type and amount, car name and skin,
 * purchase item and reason in the order of the six keys. Each SetDefaultData call adds the
 * player's coin and diamond balances, rank, id and level on top of the base defaults. These are
 * read from NetCacheDataManager at that moment.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfocEconomy : InfocBase
{
    public static int resource_name;
    public static int non_repeat;
    public static string car_name = string.Empty;
    public static int resource_reason;

    public static object[] GetEconomyInfocDatas(int currencytype, int currencynumber, string carname, int carskin, string purchaseitem, int Actionreason)
    {
        return new object[] { currencytype, currencynumber, carname, carskin, purchaseitem, Actionreason };
    }


    protected override void SetTableName()
    {
        _androidTableName = "skidstorm_economy";
        _iosTableName = "skidstormios_economy";
    }

    protected override void SetInfocKeys()
    {
        _infocKeys = new System.Collections.Generic.List<string> { "currency_type", "currency_number", "car_name", "car_skin", "purchase_item", "Action_reason" };
    }

    protected override void SetDefaultData()
    {
        base.SetDefaultData();
        _infocDatas["Golden_balance"] = Singleton<NetCacheDataManager>.Instance.getCoins();
        _infocDatas["Diamond_balance"] = Singleton<NetCacheDataManager>.Instance.getDiamond();
        _infocDatas["Player_rank"] = Singleton<NetCacheDataManager>.Instance.getRank();
        _infocDatas["player_id"] = Singleton<NetCacheDataManager>.Instance.playerInfo._id;
        _infocDatas["Player_level"] = Singleton<NetCacheDataManager>.Instance.getLevel();

        // Player_status is 1 when isPurchases returns true, else 0.
        _infocDatas["Player_status"] = (Singleton<NetCacheDataManager>.Instance.isPurchases() ? 1 : 0);
    }
}
