using UnityEngine;
using System.Collections.Generic;

public class VertexLightBaker : MonoBehaviour {


	public Material propMaterial;
	public Material propMaterialSimple;

	// The mesh each baked object had before its first bake, so RestoreAllObjects can put it back.
	private Dictionary<MeshFilter, Mesh> bakedObjects = new Dictionary<MeshFilter, Mesh>();

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}


	/// <summary>
	/// Forgets the objects baked so far: their bake stays and RestoreAllObjects no longer undoes it.
	/// </summary>
	public void ClearAllObjects(){

		bakedObjects.Clear();
	}
	
	/// <summary>
	/// Undoes the bake: each baked object gets its original mesh and propMaterial back.
	/// </summary>
	public void RestoreAllObjects(){
		
		foreach (KeyValuePair<MeshFilter, Mesh> baked in bakedObjects) {
			if (baked.Key == null)
				continue;
			baked.Key.sharedMesh = baked.Value;
			baked.Key.GetComponent<MeshRenderer>().sharedMaterial = propMaterial;
		}
		bakedObjects.Clear();
	}

	/// <summary>
	/// Only renderers whose shared material is propMaterial are baked, with the first Light found.
	/// Baked objects switch to propMaterialSimple, so a second run skips them.
	/// </summary>
	public void BakeAllObjects(){

		Light light = FindObjectOfType<Light>();
		MeshRenderer[] renderers = FindObjectsOfType<MeshRenderer>();

		List<MeshRenderer> validmeshes = new List<MeshRenderer>();

		for (int i = 0; i < renderers.Length; i++) {
			
			if(renderers[i].sharedMaterial ==  propMaterial)
			{
				validmeshes.Add(renderers[i]);
			}
		}
		

		for (int i = 0; i < validmeshes.Count; i++) {

			BakeObject(light,validmeshes[i].gameObject);
		}
	
		Debug.Log("scene light baking done!");
	}

	public void BakeObject(Light light,GameObject obj){

		MeshFilter meshFilter = obj.GetComponent<MeshFilter>();
		Mesh originalMesh = meshFilter.sharedMesh;
		bakedObjects.TryAdd(meshFilter, originalMesh);
		// Works on a copy so the shared mesh asset keeps its colors and normals.
		Mesh instanceMesh = (Mesh)Object.Instantiate(originalMesh);

		Vector3[] vertices = instanceMesh.vertices;
		Vector3[] normals = instanceMesh.normals;
		Color[] colors = instanceMesh.colors;
		Color ambientColor = propMaterial.GetColor("_Ambient");
		
		// Transforming position minus forward as a point gives the light direction in local space.
		// Normalizing removes the object's scale.
		Vector3 localLightDir = -light.transform.forward + obj.transform.position;
		localLightDir = (obj.transform.worldToLocalMatrix.MultiplyPoint(localLightDir)).normalized;

		if(vertices.Length>5000)
		{
			Debug.LogError("too much vertices");
		}
		
		for (int i = 0; i < vertices.Length; i++) {
		
			// Lambert term clamped at zero, so faces turned away get only ambient. The result
			// multiplies the existing vertex colors, so the mesh needs one color per vertex.
			float ndl = Mathf.Max(Vector3.Dot(normals[i],localLightDir),0);
			Color lightColor = new Color(light.color.r*ndl,	light.color.g*ndl,	light.color.b*ndl)*light.intensity;
			colors[i] = (lightColor+ambientColor) * colors[i];
		}
		
		instanceMesh.colors = colors;
		obj.GetComponent<MeshRenderer>().sharedMaterial = propMaterialSimple;
		// Normals are dropped once the lighting is stored in the colors.
		instanceMesh.normals = new Vector3[0];
		meshFilter.mesh = instanceMesh;

	}
}
