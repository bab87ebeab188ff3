// Stand-in for the Unity engine's Camera: only the type, for a canvas that is drawn through one. Nothing is drawn.
namespace UnityEngine
{
    public sealed class Camera : Behaviour { }
}
