// Stand-in for the engine's UnityEngine.Events: the UnityAction delegate and UnityEvent, whose
// listeners Invoke calls in the order they were added.
namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction listeners;

        public void AddListener(UnityAction call) => listeners += call;

        public void Invoke() => listeners?.Invoke();
    }
}
