/*
 * At start, shows this object only on the player's car, found three parents up, and only when the
 * current cup track's showPosition is below 3.
 */
using UnityEngine;

public class ShowOrHideArraw : MonoBehaviour {

	// Use this for initialization
	void Start () 
	{

		ArcadeCarController car  = base.transform.parent.parent.parent.GetComponent<ArcadeCarController>();

		if(car != null)
		{
			bool showArrow  = false;
			if(GameManager.currentCupTrack != null)
			{
				CupDef cup = LevelManager.Instance.careerCup;
				int pos = 0;
				for (int i = 0; i < cup.tracks.Count; i++) {
				
					if(GameManager.currentCupTrack == cup.tracks[i])
					{
						// If the track is listed twice the last match wins; if it is absent, pos
						// stays 0.
						pos = cup.showPosition[i];
					}
				}

			

				if(pos<3)
				{
					showArrow = true;
				}
			}

			if(car.IsPlayer() && showArrow)
			{
				this.gameObject.SetActive(true);
			}else{
				this.gameObject.SetActive(false);
			}
		}

	}

}
