// Stand-in for the game's plants beside the sapling (Plant.cs): Pickable (something that can be picked, such as a
// grown crop) and Vine.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour
{
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Vine : MonoBehaviour { }
