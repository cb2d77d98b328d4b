using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One car of the garage: its prefab, skins, icon and upgrade limits. The selected skin index is
/// kept in PlayerPrefs per car.
/// </summary>
public class StoredCar : ScriptableObject
{
    public string prefabName;
    /// <summary>The race car CarManager.SpawnCar instantiates (ArcadeCarController and its parts).</summary>
    public GameObject prefab;
    public string carDisplayName;
    public Sprite icon;
    public int TotalUpgradeCount;
    public List<CarSkinDef> Skins = new List<CarSkinDef>();
    /// <summary>The car's body whose material shows the skin.</summary>
    public GameObject carSkin;
    public Renderer CarMesh;
    /// <summary>The highest upgrade levels (0..1) of the car.</summary>
    public CarProperties.Values maxValues;

    private string SkinKey
    {
        get { return "selectedSkin_" + prefabName; }
    }

    public int GetSelectedSkinIndex()
    {
        int index = PlayerPrefs.GetInt(SkinKey, 0);
        return index >= 0 && index < Skins.Count ? index : 0;
    }

    public CarSkinDef GetSelectedSkin()
    {
        return GetSkin(GetSelectedSkinIndex());
    }

    public void SetSkin(int index)
    {
        PlayerPrefs.SetInt(SkinKey, index);
        PlayerPrefs.Save();
    }

    /// <summary>The skin at index, or null when the car has no such skin.</summary>
    public CarSkinDef GetSkin(int index)
    {
        return index >= 0 && index < Skins.Count ? Skins[index] : null;
    }

    public CarSkinDef GetSkin(string uniqueID)
    {
        return Skins.Find(s => s != null && s.uniqueID == uniqueID);
    }

    /// <summary>The index of the skin with this id; an unknown id gives the first skin, 0.</summary>
    public int GetSkinId(string uniqueID)
    {
        return System.Math.Max(0, Skins.FindIndex(s => s != null && s.uniqueID == uniqueID));
    }
}
