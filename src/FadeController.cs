/*
 * Sets the "_Fade" colour on two materials: SetFade applies fadeTo, and both materials are reset
 * to a zero colour when the component is destroyed.
 */
using UnityEngine;

public class FadeController : MonoBehaviour
{
	void Start () 
    {
	}

    void OnDestroy()
    {
        SetDefault();
    }

    public Material propMaterial;
    public Material bgMaterial;

    void SetDefault()
    {
        propMaterial.SetColor ( "_Fade", new Color ( 0, 0, 0, 0 ) );
        bgMaterial.SetColor ( "_Fade", new Color ( 0, 0, 0, 0 ) );
    }

    public Color fadeTo = Color.white;

	void Update () 
    {
	}

    public void SetFade()
    {
        propMaterial.SetColor ( "_Fade", fadeTo );
        bgMaterial.SetColor ( "_Fade", fadeTo );
    }
}
