/*
 * Finds resource rows by id with a linear scan; a missing id logs an error and returns null.
 */
using UnityEngine;

public class ResourceDataList : AssetData<ResourceData>
{
	
	public ResourceData GetResourceById(int id)
	{
		for (int i = 0; i < dataList.Count; i++)
		{
			if (dataList[i].id == id)
			{
				return dataList[i];
			}
		}
		Debug.LogError(string.Format("The id = {0} is not found in the configuration file.", id));
		return null;
	}
}
