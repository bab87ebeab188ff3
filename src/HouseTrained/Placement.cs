using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace HouseTrained
{
    /// <summary>
    /// The places on the ground around a thing: behind and in front of it, then to its left and right, all the same distance from the thing itself.
    /// </summary>
    internal static class Placement
    {
        /// <summary>
        /// The slots companions are laid down in around the parent, taken from the given facing.
        /// </summary>
        internal static Vector3[] AroundParent(Vector3 parent, Vector3 forward, float distance)
        {
            forward.y = 0f;
            // A facing that points straight up or down gives no level way, so world forward is
            // used.
            forward = forward.sqrMagnitude > 1e-06f ? forward.normalized : Vector3.forward;
            Vector3 right = new Vector3(forward.z, 0f, -forward.x); // Clockwise of it from above, 90 degrees.
            // Order: behind, in front, left, right, each the given distance from the parent.
            return new[] { parent - (forward * distance), parent + (forward * distance), parent - (right * distance), parent + (right * distance) };
        }
    }
}
