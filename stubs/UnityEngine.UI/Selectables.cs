// Stand-in for the engine's UI controls (UnityEngine.UI): Selectable, Button (onClick, which the
// host invokes for a press) and Slider. The slider value is stored as set and notifies no one.
namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public float value { get; set; }

        public void SetValueWithoutNotify(float input) => value = input;
    }
}
