using System.Collections.Generic;

/// <summary>
/// The result rows of the current online race, one per player. Cleared when a race starts.
/// </summary>
public class ResultsHelper : Singleton<ResultsHelper>
{
    public class Item
    {
        public MyPlayer Player;
        public int Rank;
        public int DeltaRank;
        public float TotalTime;
        public int isCheat;

        public Item(MyPlayer player)
        {
            Player = player;
            Rank = player.Rank;
            DeltaRank = player.DeltaRank;
            TotalTime = player.TotalTime;
        }
    }

    public List<Item> Results = new List<Item>();

    public override void OnSingletonInit()
    {
        Race.OnRaceStart += Results.Clear;
    }

    /// <summary>The player's row; a player without one gets a new row from its current data.</summary>
    public Item Find(MyPlayer player)
    {
        Item item = Results.Find(r => r.Player == player);
        if (item == null)
        {
            item = new Item(player);
            Results.Add(item);
        }
        return item;
    }
}
