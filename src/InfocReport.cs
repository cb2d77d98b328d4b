/*
 * Describes a report table for InfocBase: Android and iOS table names and three keys, with no
 * extra default fields.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfocReport : InfocBase
{
    public InfocReport() {}

    protected override void SetTableName()
    {
        _androidTableName   = "skidstorm_report";
        _iosTableName       = "skidstormios_report";
    }

    protected override void SetInfocKeys()
    {
        _infocKeys = new List<string>() {"entrance", "entrance_action", "result"};
    }
}
