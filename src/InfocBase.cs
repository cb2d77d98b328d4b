/*
 * Serves as the base for analytics tables. Each subclass names its tables and an ordered key list,
 * SetInfocDatas fills an instance dictionary from a positional value array, and GetInfocDatas
 * turns every entry, including subclass extras, into key=value strings.
 */
using UnityEngine;
using System.Collections.Generic;

public abstract class InfocBase
{
    protected string _androidTableName;
    protected string _iosTableName;
    public string TableName { get { return _androidTableName; } }

    protected abstract void SetTableName();

    protected List<string> _infocKeys = new List<string>();
    protected abstract void SetInfocKeys();

    protected Dictionary<string, object> _infocDatas = new Dictionary<string, object>();
    protected virtual void SetDefaultData()
    {
        _infocDatas["uptime"] = Utils.Timestamp();
        _infocDatas["network"] = InfocNativeUtil.Instance.GetNetworkType();
        for (int i = 0; i < _infocKeys.Count; i++)
            _infocDatas[_infocKeys[i]] = 0;

    }
    /// <summary>
    /// Values pair with keys by index. Keys past the end of the array keep 0, and an array longer
    /// than the key list throws on _infocKeys[i].
    /// </summary>
    public void SetInfocDatas(object[] objects)
    {
        SetDefaultData();
        for (int i = 0; i < objects.Length; i++)
            _infocDatas[_infocKeys[i]] = objects[i];
    }

    public string[] GetInfocDatas()
    {
        List<string> keyValuePairList = new List<string>();
        foreach (var datum in _infocDatas)
        {
            keyValuePairList.Add(datum.Key + "=" + datum.Value);
        }

        return keyValuePairList.ToArray();
    }

    protected InfocBase()
    {
        this.SetTableName();
        this.SetInfocKeys();
    }
}
