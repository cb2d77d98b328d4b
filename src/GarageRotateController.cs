/*
 * Spins the garage car with horizontal touch drags. While a finger moves, the speed is the drag
 * distance per frame as a share of screen width. On release, the last five samples are averaged
 * into a fling speed that decays toward zero. Three seconds after release with no touch, the speed
 * eases back to an idle spin.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class GarageRotateController : MonoBehaviour
{
	public Transform target;
	
	public float rotateSpeed = 100f;
	public float defaultSpeed = 10;
	
	private float currentSpeed;
	
	private Vector3 oldPosition;
	
	private bool rotating = false;
	
	private float rotateTimer = 0;
	private List<float> inputCache = new List<float>();
	private int inputCacheSize = 5;

	void Start ()
	{
	}

	void Update ()
	{
		if (MenuStateController.Instance.GetMenuState() == MenuState.CAR_UNLOCK)
		{
			return;
		}

		// Only the first touch is read, and a rotation starts only if that touch begins outside
		// the UI.
		for (int i = 0; i < Mathf.Min(Input.touchCount, 1); i++ )
		{
			var touch = Input.touches[i];
			if (!EventSystem.current.IsPointerOverGameObject(touch.fingerId) && touch.phase == TouchPhase.Began)
				StartRotate(touch.position);

			if (touch.phase == TouchPhase.Moved || touch.phase == TouchPhase.Stationary)
				DoRotate(touch.position);

			if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
				EndRotate();
		}

		if (!rotating)
			rotateTimer -= Time.deltaTime;

		if (rotateTimer < 0)
		{

			// The idle spin with defaults is 10/100 × 100 = 10 degrees per frame.
			currentSpeed = Mathf.Lerp(currentSpeed, defaultSpeed / 100, Time.deltaTime);
		}
		else
		{
			currentSpeed = Mathf.Lerp(currentSpeed,0f,Time.deltaTime * 4);
		}

		target.Rotate(new Vector3(0, currentSpeed * rotateSpeed, 0));
	}

	public void StartRotate(Vector2 position)
	{
		inputCache.Clear();
		oldPosition = position;
		rotating = true;
		rotateTimer = 3;
	}

	public void DoRotate(Vector2 position)
	{
		if (rotating)
		{
			Vector3 newPosition = position;

			// A left drag gives a positive change. For example, 54 px on a 1080 px wide screen
			// gives 0.05, or 5 degrees per frame at rotateSpeed 100.
			float change = (oldPosition.x - newPosition.x) / Screen.width;
			inputCache.Add(change);
			if (inputCache.Count > inputCacheSize)
			{
				inputCache.RemoveAt(0);
			}
			oldPosition = newPosition;

			currentSpeed = change;
		}
	}

	public void EndRotate()
	{
		if (rotating)
		{
			float av = 0;

			for (int i = 0; i < inputCache.Count; i++)
			{
				av += inputCache[i];
			}

			if (inputCache.Count > 0)
				av /= inputCache.Count;

			currentSpeed = av;
			rotating = false;
			rotateTimer = 3;
		}
	}
}
