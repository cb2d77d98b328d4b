/*
 * Looks up the indices of five named layers into static fields on Awake and builds single-bit or
 * two-bit layer masks from layer indices.
 */
using UnityEngine;

public class LayerHelper : MonoBehaviour
{
    public static int playerLayer;
    public static int ghostLayer;
    public static int groundLayer;
    public static int groundMeshLayer;
    public static int dynamicObjectsLayer;

    public void Awake()
    {
        Init();
    }

    public void Init()
    {
        // LayerMask.NameToLayer returns -1 for a name that is not defined in the project.
        playerLayer = LayerMask.NameToLayer("Players");
        ghostLayer = LayerMask.NameToLayer("Ghost");
        groundLayer = LayerMask.NameToLayer("Ground");
        groundMeshLayer = LayerMask.NameToLayer("GroundMesh");
        dynamicObjectsLayer = LayerMask.NameToLayer("DynamicObjects");
    }

    public static LayerMask GetMask(int layer)
    {
        // Example: layer 8 gives 1 << 8 = 256.
        return 1 << layer;
    }

    public static LayerMask GetMask(int layer1, int layer2)
    {
        return (1 << layer1) | (1 << layer2);
    }
}
