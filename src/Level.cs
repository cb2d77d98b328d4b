/*
 * Serializable record for one level: its scene name, display texts, preview sprite and visibility
 * flags.
 */
using UnityEngine;
using System;

[Serializable]
public class Level
{
    public string SceneName;
    public string FriendlyName;
    public string levelID;
    public string Country;
    public string Length;
    public string Type;

    public Sprite Sprite;

    public bool HiddenLevel;
    public bool LockedLevel;
    public bool PersonalLevel;
    public bool Disable;
}
