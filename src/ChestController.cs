using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The chest model on the chest screen: one child object per ChestType (in enum order). ShowChest
/// shows only the one of the given type; OpenChest sets its animator's "state" to 1 (open).
/// </summary>
public class ChestController : MonoBehaviour
{
    public List<GameObject> chests = new List<GameObject>();

    private GameObject shown;

    public void ShowChest(ChestType type)
    {
        shown = null;
        for (int i = 0; i < chests.Count; i++)
        {
            bool active = i == (int)type;
            chests[i].SetActive(active);
            if (active) shown = chests[i];
        }
    }

    public void OpenChest()
    {
        if (shown == null) return;
        Animator animator = shown.GetComponent<Animator>();
        if (animator != null)
        {
            animator.SetInteger("state", 1);
        }
    }
}
