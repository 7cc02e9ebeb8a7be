// Stand-in for Unity's UI modules: UnityEngine.EventSystems (the event system, which knows the
// selected object) and UnityEngine.UI (selectables and the legacy input field, focused while it is
// activated and its object stays selected).
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>The UI's event system: the current one knows which object is selected.</summary>
    public class EventSystem : MonoBehaviour
    {
        // The enabled event systems; the first is the current one.
        private static readonly List<EventSystem> Systems = new();
        private GameObject _selected;

        public EventSystem() { }
        public EventSystem(IntPtr pointer) : base(pointer) { }

        private EventSystem Own => Self as EventSystem ?? this;

        /// <summary>The first enabled event system; setting one makes it the first.</summary>
        public static EventSystem current
        {
            get => Systems.Count > 0 ? Systems[0] : null;
            set
            {
                if (value == null) return;
                Systems.Remove(value.Own);
                Systems.Insert(0, value.Own);
            }
        }

        private void OnEnable() => Systems.Add(Own);

        private void OnDisable() => Systems.Remove(Own);

        public GameObject currentSelectedGameObject => Own._selected != null ? Own._selected : null;

        /// <summary>Selects an object (null for none); the one selected before is deselected.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            var own = Own;
            var old = own.currentSelectedGameObject;
            if (old == selected) return;
            own._selected = selected;
            if (old != null)
                foreach (var s in old.GetComponents<Selectable>())
                    s.DeactivateInputField();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    /// <summary>A UI element the event system can select; the input fields share its focus logic.</summary>
    public class Selectable : MonoBehaviour
    {
        public Selectable() { }
        public Selectable(IntPtr pointer) : base(pointer) { }

        private bool _active;

        private Selectable Own => Self as Selectable ?? this;

        /// <summary>Whether the field is activated and its object is the current event system's selection.</summary>
        public bool isFocused
        {
            get
            {
                var system = EventSystem.current;
                return Own._active && system != null && system.currentSelectedGameObject == gameObject;
            }
        }

        /// <summary>Selects the field's object and lets the player type into it.</summary>
        public void ActivateInputField()
        {
            EventSystem.current?.SetSelectedGameObject(gameObject);
            Own._active = EventSystem.current != null;
        }

        public void DeactivateInputField() => Own._active = false;
    }

    /// <summary>The legacy text input field: focused from activation until its object is deselected.</summary>
    public class InputField : Selectable
    {
        public InputField() { }
        public InputField(IntPtr pointer) : base(pointer) { }
    }
}
