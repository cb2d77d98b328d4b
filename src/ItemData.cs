/*
 * Holds one row of the item table, built by ItemDataList.ConvertData from a Hashtable of column
 * values. It reads its string itemValue as typed values, depending on itemType. ItemDataList looks
 * rows up by id, and ResourceData resolves the row's resource record lazily through
 * LocalDataManager.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

[System.Serializable]
[DataFromJson(typeof(ItemDataList), jsonPath = "Assets/DataTables/Json/ItemData.json", assetPath = "Assets/DataTables/Asset/ItemDataList.asset")]
public class ItemData
{
    /// <summary>
    /// 道具库表，自动生成代码
    /// 道具的编号
    /// </summary>
    public int id;

    /// <summary>
    /// 道具的资源Id
    /// </summary>
    public int resourcesId;

    /// <summary>
    /// 物品类型
    /// </summary>
    public ItemType itemType;

    /// <summary>
    /// 物品数量
    /// </summary>
    public string itemValue;

    /// <summary>
    /// 道具名字：陕西多语言文本id1
    /// </summary>
    public string nameId1;

    /// <summary>
    /// 道具名字：中文多语言文本id2
    /// </summary>
    public string nameId2;

    /// <summary>
    /// 道具名字：英文多语言文本id3
    /// </summary>
    public string nameId3;

    /// <summary>
    /// 道具描述
    /// </summary>
    public string describe;


    /// <summary>
    /// Cache behind ResourceData. It is reloaded whenever it is null or its id no longer matches
    /// resourcesId, so a changed resourcesId takes effect on the next access and a failed lookup is
    /// retried each time.
    /// </summary>
    private ResourceData _resourceData;

    public ResourceData ResourceData
    {
        get
        {
            if (_resourceData == null || _resourceData.id != resourcesId)
            {
                _resourceData = LocalDataManager.Instance.GetResourceDataById(resourcesId);
            }
            return _resourceData;
        }
    }

    /// <summary>
    /// Converts the whole itemValue to T only for Car, Key and Diamond items; for example, "100"
    /// read as int gives 100. For any other type, value is left as passed in. A string that cannot
    /// convert to T makes Convert.ChangeType throw.
    /// </summary>
    public void GetItemValueByType<T>(ref T value)
    {
        switch (itemType)
        {
            case ItemType.Car:
            case ItemType.Key:
            case ItemType.Diamond:
                value = (T)System.Convert.ChangeType(itemValue, typeof(T));
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// For CarSkin items, itemValue holds two values separated by '#', so "3#5" gives value1 = 3
    /// and value2 = 5. Any other item type, or a string that does not split into exactly two parts,
    /// leaves both outputs unchanged.
    /// </summary>
    public void GetItemValueByType<T>(ref T value1, ref T value2)
    {
        switch (itemType)
        {
            case ItemType.CarSkin:
                //皮肤有两个值#分隔
                var value = itemValue.Split('#');
                if (value.Length == 2)
                {
                    value1 = (T)System.Convert.ChangeType(value[0], typeof(T));
                    value2 = (T)System.Convert.ChangeType(value[1], typeof(T));
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Returns true when every element of ListB equals some element of ListA under Equals. Order
    /// and repeat counts are ignored, and an empty ListB gives true.
    /// </summary>
    private bool IsContainsAll<T>(List<T> ListA,List<T> ListB)
    {
        return ListB.All((T b) =>
        {
            return ListA.Any((T a) => { return a.Equals(b); });
        });        
    }

    /// <summary>
    /// Compares the given list with itemValue split on '#', so "3#5" becomes ["3", "5"]. The
    /// comparison rule is the one in ALRALOR.Utils.ListEqules.
    /// </summary>
    public bool IsEqualsItemValue(List<string> valueList)
    {
        return ALRALOR.Utils.ListEqules(valueList, new List<string>(itemValue.Split('#')));
    }
}

public class ItemDataList : AssetData<ItemData>
{
    protected override object ConvertData(object go)
    {
        // Each column is unboxed with a direct cast, which throws if the stored type differs. Only
        // itemValue goes through Convert.ChangeType, so a numeric cell there also becomes a
        // string.
        var info = go as Hashtable;
        return new ItemData
        {
            id = (int)info["id"],
            resourcesId = (int)info["resourcesId"],
            itemType = (ItemType)(int)info["itemType"],
            itemValue = (string)System.Convert.ChangeType(info["itemValue"], typeof(string)),
            nameId1 = (string)info["nameId1"],
            nameId2 = (string)info["nameId2"],
            nameId3 = (string)info["nameId3"],
            describe = (string)info["describe"],
        };
    }

    /// <summary>
    /// Linear search that returns the first row with this id. When no row matches, it logs an error
    /// and returns null, so callers must check the result.
    /// </summary>
    public ItemData GetItemDataById(int id)
    {
        for(int i = 0; i < dataList.Count; i++)
        {
            if(dataList[i].id == id)
            {
                return dataList[i];
            }
        }
        Debug.LogError(string.Format("The id = {0} is not found in the configuration file.", id));
        return null;
    }

}
