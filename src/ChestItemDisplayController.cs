/*
 * Fills one chest-item slot. The public methods choose the label, amount text and icon for a
 * currency, skin or part item, then the private Show writes them to whichever UI references are
 * assigned, toggles both badges and sets the animator's "state" to 1.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One item slot of the chest screen: a label, an amount, an icon, a "new" badge and a "x2" badge.
/// </summary>
public class ChestItemDisplayController : MonoBehaviour
{
    public Animator animator;
    public TextMeshProUGUI labelText;
    public TextMeshProUGUI amountText;
    public Image icon;
    public GameObject newBadge;
    public GameObject doubledBadge;
    public Sprite softIcon;
    public Sprite hardIcon;
    public Sprite keyIcon;
    public Sprite partIcon;
    public Sprite skinIcon;

    public void ShowCurrency(string label, int amount, CurrencyManager.CurrencyType type, bool doubled = false)
    {
        // HARD picks hardIcon and KEY picks keyIcon; any other currency type falls back to
        // softIcon.
        Sprite sprite = type == CurrencyManager.CurrencyType.HARD ? hardIcon
            : type == CurrencyManager.CurrencyType.KEY ? keyIcon : softIcon;
        Show(label, amount.ToString(), sprite, false, doubled);
    }

    public void ShowSkin(string car, int skin, bool isNew)
    {
        StoredCar storedCar = CarManager.Instance.FindCar(car);
        // A car that FindCar cannot find shows its name as given; a found car shows its localized
        // display name.
        string carName = storedCar != null ? I2.Loc.ScriptLocalization.Get(storedCar.carDisplayName) : car;
        // Skin indices start at 0 but are shown from 1, so skin 2 reads "#3".
        Show(carName, "#" + (skin + 1), skinIcon, isNew, false);
    }

    public void ShowPart(string car, CarManager.CarPart part, string label, bool isNew)
    {
        // car and part are not used here; the slot shows only the label, with an empty amount.
        Show(label, string.Empty, partIcon, isNew, false);
    }

    private void Show(string label, string amount, Sprite sprite, bool isNew, bool doubled)
    {
        if (labelText != null) labelText.text = label;
        if (amountText != null) amountText.text = amount;
        // A null sprite keeps whatever sprite the icon already has.
        if (icon != null && sprite != null) icon.sprite = sprite;
        if (newBadge != null) newBadge.SetActive(isNew);
        if (doubledBadge != null) doubledBadge.SetActive(doubled);
        if (animator != null) animator.SetInteger("state", 1);
    }
}
