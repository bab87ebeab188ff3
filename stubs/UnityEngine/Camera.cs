// Stand-in for the Unity engine's Camera and RectTransformUtility. Nothing is rendered: screen space is the world
// space of an overlay canvas, so a point's screen position is its world x and y. A camera given to
// RectTransformUtility projects the same way, since cameras are not simulated.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
    }

    public static class RectTransformUtility
    {
        /// <summary>A screen point in <paramref name="rect"/>'s own space.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }

        /// <summary>Where a world point shows on the screen.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}
