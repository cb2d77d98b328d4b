using UnityEngine;

/// <summary>
/// The garage's car browser: shows one car of CarManager.Cars at a time (index), switches the
/// garage to its normal or locked menu, and makes an unlocked shown car the player's car.
/// </summary>
public class CarSelectorSwap : MonoBehaviour
{
    public GarageController garage;
    public CarPreviewController preview;

    private int index;

    public StoredCar GetSelectedCar()
    {
        var cars = CarManager.Instance.Cars;
        return index >= 0 && index < cars.Count ? cars[index] : null;
    }

    /// <summary>Shows the car at index (wrapped into the list).</summary>
    public void SelectCar(int carIndex)
    {
        int count = CarManager.Instance.Cars.Count;
        index = count > 0 ? ((carIndex % count) + count) % count : 0;
        StoredCar car = GetSelectedCar();
        if (preview != null && car != null)
        {
            preview.UpdateCar(car.prefabName, car.GetSelectedSkinIndex());
        }
    }

    /// <summary>Switches the garage to the normal menu for an unlocked car, the lock menu otherwise.</summary>
    public void UpdateCarMenu(int carIndex)
    {
        var cars = CarManager.Instance.Cars;
        StoredCar car = carIndex >= 0 && carIndex < cars.Count ? cars[carIndex] : null;
        if (garage == null || car == null) return;
        if (CarManager.Instance.IsCarUnlocked(car.prefabName))
        {
            garage.SetNormalMenu();
        }
        else
        {
            garage.SetLockMenu();
        }
    }

    /// <summary>Makes the shown car the player's car when it is unlocked.</summary>
    public void TrySelectCar()
    {
        StoredCar car = GetSelectedCar();
        if (car != null && CarManager.Instance.IsCarUnlocked(car.prefabName))
        {
            CarManager.Instance.SelectCar(car);
        }
    }

    public void OnNextButton()
    {
        SelectCar(index + 1);
        UpdateCarMenu(index);
    }

    public void OnPreviousButton()
    {
        SelectCar(index - 1);
        UpdateCarMenu(index);
    }
}
