/*
 * Packs car skins into one render-texture atlas and remaps car meshes onto it. AddSkin spawns a
 * coloured skin prefab under this camera and marks the atlas dirty. AddCar registers a car's mesh
 * renderers and marks UVs dirty. Pack lays the skins out on a square grid, renders them into a
 * texture sized for that grid, and then calls UpdateUVs. UpdateUVs scales each dirty car's UVs
 * into its skin's cell and assigns an atlas material.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using UnityEngine.SceneManagement;

/// <summary>
/// One skin's grid cell in atlas UV space. pos is the cell corner with the smallest coordinates,
/// and size is its width and height.
/// </summary>
public class AtlasSkin
{
    public GameObject skinInstance;
    public Vector2 pos;
    public Vector2 size;
}

/// <summary>
/// A registered car: the skin it wears, the renderers to remap, whether it takes the ghost
/// material, and whether its meshes still need remapping.
/// </summary>
public class AtlasCarDef
{
    public string skinName;
    public MeshRenderer[] renderers;
    public bool ghost;
    /// <summary>
    /// Starts true so a newly added car is remapped on the next UV pass.
    /// </summary>
    public bool uvDirty=true;
}

public class SkinAtlasRenderer : MonoBehaviour 
{
    /// <summary>
    /// Assigned in Awake, so it refers to the most recently woken renderer.
    /// </summary>
    public static SkinAtlasRenderer Instance = null;

    private Camera m_camera;
    private RenderTexture m_renderTexture;
    public Material combinedMaterial; //Non in-game material
    public Material combinedMaterialInGame;
    public Material ghostMaterial;
    public bool garageRender;
    /// <summary>
    /// Raised after each UV pass that actually ran.
    /// </summary>
    public static Action OnUpdateUVs;

    /// <summary>
    /// Keyed by CarSkinDef.uniqueID. Each value owns its instantiated skin object.
    /// </summary>
    private Dictionary<string, AtlasSkin> skins = new Dictionary<string,AtlasSkin>();
    /// <summary>
    /// atlasDirty means the texture must be rendered again. uvDirty means a car was added, or the
    /// texture rendered again, since the last UV pass.
    /// </summary>
    private bool atlasDirty=true;
    private bool uvDirty=true;
    /// <summary>
    /// Keyed by the caller's car name.
    /// </summary>
    private Dictionary<string, AtlasCarDef> cars = new Dictionary<string, AtlasCarDef>();

	// Use this for initialization
    void Awake () 
    {
        m_camera = GetComponent<Camera>();
        Instance = this;
	}
	
    /// <summary>
    /// Empties both registries and destroys every skin instance. The texture and dirty flags are
    /// kept, so the next AddSkin is what triggers a re-render.
    /// </summary>
    public void Clear()
    {
        cars.Clear();
        foreach (KeyValuePair<string, AtlasSkin> kvp in skins)
        {
            // Deactivating first hides the instance at once, because Destroy only takes effect at
            // the end of the frame.
            kvp.Value.skinInstance.SetActive(false);
            Destroy(kvp.Value.skinInstance);
        }
        skins.Clear();
    }

    public bool Contains(string name)
    {
        return skins.ContainsKey(name);
    }

    //used to renderer in this car in the atlas
    public void AddCar(string name, string skinName, GameObject renderRoot, bool ghost=false)
    {
        // A repeated name is ignored, so the car keeps its first skin and renderers.
        if(!cars.ContainsKey(name))
        {
            AtlasCarDef carDef = new AtlasCarDef();
            carDef.ghost = ghost;
            carDef.skinName = skinName;
            // Renderers are captured now, so children added to renderRoot later are never
            // remapped.
            carDef.renderers = renderRoot.GetComponentsInChildren<MeshRenderer>();
            cars.Add(name, carDef);
            uvDirty = true;
        }
    }

    //used to register this skin part of the atlas
    public void AddSkin(GameObject prefab, CarSkinDef carSkin)
    {        
        // Each uniqueID is instantiated and coloured only once.
        if (!skins.ContainsKey(carSkin.uniqueID))
        {
            GameObject go = GameObject.Instantiate(prefab);
            // Passing false keeps the prefab's local transform, which GetTextureSize later
            // overwrites with a grid slot.
            go.transform.SetParent(this.transform, false);
            CarBaseSkin skin = go.GetComponent<CarBaseSkin>();
            skin.SetSkin(carSkin);
            
            AtlasSkin aSkin = new AtlasSkin();
            aSkin.skinInstance = go;
            skins.Add(carSkin.uniqueID, aSkin);              
            atlasDirty = true;
        }
    }

    //this method is used to render and update the texture if it is necessary
    public void Pack()
    {
        if(atlasDirty)
        {
            // GetTextureSize must run before DoRender, because it reactivates and positions every
            // skin that DoRender then hides.
            int textureSize = GetTextureSize();
            UpdateTexture(textureSize);
            DoRender();
            atlasDirty = false;
            uvDirty = true;

            // A re-render can move skins to other cells, so every car is flagged for remapping.
            foreach (KeyValuePair<string, AtlasCarDef> kvp in cars)
            {
                kvp.Value.uvDirty = true;
            }
        }
        // Runs even without a re-render, so cars added since the last pass are still remapped.
        UpdateUVs();
    }

    public void DoRender()
    {
        // The camera stays disabled except for this manual Render, so the atlas is only drawn when
        // Pack asks.
        m_camera.enabled = true;
        m_camera.Render();
        m_camera.enabled = false;
        // Hidden skins stay off until GetTextureSize reactivates them.
        foreach (KeyValuePair<string, AtlasSkin> kvp in skins)
        {
            kvp.Value.skinInstance.gameObject.SetActive(false);
        }
    }

    void OnDestroy()
    {
        DestroyTexture();
    }

    public int GetTextureSize()
    {
        //calcualte size we need to render all the skins, 
        //numsquares: how many squarePerside, having 9 skins, we need at least squares of 3, that can be resized.
        //totalSize: Total size of the texture.
        int numSkins = skins.Count;
        int sizeDivisor = 2;
        int numSquaresPerSide = 1;
        int totalSize = 256;
        // In the garage, or with garageRender set, sizes are full. Elsewhere they are halved, for
        // example 2 to 4 skins give 256 instead of 512.
        if(MenuStateController.Instance != null && MenuStateController.Instance.IsGarage())
        {
            sizeDivisor = 1;
            totalSize = 1024;
        }
        
        if (garageRender == true)
        {
            sizeDivisor = 1;
            totalSize = 1024;
        }

        if (numSkins > 1)
        {
            numSquaresPerSide = 2;
            totalSize = 512 / sizeDivisor;
        }
    
        // Example: 5 to 9 skins give 3 per side and 1024/2 = 512 in game. Above 16 skins there are
        // 6 per side, which is 36 cells.
        if (numSkins > 4)
        {
            numSquaresPerSide = 3;
            totalSize = 1024  / sizeDivisor;
        }
        if (numSkins > 9)
        {
            numSquaresPerSide = 4;
            totalSize = 1024 / sizeDivisor;
        }
        if (numSkins > 16)
        {
            numSquaresPerSide = 6;
            totalSize = 2048 / sizeDivisor;
        }

        //calculate uv size and update the skin size and position

        int index = 0;
        // With 3 per side uvSize is 1/3. The fifth skin (index 4) lands at column 1, row 1, pos
        // (1/3, 1/3).
        float uvSize = 1f / numSquaresPerSide;
        float scale = 0.1f;
        foreach (KeyValuePair<string, AtlasSkin> kvp in skins)
        {
            kvp.Value.skinInstance.gameObject.SetActive(true);
            kvp.Value.pos = new Vector2( (index % numSquaresPerSide) * uvSize , (index / numSquaresPerSide) * uvSize);
            kvp.Value.size = new Vector2(uvSize, uvSize);
            // vindex recovers the column and row. Subtracting half the side centres the grid on
            // the camera. For 3 per side, column 1 gives x = -0.5 and local x = -0.5/3 + 1/6 = 0,
            // the middle.
            Vector2 vindex = kvp.Value.pos / uvSize;
            float x = vindex.x - numSquaresPerSide*0.5f;
            float y = vindex.y - numSquaresPerSide * 0.5f;
    
            // Skins shrink with their cell so each fits its slot. z = 5 places them in front of
            // the camera.
            kvp.Value.skinInstance.transform.localScale = Vector3.one * uvSize * scale;
            kvp.Value.skinInstance.transform.localPosition = new Vector3(x * uvSize + uvSize * 0.5f, y * uvSize + uvSize * 0.5f, 5);

            index++;
        }

        return totalSize;
    }

    //create the render texture that we are going to use as atlas texture
    private void UpdateTexture(int textureSize)
    {
        // The texture is rebuilt only when missing or resized. Otherwise the existing one is
        // re-rendered.
        if (m_renderTexture == null || m_renderTexture.width != textureSize|| m_renderTexture.height != textureSize) 
        {
            DestroyTexture();
            m_renderTexture = new RenderTexture(textureSize, textureSize, 0, RenderTextureFormat.Default);
            m_renderTexture.hideFlags = HideFlags.DontSave;
            m_renderTexture.antiAliasing = 8;
            m_camera.targetTexture = m_renderTexture;
            // Each atlas material is pointed at the new texture; ghostMaterial is replaced by a
            // copy that carries it.
            combinedMaterial.mainTexture = m_renderTexture;
            combinedMaterialInGame.mainTexture = m_renderTexture;
            ghostMaterial = new Material(ghostMaterial);
            ghostMaterial.mainTexture = m_renderTexture;
        }
    }

    //release texture
    private void DestroyTexture()
    {
        if (m_renderTexture != null)
        {
            // Release frees the GPU storage, and Destroy removes the texture object.
            m_renderTexture.Release();
            Destroy(m_renderTexture);
            m_renderTexture = null;
        }
    }

    //returns the render texture used to render, this is used to show it in screen.
    public RenderTexture GetCameraTexture()
    {
        if (m_camera != null)
        {
            // Hands the camera's texture to the caller and drops this component's reference. A
            // later UpdateTexture then creates a fresh texture instead of releasing this one.
            m_renderTexture = null;
            return m_camera.targetTexture;
        }
       
        return null;
    }

    //to change the uv of the meshes to the correct value of the skin in the atlas
    public void UpdateUVs()
    {
        // After this check, each car is still filtered by its own uvDirty flag.
        if(uvDirty)
        {
            foreach (KeyValuePair<string, AtlasCarDef> kvp in cars)
            {
                UpdateUV(kvp.Value);
            }

            uvDirty = false;
            if (OnUpdateUVs != null)
            {
                OnUpdateUVs();
            }
        }
    }

    private void UpdateUV(AtlasCarDef atlasCar)
    {
        // Any scene other than Singleton.mainmenuScene counts as in-game.
        bool inGame = SceneManager.GetActiveScene().name != Singleton.mainmenuScene ;

        Material _ghostMaterial = null;
        // Each ghost car gets a fresh copy of ghostMaterial every time it is remapped.
        if(atlasCar.ghost && atlasCar.uvDirty)
        {
            // Each ghost car gets its own copy of the ghost material when it is remapped.
            _ghostMaterial = new Material(ghostMaterial);
        }
        if (atlasCar.uvDirty)
        {
            MeshRenderer[] renderers = atlasCar.renderers;
            string skinName = atlasCar.skinName;          
            for (int i = 0; i < renderers.Length; i++)
            {               
                if (renderers[i] != null)
                {
                    MeshFilter meshfilter = renderers[i].GetComponent<MeshFilter>();

                    if (meshfilter != null)
                    {
                        // Reading MeshFilter.mesh gives this renderer its own mesh instance, so
                        // shared mesh assets are not edited.
                        Mesh mesh = meshfilter.mesh;

                        if(mesh!=null)
                        {
                            //get main uv
                            Vector2[] uvs = mesh.uv;

                            //apply uvs to the lightmap uv2
                            Vector2[] uvs2 =(Vector2[]) mesh.uv2.Clone();
                            // The first pass saves the original UVs into uv2. Later passes read
                            // them back from uv2, so scaling always starts from untouched UVs and
                            // never compounds.
                            if(uvs2.Length>0)
                                uvs = uvs2;

                            mesh.uv2 = uvs;

                            //set new uv for the main uv
                            if (skins.ContainsKey(skinName))
                            {
                                Vector2 skinPos = skins[skinName].pos;
                                float skinSize = skins[skinName].size.x;


                                for (int j = 0; j < uvs.Length; j++)
                                {
                                    // Example: cell pos (1/3, 0) and size 1/3 map uv (0.5, 0.5) to
                                    // (0.5, 0.1667).
                                    uvs[j] = (uvs[j] * skinSize) + skinPos;
                                }
                                mesh.uv = uvs;


                                //update new mesh
                                renderers[i].GetComponent<MeshFilter>().mesh = mesh;

                                // Ghost cars use their per-car copy, in-game cars share
                                // combinedMaterialInGame, and menu cars each get a new copy of
                                // combinedMaterial.
                                if(atlasCar.ghost)
                                {                                                                     
                                renderers[i].material = _ghostMaterial;
                                }
                                else if(inGame)
                                {                                    
                                    renderers[i].material = combinedMaterialInGame;
                                }else
                                {                                    
                                    renderers[i].material = new Material(combinedMaterial);
                                }

                            }
                            else
                            {
                                Debug.LogError("not found in the atlas!!" + skinName);
                            }
                        }
                        else
                        {
                            Debug.LogError("updateUV: mesh null");
                        }

                    }
                    else
                    {
                        Debug.LogError("UpdateUV:MeshFilter null");
                    }
                }
                else
                {
                    Debug.LogError("UpdateUV: object null");
                }
            }

            // Cleared even when errors were logged above, so a failed car is retried only after
            // the next re-render.
            atlasCar.uvDirty = false;
        }
    }
    
}
