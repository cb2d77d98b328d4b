using UnityEngine;

/// <summary>
/// Holds the anchor transforms the garage camera switches between for each menu state.
/// </summary>
public class GarageCameraPositions : MonoBehaviour {

	public Transform normalPosition;
	public Transform normalTarget;

	public Transform paintPosition;
	public Transform paintTarget;

	public Transform buildPosition;
	public Transform buildTarget;

	public Transform animationTarget;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}
}
