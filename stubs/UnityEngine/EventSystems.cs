// Stand-in for the Unity engine's UI event system (UnityEngine.EventSystems): the one that is enabled is current.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        /// <summary>The UI object that has the keyboard's focus, or null.</summary>
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void OnEnable() => current = this;
        private void OnDisable() { if (current == this) current = null; }
    }
}
