using UnityEngine;

public enum ShopState
{
    DIAMONDS,
    COINS,
    KEYS
}

/// <summary>The shop's tabs; openState is the tab shown when the shop opens next.</summary>
public class ShopTabController : MonoBehaviour
{
    public static ShopState openState = ShopState.DIAMONDS;
}
