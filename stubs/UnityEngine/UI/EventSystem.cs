// Stand-in for Unity UI (UnityEngine.EventSystems UIBehaviour, EventSystem): no pointer input reaches the UI here.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        // The first enabled EventSystem, as in Unity; null when the scene has none.
        public static EventSystem current
        {
            get { s_Systems.RemoveAll(s => s == null); return s_Systems.Count > 0 ? s_Systems[0] : null; }
            set { s_Systems.Remove(value); s_Systems.Insert(0, value); }
        }

        /// <summary>Stand-in only: whether the pointer counts as over a UI object (false unless a host sets it).</summary>
        public bool PointerOverGameObject { get; set; }

        public bool IsPointerOverGameObject() { return PointerOverGameObject; }
        public bool IsPointerOverGameObject(int pointerId) { return PointerOverGameObject; }

        void OnEnable() { if (!s_Systems.Contains(this)) s_Systems.Add(this); }
        void OnDisable() { s_Systems.Remove(this); }
    }
}
