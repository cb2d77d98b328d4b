/*
 * Lists quick chat phrases. Each item reads its localized text from "ROOM_WORDS" plus its integer,
 * and every enable refills the list with keys 1 to 5.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class CustomRaceQuickLanaguageItem : CustomScrollItem
{
	public Text qucikLanaguageText;

	public override void SetData(object data)
	{
		qucikLanaguageText.text = ScriptLocalization.Get(string.Format("ROOM_WORDS{0}", (int)data));
	}
}

/// <summary>
/// 자주 사용하는 로비언어 표시.
/// </summary>
public class CustomRaceScrollQuickLanaguage : CustomScrollBase 
{
    private void OnEnable()
    {
		ClearScrollData();
        for (int i = 1; i <= 5; i++)
        {
			SetScrollData(i);
        }
		SetFirstItem(0);
    }
}
