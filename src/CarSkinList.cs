/*
 * On Start, walks every skin of every stored car and writes the IDs into two text files under
 * Assets. COMMON and FREE skins go into one file and RARE skins into the other, each ID in quotes
 * and followed by a comma and a newline.
 */
using UnityEngine;
using System.IO;

public class CarSkinList : MonoBehaviour {

	public CarSkinList () {
	}

	// Use this for initialization
	void Start () {
		string common = string.Empty;
		string rare = string.Empty;

		foreach(StoredCar car in CarManager.Instance.Cars)
		{
			foreach(CarSkinDef skin in car.Skins)
			{
                if(skin.category == CarSkinDef.SkinCategory.COMMON || skin.category == CarSkinDef.SkinCategory.FREE)
                {
					common += "\"" + skin.uniqueID + "\",\n";
				}
				if(skin.category == CarSkinDef.SkinCategory.RARE)
				{
					rare += "\"" + skin.uniqueID + "\",\n";
				}
			}
		}

		// File.CreateText replaces any existing file, so with no matching skins the file ends up
		// empty.
		StreamWriter writer = File.CreateText("Assets/commonskins.txt");
		writer.Write(common);
		writer.Close();

		writer = File.CreateText("Assets/rareskins.txt");
		writer.Write(rare);
		writer.Close();
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
