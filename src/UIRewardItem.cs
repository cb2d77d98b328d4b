/*
 * Fills one reward cell from an ItemData: a localized main name, two optional localized names
 * whose objects are hidden when their id is empty, and an icon loaded from Resources at the item's
 * resource path.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class UIRewardItem : MonoBehaviour
{
	public Text name1Text;

	public GameObject name2Obj;
	public Text name2Text;

	public Image itemIcon;

	public GameObject name3Obj;
	public Text name3Text;

	public void OnInitialized(ItemData itemData)
	{
		name1Text.text = ScriptLocalization.Get(itemData.nameId1);

		if (string.IsNullOrEmpty(itemData.nameId2))
		{
			name2Obj.SetActive(false);
		}
		else
		{
			name2Obj.SetActive(true);
			name2Text.text = ScriptLocalization.Get(itemData.nameId2);
		}

		if (string.IsNullOrEmpty(itemData.nameId3))
		{
			name3Obj.SetActive(false);
		}
		else
		{
			name3Obj.SetActive(true);
			name3Text.text = ScriptLocalization.Get(itemData.nameId3);
		}

		// If the sprite is not found, overrideSprite becomes null and the Image falls back to its
		// own sprite.
		itemIcon.overrideSprite = Resources.Load(itemData.ResourceData.path, typeof(Sprite)) as Sprite;
	}
}
