using UnityEngine;

public enum RedDotKey
{
    FriendInvite
}

/// <summary>The "new" markers on menu buttons, kept in PlayerPrefs per key.</summary>
public class RedDotManager : Singleton<RedDotManager>
{
    public void RemoveRedDotKeyMark(RedDotKey key)
    {
        PlayerPrefs.DeleteKey("RedDot_" + key);
    }
}
