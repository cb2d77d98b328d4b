/*
 * Records the world position and rotation of each direct child on Awake, and RestoreObjects puts
 * every recorded child back into that pose; Instance points to the most recently awakened
 * component.
 */
using System.Collections.Generic;
using UnityEngine;

public class DynamicObjects : MonoBehaviour
{
    public class SavedPosition
    {
        public Vector3 Position;
        public Quaternion Orientation;
    }

    public static DynamicObjects Instance;

    private Dictionary<Transform, SavedPosition> RestoredObjects = new Dictionary<Transform, SavedPosition>();

    void Awake()
    {
        Instance = this;
        // Only direct children present at Awake are recorded; children added later are never
        // restored.
        foreach (Transform t in transform ) {
            RestoredObjects.Add(t, new SavedPosition { Position = t.position, Orientation = t.rotation });
        }
    }

    public void RestoreObjects()
    {
        foreach (var pair in RestoredObjects )
        {
            pair.Key.position = pair.Value.Position;
            pair.Key.rotation = pair.Value.Orientation;
        }
    }
}
