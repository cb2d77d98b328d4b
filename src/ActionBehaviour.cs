using UnityEngine;

/// <summary>
/// A MonoBehaviour that owns an ActionHandler. The handler is got or added on first use, because
/// subclasses declare their own Awake.
/// </summary>
public class ActionBehaviour : MonoBehaviour
{
    private ActionHandler _actionHandler;

    public ActionHandler actionHandler
    {
        get
        {
            if (_actionHandler == null)
            {
                _actionHandler = GetComponent<ActionHandler>();
                if (_actionHandler == null)
                {
                    _actionHandler = gameObject.AddComponent<ActionHandler>();
                }
            }
            return _actionHandler;
        }
    }
}
