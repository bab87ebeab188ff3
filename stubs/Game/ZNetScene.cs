// Stand-in for the game's ZNetScene: which parts of the world are loaded, here where a zone's ground is.
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Whether the ground about the point is loaded.</summary>
    public bool IsAreaReady(Vector3 point) => Heightmap.FindHeightmap(point) != null;
}
