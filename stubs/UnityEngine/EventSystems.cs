// Stand-in for the Unity engine's UI event system: the scene's one EventSystem.
namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
    }
}
