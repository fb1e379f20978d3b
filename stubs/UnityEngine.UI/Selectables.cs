// Stand-in for the engine's UI controls (UnityEngine.UI): Selectable, Button and Slider. The
// value is stored as set; no listener is wired here, so setting it notifies no one.
namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable { }

    public class Slider : Selectable
    {
        public float value { get; set; }

        public void SetValueWithoutNotify(float input) => value = input;
    }
}
