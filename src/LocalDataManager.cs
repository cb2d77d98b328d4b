/*
 * Holds game configuration for lookup. The item and resource tables are assigned as serialized
 * assets, and four id-keyed dictionaries (special offers, chests, parts pools, parts) are built in
 * Start from JSON tables read through CloudPlayerPrefs. It also wraps two values persisted through
 * SystemSafety and reads text assets from Resources. The first instance to Awake becomes Instance;
 * the dictionaries are filled only in Start, so lookups made before then find nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class LocalDataManager : MonoBehaviour 
{
	private static LocalDataManager _instance = null;
	public static LocalDataManager Instance
	{
		get
		{
			return _instance;
		}
	}

	public ItemDataList itemDataList;
	public ResourceDataList resourceDataList;

	private const string Key_Sync_Offline			= "Key_Sync_Offline";
	private const string Key_Level_PreValid 		= "Key_Level_PreValid";

	private Dictionary<int, SpecialOfferInfo> _specialOfferInfos = new Dictionary<int, SpecialOfferInfo>();
	private Dictionary<int, ChestInfo> _chestInfos = new Dictionary<int, ChestInfo>();
	private Dictionary<int, PartsPoolInfo> _partsPoolInfos = new Dictionary<int, PartsPoolInfo>();
	private Dictionary<int, PartsInfo> _partsInfos = new Dictionary<int, PartsInfo>();
	private Dictionary<U2Social.FriendType, List<U2Social.BasePlayer>> _friendInfos = new Dictionary<U2Social.FriendType, List<U2Social.BasePlayer>>();

	void Awake()
	{
		// Only the first instance is kept; later ones stay alive but are never returned by
		// Instance.
		if(null == _instance)
		{
			_instance = this;
		}
	}

	void Start()
	{
		// Each Init call replaces its dictionary, so calling one again rebuilds it from the
		// current JSON rather than merging.
		InitSpecialOfferInfo();
		InitChestInfo();
		InitPartsPoolInfo();
		InitPartsInfo();
	}

	public bool GetSyncedOffline()
	{
		return SystemSafety.GetValue(Key_Sync_Offline, false);
	}

	public void SetSyncedOffline(bool b)
	{
		SystemSafety.SetValue(Key_Sync_Offline, b);
	}

	/// <summary>
	/// Returns null for an empty name or a missing Resources asset. Lines may end in CRLF, LF or CR.
	/// </summary>
	public string[] GetLocalTxt(string file)
	{
		if(string.IsNullOrEmpty(file))
		{
			return null;
		}
		TextAsset asset = Resources.Load(file, typeof(TextAsset)) as TextAsset;
		if(asset == null)
		{
			return null;
		}
		// StringSplitOptions.None keeps empty entries, so "a\r\nb\n" gives ["a", "b", ""]. "\r\n"
		// is listed first so a CRLF pair counts as one break, not two.
		string[] lines = asset.text.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
		return lines;
	}

	public int PreValidLevel
	{
		get
		{
			return SystemSafety.GetValue(Key_Level_PreValid, 0);
		}
		set
		{
			SystemSafety.SetValue(Key_Level_PreValid, value);
		}
	}

	private void InitSpecialOfferInfo()
	{
		SimpleJson.JsonObject json = CloudPlayerPrefs.SharedInstance.GetJson(ActivityUtils.Key_Table_Share_SpecialOffer);
		_specialOfferInfos = new Dictionary<int, SpecialOfferInfo>();
		foreach (string key in json.Keys)
		{
			SpecialOfferInfo model = null;
			// The JSON key is converted to int only to skip ids already present, and
			// Convert.ToInt32 throws on a key that is not a number. The entry is then stored under
			// the id that Parse reads from its data, not under the key.
			if (!_specialOfferInfos.TryGetValue(Convert.ToInt32(key), out model))
			{
				SimpleJson.JsonObject data = json.GetJson(key);
				if (data != null)
				{
					model = new SpecialOfferInfo();
					model.Parse(data);
					_specialOfferInfos.Add(model.id, model);
				}
			}
		}
	}

	/// <summary>
	/// Same build pattern as InitSpecialOfferInfo, over the chest table; the two parts tables below
	/// follow it too.
	/// </summary>
	private void InitChestInfo()
	{
		SimpleJson.JsonObject json = CloudPlayerPrefs.SharedInstance.GetJson(ActivityUtils.Key_Table_Share_Chest);
		_chestInfos = new Dictionary<int, ChestInfo>();
		foreach (string key in json.Keys)
		{
			ChestInfo model = null;
			if (!_chestInfos.TryGetValue(Convert.ToInt32(key), out model))
			{
				SimpleJson.JsonObject data = json.GetJson(key);
				if (data != null)
				{
					model = new ChestInfo();
					model.Parse(data);
					_chestInfos.Add(model.id, model);
				}
			}
		}
	}

	private void InitPartsPoolInfo()
	{
		SimpleJson.JsonObject json = CloudPlayerPrefs.SharedInstance.GetJson(ActivityUtils.Key_Table_Share_PartsPool);
		_partsPoolInfos = new Dictionary<int, PartsPoolInfo>();
		foreach (string key in json.Keys)
		{
			PartsPoolInfo model = null;
			if (!_partsPoolInfos.TryGetValue(Convert.ToInt32(key), out model))
			{
				SimpleJson.JsonObject data = json.GetJson(key);
				if (data != null)
				{
					model = new PartsPoolInfo();
					model.Parse(data);
					_partsPoolInfos.Add(model.id, model);
				}
			}
		}
	}

	private void InitPartsInfo()
	{
		SimpleJson.JsonObject json = CloudPlayerPrefs.SharedInstance.GetJson(ActivityUtils.Key_Table_Share_Parts);
		_partsInfos = new Dictionary<int, PartsInfo>();
		foreach (string key in json.Keys)
		{
			PartsInfo model = null;
			if (!_partsInfos.TryGetValue(Convert.ToInt32(key), out model))
			{
				SimpleJson.JsonObject data = json.GetJson(key);
				if (data != null)
				{
					model = new PartsInfo();
					model.Parse(data);
					_partsInfos.Add(model.id, model);
				}
			}
		}
	}

	/// <summary>
	/// Returns null and logs an error when no item table is assigned; otherwise the table's own
	/// lookup decides the result.
	/// </summary>
	public ItemData GetItemDataById(int id)
	{
		if(null != itemDataList)
		{
			return itemDataList.GetItemDataById(id);
		}
		Debug.LogError("itemDataList data is empty.");
		return null;
	}

	public ResourceData GetResourceDataById(int id)
	{
		if(null != resourceDataList)
		{
			return resourceDataList.GetResourceById(id);
		}
		Debug.LogError("resourceDataList data is empty.");
		return null;
	}

	/// <summary>
	/// True only when at least one offer exists and every offer id is in buyRecords. With offers 1
	/// and 2, records [2, 1, 5] give true and [1] gives false. With no offers the result is false
	/// whatever the records hold.
	/// </summary>
	public bool IsAllSpecialOfferFinished(List<int> buyRecords)
	{
		if (_specialOfferInfos == null)
		{
			return false;
		}
		if (_specialOfferInfos.Count <= 0)
		{
			return false;
		}
		foreach (var kvp in _specialOfferInfos)
		{
			if (!buyRecords.Contains(kvp.Key))
			{
				return false;
			}
		}
		return true;
	}

	public SpecialOfferInfo GetSpecialOfferInfoById(int id)
	{
		SpecialOfferInfo targetInfo = null;
		if (_specialOfferInfos != null)
		{
			_specialOfferInfos.TryGetValue(id, out targetInfo);
		}
		return targetInfo;
	}

	public SpecialOfferInfo GetSpecialOfferInfoByCup(int cup)
	{
		// Returns the first offer whose cup range contains cup. If ranges overlap, the winner
		// depends on Dictionary enumeration order, which is not defined; the product id and arena
		// level lookups below behave the same way.
		foreach (var kvp in _specialOfferInfos)
		{
			if (kvp.Value.IsInCupRange(cup))
			{
				return kvp.Value;
			}
		}
		return null;
	}

	public SpecialOfferInfo GetSpecialOfferInfoByProductId(string productId)
	{
		foreach (var kvp in _specialOfferInfos)
		{
			if (kvp.Value.productId == productId)
			{
				return kvp.Value;
			}
		}
		return null;
	}

	public SpecialOfferInfo GetSpecialOfferInfoByArenaLevel(int arenaLevel)
	{
		foreach (var kvp in _specialOfferInfos)
		{
			if (kvp.Value.arenaLevel == arenaLevel)
			{
				return kvp.Value;
			}
		}
		return null;
	}

	public List<SpecialOfferInfo> GetSpecialOfferInfosByLessThanArenaLevel(int arenaLevel)
	{
		List<SpecialOfferInfo> targetInfos = new List<SpecialOfferInfo>();
		foreach (var kvp in _specialOfferInfos)
		{
			// Inclusive: arenaLevel 3 returns offers at levels 1, 2 and 3. A new list is built on
			// each call and is empty when nothing matches.
			if (kvp.Value.arenaLevel <= arenaLevel)
			{
				targetInfos.Add(kvp.Value);
			}
		}
		return targetInfos;
	}

	/// <summary>
	/// A missing id gives null rather than throwing.
	/// </summary>
	public ChestInfo GetChestInfoById(int id)
	{
		ChestInfo targetInfo = null;
		if (_chestInfos != null)
		{
			_chestInfos.TryGetValue(id, out targetInfo);
		}
		return targetInfo;
	}

	public PartsPoolInfo GetPartsPoolInfoById(int id)
	{
		PartsPoolInfo targetInfo = null;
		if (_partsPoolInfos != null)
		{
			_partsPoolInfos.TryGetValue(id, out targetInfo);
		}
		return targetInfo;
	}

	public PartsInfo GetPartsInfoById(int id)
	{
		PartsInfo targetInfo = null;
		if (_partsInfos != null)
		{
			_partsInfos.TryGetValue(id, out targetInfo);
		}
		return targetInfo;
	}
}
