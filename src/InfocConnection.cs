/*
 * Connection-event table with two positional keys, stage and connection_status, filled through the
 * base class with only the base defaults.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfocConnection : InfocBase {
    public InfocConnection() {}

    protected override void SetTableName()
    {
        _androidTableName = "skidstorm_connection";
        _iosTableName = "skidstormios_connection";
    }

    protected override void SetInfocKeys()
    {
        _infocKeys = new System.Collections.Generic.List<string> { "stage", "connection_status" };
    }
}
