using UnityEngine;

/// <summary>
/// One row of a CustomScrollBase list; SetData gives it the value it shows.
/// </summary>
public class CustomScrollItem : MonoBehaviour
{
    public virtual void SetData(object data)
    {
    }
}
