/*
 * On Awake, asks the inherited action handler to run a linear FadeTo on this object's Image.
 */
using UnityEngine;
using VallaNex;
using UnityEngine.UI;

public class FadeHelper : ActionBehaviour 
{
	void Awake () 
    {
        Image image = GetComponent<Image>();
        this.actionHandler.FadeTo ( image.gameObject, 1, 0, 1, Easing.EasingType.LINEAR );
    }
}
