/*
 * Error-report table whose three positional keys, error_key, param1 and param2, are filled through
 * the base class with only its default fields.
 */
using UnityEngine;
using System.Collections.Generic;

public class InfocErrorReport: InfocBase {

    public InfocErrorReport() {}

    protected override void SetTableName()
    {
        _androidTableName = "skidstorm_dataerror";
        _iosTableName = "skidstormios_dataerror";
    }

    protected override void SetInfocKeys()
    {
        _infocKeys = new System.Collections.Generic.List<string> { "error_key", "param1", "param2" };
    }
}
