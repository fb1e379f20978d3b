// Stand-in for the engine's UnityEngine.Events: the UnityAction delegate.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
