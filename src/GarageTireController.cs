/*
 * Spins a tire mesh in proportion to how far its transform moved along its own forward axis since
 * the last frame, so wheels roll while the car moves in the car-unlock menu state. UpdateMaterials
 * swaps the shared materials on the tire and its coloured parts.
 */
using System.Collections.Generic;
using UnityEngine;

public class GarageTireController : MonoBehaviour {
	public Transform rotateRoot;
	public GameObject tireMesh;

	public float rotateMult = 60.0f;
	public float tireRadius = 1.0f;
	private float circleLength = 1.0f;

	private Vector3 oldPosition;

	public List<GameObject> colorMeshes = new List<GameObject>();

	// Use this for initialization
	void Start () {
		// Circumference used to turn distance into rotation; it is computed once, so tireRadius
		// changes after Start have no effect.
		circleLength = 2.0f * Mathf.PI * tireRadius;
		oldPosition = transform.position;
	}

	// Update is called once per frame
	void Update () {
	}

	public void UpdateMaterials(Material tireMaterial, Material colorMaterial)
	{
		tireMesh.GetComponent<MeshRenderer>().sharedMaterial = tireMaterial;
		for(var i = 0; i < colorMeshes.Count; i++)
			colorMeshes[i].GetComponent<MeshRenderer>().sharedMaterial = colorMaterial;
	}

	void LateUpdate()
	{
        // oldPosition is only refreshed in the CAR_UNLOCK state. On re-entering that state, the
        // first frame counts all movement made since the state was last active.
        switch (MenuStateController.Instance.GetMenuState())
        {
            case MenuState.CAR_UNLOCK:

                var target = transform.position;

                var movement = target - oldPosition;
                oldPosition = target;

                //project the forward direction onto the movement
                var dot = Vector3.Dot(transform.forward, movement);
                // Distance rolled divided by circumference gives turns, then degrees. With radius
                // 1, moving 2π forward gives 360°, and moving backward gives a negative angle.
                var angle = dot / circleLength * Mathf.PI * 2.0f * Mathf.Rad2Deg;
                rotateRoot.localRotation *= Quaternion.Euler(new Vector3(0, 0, angle));
        
                break;
        }
	}
}
