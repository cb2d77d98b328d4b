using System.Collections.Generic;
using U2Social;

/// <summary>
/// A friend list: the rows show _friends. While a search runs, _inSearchState is set.
/// </summary>
public class FriendScrollBase : CustomScrollBase
{
    protected List<BasePlayer> _friends = new List<BasePlayer>();
    protected bool _inSearchState;

    protected virtual void OnDisable()
    {
        _inSearchState = false;
    }

    /// <summary>Starts an empty list outside any search; forceToTop scrolls back to the start.</summary>
    public virtual void InitFriendScroll(bool forceToTop = true)
    {
        _inSearchState = false;
        ClearScrollData();
        if (forceToTop)
        {
            SetFirstItem(0);
        }
    }

    public virtual void SearchFriend(string searchText)
    {
        _inSearchState = true;
    }

    /// <summary>Leaves the search state and clears its results.</summary>
    public virtual void CancleSearchFriend()
    {
        _inSearchState = false;
        ClearScrollData();
    }

    public override void ClearScrollData()
    {
        base.ClearScrollData();
        _friends.Clear();
    }

    public void SetScrollData(BasePlayer player)
    {
        _friends.Add(player);
        base.SetScrollData(player);
    }
}
