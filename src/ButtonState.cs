using System;
using UnityEngine;

/// <summary>
/// A look of a button, set in the inspector: the tint of its image and, if given, its sprite.
/// </summary>
[Serializable]
public class ButtonState
{
    public Color color = Color.white;
    public Sprite sprite;
}
