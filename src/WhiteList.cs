/*
 * When the singleton initializes, loads integer ids from the "whitelist" text asset in Resources.
 * After each successful login, IsEnable is set to whether the player's ID appears in that set.
 */
using System.Collections.Generic;
using UnityEngine;

public class WhiteList : Singleton<WhiteList> {
    public bool IsEnable { get; private set; }

    private Dictionary<int, string> entries = new Dictionary<int,string>();

    public override void OnSingletonInit()
    {
        TextAsset asset = Resources.Load("whitelist", typeof(TextAsset)) as TextAsset;
        if (asset == null)
        {
            return;
        }  
        string[] lines = asset.text.Split(new char[] { '\n', '\r' });
        if (lines != null)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                // The first line is treated as a header. Splitting on '\n' and '\r' separately
                // leaves an empty entry between CR and LF, which the empty check drops; lines
                // shorter than two characters are skipped too.
                if (i == 0 || string.IsNullOrEmpty(lines[i]) || lines[i].Length < 2)
                {
                    continue;
                }
                string[] data = lines[i].Split(',');

                // int.Parse throws on a non-numeric first field, and a line without a comma has no
                // data[1]; for a repeated id the first entry is kept.
                int id = int.Parse(data[0]);
                string encoded = data[1];
                if (!entries.ContainsKey(id))
                {
                    entries.Add(id, encoded);
                }
            }
        }
    }

    public void OnLogin(bool suc)
    {
        if (suc)
        {
            // A failed login leaves IsEnable as it was.
            IsEnable = entries.ContainsKey(MyPlayer.Me.ID);
        }
    }
}
