/*
 * Pairs an integer price with a skin type string that starts empty.
 */
using static Backend;
using SimpleJson;
using FenvaRex;
using UnityEngine;
using Kopio.JsonContracts;
using CodeStage.AntiCheat.ObscuredTypes;

public class SkidPrice
{
    public int _price;
    public string _skintype = string.Empty;
}
