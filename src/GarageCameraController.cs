/*
 * Drives the garage menu camera. The static Instance points at the last awakened controller. When
 * the menu state changes, Update swaps the target and origin transforms from
 * GarageCameraPositions, then eases the camera toward them while it drifts on a small ellipse. In
 * the car unlock state the camera copies the target transform exactly.
 */
using UnityEngine;

public class GarageCameraController : MonoBehaviour {

	public static GarageCameraController Instance = null;

	public Transform target;
	public Transform origin;

	public float radius = 1.5f;
	
	private float timer;

	private GarageCameraPositions cameraPositions;

	private MenuState oldState = MenuState.MAINMENU;

	private Vector3 currentTarget;
	private Vector3 currentOrigin;
	private Vector3 currentUp;

	void Awake ()
	{
		Instance = this;
		cameraPositions = GetComponent<GarageCameraPositions>();
		currentTarget = target.position;
		currentOrigin = origin.position;
		currentUp = target.up;
		transform.rotation = Quaternion.LookRotation(currentTarget - transform.position, currentUp.normalized);
		transform.position = currentOrigin + new Vector3(Mathf.Cos(timer) * radius*0.5f, Mathf.Sin(timer) * radius*0.4f, 0);
	}

	void Update () {

		MenuState state = MenuStateController.Instance.GetMenuState();
		// This runs only on a state change. CAR_UNLOCK replaces only the target, and states not
		// listed keep both transforms.
		if (state != oldState)
		{
			if (state == MenuState.GARAGE)
			{
				target = cameraPositions.normalTarget;
				origin = cameraPositions.normalPosition;
			}else if (state == MenuState.PAINT || state == MenuState.UPGRADE)
			{
				target = cameraPositions.paintTarget;
				origin = cameraPositions.paintPosition; 
			}else if (state == MenuState.CAR_UNLOCK) {
				target = cameraPositions.animationTarget;
			}else if (state == MenuState.CAR_BUILD)
			{
				target = cameraPositions.buildTarget;
				origin = cameraPositions.buildPosition;
			}
			oldState = state;
		}
		
		if (state == MenuState.CAR_UNLOCK)
		{
			transform.position = target.position;
			transform.rotation = target.rotation;
		}
		else
		{
			transform.rotation = Quaternion.LookRotation(currentTarget - transform.position, currentUp.normalized);
			// The timer grows at half the frame time, capped at 0.033 per frame. The offset traces
			// an ellipse of 0.75 by 0.6 units at the default radius of 1.5.
			timer += Mathf.Clamp(Time.deltaTime * 0.5f,0f,0.033f);
			transform.position = currentOrigin + new Vector3(Mathf.Cos(timer) * radius * 0.5f, Mathf.Sin(timer) * radius * 0.4f, 0);
			// A Lerp factor of deltaTime*3 closes a fixed share of the remaining gap each frame,
			// which eases the camera toward the new transforms.
			currentOrigin = Vector3.Lerp(currentOrigin, origin.position, Time.deltaTime * 3);
			currentTarget = Vector3.Lerp(currentTarget, target.position, Time.deltaTime * 3);
			currentUp = Vector3.Lerp(currentUp, target.up, Time.deltaTime * 2);
		}
	}
}
