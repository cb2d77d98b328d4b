/*
 * Drives the single modal popup through one shared instance. Open fills the texts and shows the
 * root, SetButtons toggles the buttons, and Answer hands a button press to the stored callback.
 * Callers show a message with ShowPlainText or one of its wrappers, or a button-less wait state
 * with ShowWaitForServer. SetOkButton and SetCancelButton must come after the Show call, because
 * ShowPlainText resets closeOnOk and both labels. Hide clears all of this state, including the
 * static ForceKeepOpen. CheckMessages passes server messages through ShowPlainText and remembers
 * which ones it has shown.
 */
using System;
using System.Collections.Generic;
using I2.Loc;
using SimpleJson;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The one modal popup of the menus: a header, a text, an OK and a cancel button, or a wait
/// state without buttons. Showing the same header and text again keeps the open popup as it is.
/// </summary>
public class PopupController : MonoBehaviour
{
    public static PopupController Instance;

    /// <summary>While set, the buttons answer the callback but the popup stays open.</summary>
    public static bool ForceKeepOpen;

    public GameObject root;
    public Text headerText;
    public Text contentText;
    public Button okButton;
    public Text okButtonText;
    public Button cancelButton;
    public Text cancelButtonText;
    public GameObject waitIndicator;

    public bool IsOpen { get; private set; }
    public bool IsWaiting { get; private set; }
    public string Header { get; private set; }
    public string Content { get; private set; }
    public bool OkVisible { get; private set; }
    public bool CancelVisible { get; private set; }

    private Action<bool> callback;
    private Action waitCallback;
    /// <summary>
    /// When false, OK runs the callback but leaves the popup open, while cancel still closes it.
    /// Each ShowPlainText resets it to true.
    /// </summary>
    private bool closeOnOk = true;
    /// <summary>
    /// Holds the keys built in CheckMessages for the lifetime of this controller, so each server
    /// message is shown at most once per instance.
    /// </summary>
    private readonly HashSet<string> shownMessages = new HashSet<string>();

    void Awake()
    {
        Instance = this;
        if (root != null)
        {
            root.SetActive(false);
        }
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void ShowPlainText(string header, string content, Action<bool> callback = null, bool showOk = true, bool showCancel = false)
    {
        // An open, non-waiting popup with identical texts is kept as it is, with its callback and
        // buttons, and the new callback is dropped. A waiting popup with the same texts is
        // replaced.
        if (IsOpen && !IsWaiting && header == Header && content == Content)
        {
            return;
        }
        Open(header, content, false);
        this.callback = callback;
        closeOnOk = true;
        SetButtons(showOk, showCancel);
        if (okButtonText != null)
        {
            okButtonText.text = ScriptLocalization.Get("OK");
        }
        if (cancelButtonText != null)
        {
            cancelButtonText.text = ScriptLocalization.Get("CANCEL");
        }
    }

    public void ConfirmationPopup(string header, string content, Action<bool> callback)
    {
        ShowPlainText(header, content, callback, true, true);
    }

    public void ShowWaitForServer(string header, string content, Action onCancel = null)
    {
        // This has no duplicate check, so calling it again reopens the popup and replaces
        // waitCallback.
        Open(header, content, true);
        callback = null;
        waitCallback = onCancel;
        SetButtons(false, false);
    }

    /// <summary>The rating prompt: OK opens the store, cancel declines.</summary>
    public void ShowRate(Action<bool> callback, bool showCancel)
    {
        ShowPlainText(ScriptLocalization.Get("RATE_TITLE"), ScriptLocalization.Get("RATE_CONTENT"), callback, true, showCancel);
    }

    /// <summary>Asks to confirm spending price of a currency for an item.</summary>
    public void ShowShopPurchase(int price, string rewardLabel, string header, string title, Sprite item, Sprite currencyIcon, Action<bool> callback)
    {
        // The content is three lines, for example title "Gold", rewardLabel "x100" and price 50
        // give "Gold\nx100\n50".
        ShowPlainText(header, title + "\n" + rewardLabel + "\n" + price, callback, true, true);
    }

    public void SetOkButton(string label, bool closeOnClick)
    {
        closeOnOk = closeOnClick;
        // Forces OK to be visible and keeps the cancel button as it was.
        SetButtons(true, CancelVisible);
        if (okButtonText != null)
        {
            okButtonText.text = label;
        }
    }

    public void SetCancelButton(string label)
    {
        SetButtons(OkVisible, true);
        if (cancelButtonText != null)
        {
            cancelButtonText.text = label;
        }
    }

    public void Hide()
    {
        IsOpen = false;
        IsWaiting = false;
        Header = null;
        Content = null;
        callback = null;
        waitCallback = null;
        ForceKeepOpen = false;
        if (root != null)
        {
            root.SetActive(false);
        }
    }

    public void OnOkButton()
    {
        Answer(true);
    }

    public void OnCancelButton()
    {
        if (IsWaiting)
        {
            // The callback is copied first because Hide nulls waitCallback. It runs after the
            // popup is closed, so it can open a new popup without that popup being hidden.
            Action cb = waitCallback;
            Hide();
            if (cb != null)
            {
                cb();
            }
            return;
        }
        Answer(false);
    }

    /// <summary>
    /// Shows the economy's server messages ("messages" of EconomyHelper.LatestResponse) that were
    /// not shown yet, one popup for the first new one.
    /// </summary>
    public void CheckMessages()
    {
        // Only one message is handled per call: nothing happens while a popup is open, and the
        // next unseen message waits for a later call.
        if (IsOpen)
        {
            return;
        }
        JsonArray messages = EconomyHelper.LatestResponse.GetArray("messages");
        foreach (object o in messages)
        {
            JsonObject msg = o as JsonObject;
            // Entries with no message are skipped without being recorded, so they are checked
            // again on every call.
            if (msg == null || string.IsNullOrEmpty(msg.GetString("message", string.Empty)))
            {
                continue;
            }
            // The parts are joined with no separator, for example id "7", type "INFO" and message
            // "Hi" give "7INFOHi".
            string id = msg.GetString("id", string.Empty) + msg.GetString("type", string.Empty) + msg.GetString("message", string.Empty);
            if (shownMessages.Add(id))
            {
                // The header is the localized term named by the message type. The popup has no
                // callback and shows only OK.
                ShowPlainText(ScriptLocalization.Get(msg.GetString("type", string.Empty)), msg.GetString("message", string.Empty));
                return;
            }
        }
    }

    private void Answer(bool ok)
    {
        // The callback is copied because Hide clears it. It is called after the popup has closed.
        Action<bool> cb = callback;
        // The popup closes unless ForceKeepOpen is set. Cancel always closes it; OK closes it only
        // while closeOnOk is true.
        if (!ForceKeepOpen && (closeOnOk || !ok))
        {
            Hide();
        }
        if (cb != null)
        {
            cb(ok);
        }
    }

    private void Open(string header, string content, bool waiting)
    {
        IsOpen = true;
        IsWaiting = waiting;
        Header = header;
        Content = content;
        if (root != null)
        {
            root.SetActive(true);
        }
        if (headerText != null)
        {
            headerText.text = header;
        }
        if (contentText != null)
        {
            contentText.text = content;
        }
        if (waitIndicator != null)
        {
            // The wait indicator is shown only in the wait state and hidden for plain messages.
            waitIndicator.SetActive(waiting);
        }
    }

    private void SetButtons(bool ok, bool cancel)
    {
        OkVisible = ok;
        CancelVisible = cancel;
        if (okButton != null)
        {
            okButton.gameObject.SetActive(ok);
        }
        if (cancelButton != null)
        {
            cancelButton.gameObject.SetActive(cancel);
        }
    }
}
