// Stand-in for the game's ground circle: the marker that shows a ward's radius, laid out of copies of a dash.
using UnityEngine;

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    /// <summary>The dash the circle is laid out of.</summary>
    public GameObject m_prefab;
}
