// Stand-in for the engine's record of a collision, handed to OnCollisionEnter: what was hit.
namespace UnityEngine
{
    public class Collision
    {
        public Collider collider { get; }
        public Collision(Collider collider) => this.collider = collider;
    }
}
