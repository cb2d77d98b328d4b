/*
 * Keeps the loaded track's checkpoints, spawn slots and racing line behind a static Instance that
 * each Awake overwrites; spawn lookups read spawnPoints directly by index.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>The race track's references: checkpoints (index 0 is the start line), grid slots and the racing line.</summary>
public class SceneReferences : MonoBehaviour
{
    public static SceneReferences Instance;

    public List<Checkpoint> Checkpoints = new List<Checkpoint>();
    public List<Transform> spawnPoints = new List<Transform>();
    public TrackSpline DefaultSpline;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        // The slot is cleared only if it still holds this component, so destroying an old scene's
        // copy leaves a newer instance in place.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public int GetSpawnCount()
    {
        return spawnPoints.Count;
    }

    public Vector3 GetSpawnPosition(int index)
    {
        // index must lie in 0..GetSpawnCount()-1; any other value makes the list throw.
        return spawnPoints[index].position;
    }

    public Quaternion GetSpawnOrientation(int index)
    {
        return spawnPoints[index].rotation;
    }
}
