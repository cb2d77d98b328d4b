/*
 * Keeps a shadow quad under caster. Each physics step, while the caster's mesh is visible and its
 * rigidbody awake, it casts a 50-unit ray down onto mask.
 */
using UnityEngine;


public class SimpleShadow : MonoBehaviour {

	public Transform caster;
	public LayerMask mask;
	Rigidbody rigidBody;
	private MeshRenderer renderer;


	// Use this for initialization
	void Start () {
	
		// Detaching stops the caster's rotation from carrying the shadow.
		transform.parent = null;
		rigidBody = caster.GetComponent<Rigidbody>();
		renderer =  caster.GetComponent<MeshRenderer>();
		UpdateShadow();
	}
	
	// Update is called once per frame
	void Update () {
		
	}


	public void  FixedUpdate(){
		if(renderer.isVisible && !rigidBody.IsSleeping()){

			UpdateShadow();
		}
	}


	public void UpdateShadow(){

		RaycastHit hit;
		
		Ray ray = new Ray(caster.transform.position,Vector3.down);
		
		
		
		if(Physics.Raycast(ray,out hit,50f,mask))
		{
			// Offsets 0.2 along the normal so the shadow stays off the surface, and faces -normal
			// so it lies flat on slopes.
			transform.position = hit.point + hit.normal*0.2f;
			transform.rotation = Quaternion.LookRotation(-hit.normal);
		}
	}




}
