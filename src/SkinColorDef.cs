/*
 * Asset holding one colour set: base, secondary and third colours plus a highlight alpha.
 */
using UnityEngine;

[System.Serializable]
public class SkinColorDef : ScriptableObject
{
    public Color baseColor;
    public Color secondaryColor;
    public Color thirdColor;
    public float hightlightAlpha;
}
