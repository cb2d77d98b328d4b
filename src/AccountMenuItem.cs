/*
 * Shows one account's summary in a menu row, all read from a JSON object: username, level, rank,
 * coins, diamonds, a two-column block of id, dates and car unlock count, and a profile picture
 * that loads asynchronously. SetInfo must run before OnUseButton, because OnUseButton reads the
 * accountInfo that SetInfo stores. OnUseButton asks for confirmation in a popup, then binds this
 * account's device and returns to the previous menu if that succeeds. Car counting is static and
 * needs only the account's economy object.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using SimpleJson;
using TMPro;
using System;

public class AccountMenuItem : MonoBehaviour
{
    public JsonObject accountInfo { get; private set; }
    public bool thisDevice { get; private set; }

    public Text Username;
    public TextMeshProUGUI Level;
    public TextMeshProUGUI Rank;
    public TextMeshProUGUI Coins;
    public TextMeshProUGUI Diamonds;
    public Image ProfilePicture;
    public Text ContentTitle;
    public Text ContentText;
    public Button UseButton;

    /// <summary>
    /// Turns a server date into the short local date format. If DateTime.Parse fails, for example
    /// on a missing field's default, it logs the error and shows the raw input instead of throwing.
    /// </summary>
    private string ParseDateString(string input)
    {
        try
        {
            DateTime time = System.DateTime.Parse(input);
            return time.ToShortDateString();
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.Message);
            return input;
        }
    }

    public void SetInfo(SimpleJson.JsonObject info)
    {
        // Marks the row as the current device when the account's device field equals this player's
        // device id.
        thisDevice = info.GetString("device", "") == MyPlayer.Me.DeviceID;
        accountInfo = info;
        var economy = info.GetJson("economy");
        Username.text = info.GetString("username", "Player");
        Level.text = economy.GetJson("xp").GetInt("level", 1).ToString();
        Rank.text = info.GetInt("rank", 0).ToString();
        Coins.text = economy.GetInt("coins", 0).ToString();
        Diamonds.text = economy.GetInt("diamonds", 0).ToString();

        // Clears both columns before the rows are appended, so a second SetInfo call on the same
        // item does not stack rows.
        ContentTitle.text = string.Empty;
        ContentText.text = string.Empty;
        AddContentRow("Account id:", "#" + info.GetInt("id", 0).ToString());
        AddContentRow("Account created:", ParseDateString(info.GetString("created", "")));
        AddContentRow("Last login:", ParseDateString(info.GetString("last_login", "")));
        AddContentRow("Cars unlocked:", GetCarUnlockCount(economy).ToString() + " / " + CarManager.Instance.Cars.Count.ToString());

        // Only the account bound to this device gets a tag: red when Backend reports it in use,
        // green otherwise.
        if(thisDevice)
        {
            if (Backend.AccountStates == AccountState.InUse)
            {
                Username.text += "<color=red> (IN USE!)</color>";
            }
            else
            {
                Username.text += "<color=green> (CURRENT)</color>";
            }
        }

        UseButton.interactable = true;

        // The callback may run after SetInfo has returned, so it checks that the Image still
        // exists and that a sprite arrived before assigning it.
        Profile.GetProfilePic(info.GetJson("profile").GetString("facebook", ""), info.GetJson("profile").GetString("social", ""), (Sprite spr) =>
        { 
            if (ProfilePicture != null && spr != null)
            {
                ProfilePicture.sprite = spr;
            }
        },
         ProfilePictureSize.LARGE);
    }

    /// <summary>
    /// Keeps the title and value columns in step: each call adds exactly one line to each, so row n
    /// of one column lines up with row n of the other.
    /// </summary>
    public void AddContentRow(string title, string content)
    {
        ContentTitle.text += title + "\n";
        ContentText.text += content + "\n";
    }

    public void OnUseButton()
    {
        PopupController.Instance.ShowPlainText(ScriptLocalization.Get("BIND_ACCOUNT"), string.Format(ScriptLocalization.Get("ACCOUNT_ATTACH"), accountInfo.GetString("username", "")), delegate(bool ready)
        {
            if(ready)
            {
                PopupController.Instance.ShowWaitForServer(ScriptLocalization.Get("LOADING"), ScriptLocalization.Get("WAITING_FOR_SERVER"));
                AccountHelper.OverrideDeviceAndBind(accountInfo.GetString("device", ""), delegate(bool success)
                {
                    PopupController.Instance.Hide();

                    if(success)
                    {
                        MenuStateController.Instance.PreviousMenu();
                    }
                });
            }
        }, true, true);
        // Runs after ShowPlainText, so it sets the cancel label on the confirmation popup that was
        // just opened.
        PopupController.Instance.SetCancelButton(ScriptLocalization.Get("CANCEL"));
    }

    /// <summary>
    /// Counts the cars in economy.cars that IsCarUnlocked accepts. For example, cars a with parts
    /// [true,true] and b with parts [true,false] give 1.
    /// </summary>
    public static int GetCarUnlockCount(JsonObject economy)
    {
        int count = 0;

        foreach (var p in economy.GetJson("cars"))
        {
            if (IsCarUnlocked((JsonObject)p.Value))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// A car counts as unlocked only if every entry in its parts array is true. An empty parts
    /// array also counts as unlocked, because the loop never finds a false entry.
    /// </summary>
    public static bool IsCarUnlocked(JsonObject car)
    {
        var parts = car.GetArray("parts");

        for (int i = 0; i < parts.Count; i++)
        {
            bool isUnlocked = (bool)parts[i];

            if (!isUnlocked)
            {
                return false;
            }
        }

        return true;
    }
}
