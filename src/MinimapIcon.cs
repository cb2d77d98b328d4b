using UnityEngine;

/// <summary>
/// Marks a car child that stays visible on the minimap while the car sleeps.
/// </summary>
public class MinimapIcon : MonoBehaviour
{
}
