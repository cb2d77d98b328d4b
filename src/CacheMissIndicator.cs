/*
 * Shows three counters kept by RaycastPrecalc.RaycastPrecalculate as immediate-mode GUI labels:
 * first cache hits, secondary cache hits and grid hits, redrawn on every OnGUI pass.
 */
using UnityEngine;

public class CacheMissIndicator : MonoBehaviour {

	private int prevCount = 0;
	private float timer = 0.01f;	

	// Use this for initialization
	void Start () {

	}
	
	// Update is called once per frame
	void Update () {
		timer += Time.deltaTime;
	}
	
	void OnGUI () {	

		GUILayout.Label("first cache hit: " + RaycastPrecalc.RaycastPrecalculate.firstCacheCount);
		GUILayout.Label("secondary cache hit: " + RaycastPrecalc.RaycastPrecalculate.secondaryCacheCount);
		GUILayout.Label("grid hit: " + RaycastPrecalc.RaycastPrecalculate.gridCheckCount);		
	}

}
