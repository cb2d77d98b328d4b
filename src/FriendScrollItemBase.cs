using U2Social;

/// <summary>
/// A row of a friend list. SetData keeps the shown player in _player; rows extend Awake and
/// OnDestroy for their own listeners.
/// </summary>
public class FriendScrollItemBase : CustomScrollItem
{
    protected BasePlayer _player;

    protected virtual void Awake()
    {
    }

    protected virtual void OnDestroy()
    {
    }

    public override void SetData(object data)
    {
        _player = data as BasePlayer;
    }
}
