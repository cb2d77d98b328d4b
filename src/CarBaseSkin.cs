/*
 * Applies one CarSkinDef to a skin prefab instance. Colours go onto the assigned sprite and SVG
 * renderers. Exactly one child under detailsRoot and at most one under patternRoot stay active.
 * Every slot except patternRoot is skipped when unassigned.
 */
using UnityEngine;
using SVGImporter;

public class CarBaseSkin : MonoBehaviour 
{
    public SpriteRenderer baseColor;
    public SVGRenderer baseColorAdditional;
    public SVGRenderer thirdBaseColor;
    public SVGRenderer highlight;
    public SVGRenderer shadows;
    public Transform detailsRoot;
    public Transform patternRoot;

	void Start () 
    {

	}

    /// <summary>
    /// This function is to setup everything in a skin, the sprites must be added in the prefab, this calls takes care of switching between them
    /// </summary>
    public void SetSkin(CarSkinDef skin)
    {
        if (detailsRoot != null)
        {
            int detailsCount = detailsRoot.childCount;
            // Clamping keeps one detail always on: with 3 children, detailID 7 picks child 2 and
            // -4 picks child 0.
            int clampedSkin = Mathf.Clamp(skin.detailID, 0, detailsCount - 1);

            for (int i = 0; i < detailsCount; i++)
            {
                //Set appropriate spoiler detail
                detailsRoot.GetChild(i).gameObject.SetActive(i == clampedSkin);
            }
        }
        if (baseColor != null)
        {
            baseColor.color = skin.baseColor;
        }
        if (baseColorAdditional != null)
        {
            baseColorAdditional.color = skin.secondaryColor;
        }
        if (thirdBaseColor != null)
        {
            thirdBaseColor.color = skin.thirdColor;
        }
        if (highlight != null)
        {
            // Only the alpha comes from the skin; the tint stays white.
            highlight.color = new Color(1, 1, 1, skin.highlightAlpha);
        }

        int patternCount = patternRoot.childCount;
        // The lower bound of -1 allows "no pattern": -1 turns every pattern child off, and 9 with
        // 4 children picks child 3.
        int clampedPattern = Mathf.Clamp(skin.patternID, -1, patternCount - 1);
        
        for (int i = 0; i < patternCount; i++)
        {
            //Set appropriate pattern
            patternRoot.GetChild(i).gameObject.SetActive(i == clampedPattern);
        }

        if (clampedPattern >= 0 && patternCount > 0)
        {
            // Only the active pattern child is tinted, and it must carry an SVGRenderer.
            patternRoot.GetChild(clampedPattern).GetComponent<SVGRenderer>().color = skin.patternColor;
        }
    }

    void Update () 
    {

    }
}
