// Stand-in for the Unity engine's UI event system (UnityEngine.EventSystems): the one that is enabled is current.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        private void OnEnable() => current = this;
        private void OnDisable() { if (current == this) current = null; }
    }
}
