/*
 * Asset describing one car skin: its ID, name and category, plus the colours and detail/pattern
 * indices that CarBaseSkin.SetSkin applies.
 */
using UnityEngine;

[System.Serializable]
public class CarSkinDef : ScriptableObject
{
    [Space(10)]
    [Space(5)]
    [Header("Info")]
    public string uniqueID;
    public string friendlyName;
    public SkinCategory category;
    
    [Header("Colors")]
    [Space(10)]
    [Space(5)]
    public int detailID;
    public Color baseColor;
    public Color secondaryColor;
    public Color thirdColor;
    public float highlightAlpha;

    [Space(10)]
    [Header("Pattern (-1 for no pattern)")]
    [Space(5)]
    public int patternID;
    public Color patternColor;
    public Sprite patternSprite;

    public enum SkinCategory { COMMON, RARE, LEGENDARY, FREE, PAY, FOOTBALL }


    [System.NonSerialized]
    public StoredCar car;
    /// <summary>
    /// car is not serialized, so it is set at runtime. Without a car the price is 2; otherwise
    /// CarUpgradeManager prices this uniqueID for that car.
    /// </summary>
    public int price { get { return car != null ? CarUpgradeManager.Instance.GetSkinPrice(car, uniqueID) : 2; } }
}
