// Stand-in for the game's spawn system: how many of a kind are about a point, which breeding asks to see whether
// a pen is crowded.
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    /// <summary>The characters (or, with eggs, the items too) of the prefab within the distance of the point.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        string name = prefab.name;
        int count = 0;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && Utils.GetPrefabName(c.gameObject) == name && Vector3.Distance(c.transform.position, center) <= maxRange) count++;
        foreach (ItemDrop drop in ItemDrop.s_instances)
            if (drop != null && Utils.GetPrefabName(drop.gameObject) == name && Vector3.Distance(drop.transform.position, center) <= maxRange) count++;
        return count;
    }
}
