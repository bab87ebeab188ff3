// Stand-in for the game's static targets: pieces creatures may attack, and the point of one nearest a place.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
    public Vector3 FindClosestPoint(Vector3 point)
    {
        Collider collider = GetComponentInChildren<Collider>();
        return collider != null ? collider.ClosestPoint(point) : transform.position;
    }
}
