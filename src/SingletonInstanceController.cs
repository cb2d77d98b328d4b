/*
 * The first instance to wake spawns each InitObjects prefab as a persistent copy. Later instances
 * destroy themselves because the static flag survives scene loads.
 */
using UnityEngine;

public class SingletonInstanceController : MonoBehaviour
{
    public GameObject[] InitObjects;

    private static bool init = false;

	void Awake () 
    {
        if (!init) Init();
        else Destroy(gameObject);
	}
	
	void Update () 
    {
		
	}

    void Init()
    {
        init = true;
        for (int i = 0; i < InitObjects.Length; i++)
        {
            DontDestroyOnLoad(Instantiate(InitObjects[i]));
        }
    }
}
