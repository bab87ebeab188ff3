using System.Collections.Generic;
using UnityEngine;

namespace TopperUpper
{
    /// <summary>What is lying on the ground near a point, on the item layer.</summary>
    internal static class Lying
    {
        private static int itemMask;

        internal static List<ItemDrop> At(Vector3 point, float radius)
        {
            // A mask of 0 means it is not yet looked up; after that it is fetched only once.
            if (itemMask == 0) itemMask = LayerMask.GetMask("item");
            var found = new List<ItemDrop>();
            // Fills the shared buffer, so at most 256 colliders are seen per look.
            var count = Physics.OverlapSphereNonAlloc(point, radius, Hits, itemMask);
            for (int i = 0; i < count; i++)
            {
                var body = Hits[i] != null ? Hits[i].attachedRigidbody : null;
                var drop = body != null ? body.GetComponent<ItemDrop>() : null;
                // Several colliders on one body give a single drop.
                if (drop != null && !found.Contains(drop)) found.Add(drop);
                Hits[i] = null; // don't keep the game's object alive past this look
            }
            return found;
        }

        private static readonly Collider[] Hits = new Collider[256];
    }
}
