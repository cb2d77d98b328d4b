/*
 * Marks a class with the type of its asset data and two path strings, one for JSON and one for the
 * asset.
 */
using System;


/// <summary>
/// 从Json中读数据的特性attribute
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DataFromJsonAttribute : Attribute {
    public Type assetDataType;

    public string jsonPath;
    public string assetPath;


    public DataFromJsonAttribute(System.Type typeOfAssetData) {
        assetDataType = typeOfAssetData;
    }
}
