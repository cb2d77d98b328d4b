using UnityEngine;

/// <summary>Leaves the skid marks of one tire (the car's effects drive it).</summary>
public class TireMarkGenerator : MonoBehaviour
{
}
