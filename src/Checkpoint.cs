using UnityEngine;

/// <summary>
/// A trigger on the track that LapCheck counts. A car reset puts the car at the latest
/// checkpoint's spawn point: its own spawnPoint child if set, otherwise the checkpoint itself.
/// </summary>
public class Checkpoint : MonoBehaviour
{
    public Transform spawnPoint;

    public Vector3 SpawnPosition
    {
        get { return spawnPoint != null ? spawnPoint.position : transform.position; }
    }

    public Quaternion SpawnRotation
    {
        get { return spawnPoint != null ? spawnPoint.rotation : transform.rotation; }
    }
}
