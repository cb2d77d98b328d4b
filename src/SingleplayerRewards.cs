/*
 * Component whose Awake, OnDestroy and OnRaceEnd handlers are all empty.
 */
using UnityEngine;

public class SingleplayerRewards : MonoBehaviour 
{
    private void Awake()
    {
    }

    private void OnDestroy()
    {
    }

    private void OnRaceEnd()
    {
        
    }
}
