// Stand-in for the game's plants: Plant (a sapling, with the prefabs it grows into), Pickable (something that can
// be picked, such as a grown crop) and Vine.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class Pickable : MonoBehaviour
{
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Vine : MonoBehaviour { }
