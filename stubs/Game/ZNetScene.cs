// Stand-in for the game's scene of networked objects: the prefabs it knows, which parts of the world are loaded
// (where a zone's ground is), finding an object here by its ZDO, and removing objects (here, or when another
// player's game destroyed their ZDO).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly List<GameObject> leaving = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);

    /// <summary>The object here that holds this ZDO, or null.</summary>
    public ZNetView FindInstance(ZDO zdo) => zdo == null ? null : FindObjectsOfType<ZNetView>().FirstOrDefault(view => view.GetZDO() == zdo);

    /// <summary>The object here that holds the ZDO of this id, or null.</summary>
    public GameObject FindInstance(ZDOID id) => FindObjectsOfType<ZNetView>().FirstOrDefault(view => view.GetZDO() != null && view.GetZDO().m_uid == id)?.gameObject;

    /// <summary>Whether a point is in the area loaded around a reference point: the zone it is in and the zones next to it.</summary>
    public static bool InActiveArea(Vector3 point, Vector3 reference)
        => Mathf.Abs(Mathf.Floor((point.x + ZoneSystem.ZoneSize / 2f) / ZoneSystem.ZoneSize) - Mathf.Floor((reference.x + ZoneSystem.ZoneSize / 2f) / ZoneSystem.ZoneSize)) <= 1f
           && Mathf.Abs(Mathf.Floor((point.z + ZoneSystem.ZoneSize / 2f) / ZoneSystem.ZoneSize) - Mathf.Floor((reference.z + ZoneSystem.ZoneSize / 2f) / ZoneSystem.ZoneSize)) <= 1f;

    /// <summary>Removes an object: its ZDO goes now, the object after this frame's updates, as the engine destroys objects at the end of a frame.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) ZDOMan.instance?.DestroyZDO(view.GetZDO());
        view?.ResetZDO();
        if (!leaving.Contains(go)) leaving.Add(go);
    }

    private void LateUpdate()
    {
        foreach (GameObject go in leaving) Object.Destroy(go);
        leaving.Clear();
    }

    /// <summary>Another player's game destroyed this ZDO: its object here goes too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnZDODestroyed(ZDO zdo)
    {
        ZNetView view = FindInstance(zdo);
        if (view != null) Destroy(view.gameObject);
    }

    /// <summary>Whether the ground about the point is loaded.</summary>
    public bool IsAreaReady(Vector3 point) => Heightmap.FindHeightmap(point) != null;
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab != null && prefab.name.GetStableHashCode() == hash);

    /// <summary>Makes the object a record stands for, from its prefab, at the record's place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        return prefab != null ? Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()) : null;
    }
}
