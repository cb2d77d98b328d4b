using UnityEngine;

/// <summary>
/// Shows a car on a profile: a copy of the car's model (StoredCar.carSkin) under this object,
/// painted with the given skin through its CarBaseSkin.
/// </summary>
public class CarPreviewController : MonoBehaviour
{
    private GameObject current;

    public void UpdateCar(string carName, int skin)
    {
        if (current != null)
        {
            Destroy(current);
            current = null;
        }
        StoredCar car = CarManager.Instance.FindCar(carName);
        if (car == null || car.carSkin == null) return;
        current = Instantiate(car.carSkin, transform, false);
        CarBaseSkin baseSkin = current.GetComponentInChildren<CarBaseSkin>();
        CarSkinDef skinDef = car.GetSkin(skin);
        if (baseSkin != null && skinDef != null)
        {
            baseSkin.SetSkin(skinDef);
        }
    }
}
