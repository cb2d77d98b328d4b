/*
 * Maps currency types to their icons and reads player balances: coins and diamonds come from the
 * latest economy response, keys from the chest boost value, and REAL always reads 0. The first
 * instance to wake becomes the shared Instance.
 */
using UnityEngine;

using SimpleJson;
using CodeStage.AntiCheat.ObscuredTypes;

public class CurrencyManager : MonoBehaviour {

    public Sprite goldIcon;
	public Sprite diamondIcon;
	public Sprite keyIcon;

	public Sprite goldSprite;
	public Sprite diamondSprite;

    public static CurrencyManager Instance { get; private set; }

    private void Awake() {
        if (CurrencyManager.Instance == null) {
            CurrencyManager.Instance = this;
        }
    }

	public Sprite GetCurrencySprite(CurrencyType type) {
		// Only HARD has its own sprite here; SOFT, REAL and KEY all get the gold sprite.
		return type == CurrencyType.HARD ? diamondSprite : goldSprite;
	}

    public Sprite GetCurrencyIcon(CurrencyType type) {
		return type == CurrencyType.HARD ? diamondIcon : type == CurrencyType.KEY ? keyIcon : goldIcon;
    }

    public bool CanPurchase(CurrencyType type, int cost) {
        return GetCurrencyAmount(type) >= cost;
    }

    public int GetCurrencyAmount(CurrencyType type) {
        return type == CurrencyType.SOFT ? EconomyHelper.LatestResponse.GetInt("coins") : type == CurrencyType.HARD ? EconomyHelper.LatestResponse.GetInt("diamonds") : type == CurrencyType.KEY ? EconomyHelper.GetChestBoost().getValue() : 0;
    }

    public enum CurrencyType {
        SOFT, HARD, REAL, KEY
    }
}
