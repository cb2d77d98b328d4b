/*
 * Drives a floating name label with crown sprites placed under root, and SetAlpha fades the text
 * and sprites together. The renderers cache is filled in Awake and rebuilt after AddIcons adds
 * sprites, so SetAlpha also reaches the new crowns.
 */
using UnityEngine;
using DentedPixel;

public class PlayerNameController : MonoBehaviour
{
	public TextMesh playerName;
	public Transform root;
	public Sprite crownSprite;

	private SpriteRenderer[] renderers;
	private Color c = Color.white;

	void Start()
	{
		
	}

	void Update()
	{
		
	}

	public void Awake()
	{
		renderers = root.GetComponentsInChildren<SpriteRenderer>();
	}

	public void UpdateInfo(string name, LeagueDef league)
	{
		playerName.text = name;
	}

	public void AddIcons(Sprite sprite, int count)
	{
		float spanX = 2.3f;
		float startX = 0.0f;
		// Icons are spaced 2.3 apart and centred. A count of 3 gives x = -2.3, 0 and 2.3, a count
		// of 2 gives -1.15 and 1.15, and any other count starts at 0.
		if(count == 2) startX = -spanX * 0.5f;
		if(count == 3) startX = -spanX;
		for(int i = 0; i < count; i++)
		{
			GameObject go = new GameObject();
			SpriteRenderer image = go.AddComponent<SpriteRenderer>();
			image.sprite = crownSprite;
			go.transform.SetParent(root, false);
			go.transform.localScale = Vector3.one * 1.5f;
			go.transform.localPosition = new Vector3(startX + i * spanX, 0.85f, 0f);
		}
		renderers = root.GetComponentsInChildren<SpriteRenderer>();
	}

	public void SetActive(bool active)
	{
		root.gameObject.SetActive(active);
	}

	public void SetAlpha(float a)
	{
		c.a = a;
		playerName.color = c;
		for(int i = 0; i < renderers.Length; i++)
		{
			renderers[i].color = c;
		}
	}
}
