/*
 * Routes report requests by InfocType to one InfocBase instance per type. Each instance is created
 * once in OnSingletonInit and reused for every later upload of that type. InfocUpLoad hands its
 * arguments to that instance's SetInfocDatas, joins GetInfocDatas with '&' and sends the result to
 * its TableName through InfocNativeUtil.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfocManager : Singleton<InfocManager>
{
    private Dictionary<InfocType, InfocBase> _infocMapping;

    public InfocManager() {}

    public override void OnSingletonInit()
    {
        base.OnSingletonInit();

        // The mapping stays null until OnSingletonInit runs, so InfocUpLoad depends on that init
        // having happened first.
        _infocMapping = new Dictionary<InfocType, InfocBase>()
        {
            { InfocType.PayActivity,        new InfocPayActivity() },
            { InfocType.Connection,         new InfocConnection() },
            { InfocType.DropItem,           new InfocPartsDrop() },
            { InfocType.CarPart,            new InfocCarPart() },
            { InfocType.Economy,            new InfocEconomy() },
            { InfocType.Report,             new InfocReport() },
            { InfocType.Room,               new InfocRoom() },
            { InfocType.SignIn,             new InfocSignIn() },
            { InfocType.SpecialOffer,       new InfocSpecialOffer() },
            { InfocType.ErrorReprot,        new InfocErrorReport() },
            { InfocType.FootBallWorldCup,   new InfocFootBallWorldCup() },
        };
    }

    public void InfocUpLoad(InfocType type, params object[] args)
    {
        InfocBase infoc = null;
        // Any type missing from the mapping is ignored without any report, and so is every upload
        // while the InfoC object is inactive (before the cloud config enables it).
        if (InfocNativeUtil.Instance != null && _infocMapping.TryGetValue(type, out infoc))
        {
            // The data is set before it is read back, so the upload carries this call's arguments
            // rather than the previous call's.
            infoc.SetInfocDatas(args);
            InfocNativeUtil.Instance.uploadInfoCData(infoc.TableName, string.Join("&", infoc.GetInfocDatas()));
        }
    }
}
