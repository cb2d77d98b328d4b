/*
 * A serializable table row that pairs an integer id with a resource path string.
 */
using UnityEngine;
using System;

[Serializable]
[DataFromJson(typeof(ResourceDataList), jsonPath = "Assets/DataTables/Json/ResourceData.json", assetPath = "Assets/DataTables/Asset/ResourceDataList.asset")]
public class ResourceData 
{
	public int id;
	public string path;
}
